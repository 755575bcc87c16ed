/*
 * Distinguishes a container's main content from its preview content.
 */
namespace CalsaVel.Vegas.SolreLio.Enum
{
    public enum ContentType
    {
        Content,
        Preview
    }
}
