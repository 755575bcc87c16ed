/*
 * Distinguishes main content from preview content; Content is the zero default.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public enum ContentType
    {
        Content,
        Preview
    }
}
