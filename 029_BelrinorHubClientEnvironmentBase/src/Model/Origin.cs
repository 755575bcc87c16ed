/*
 * Marks a source as Online or Local; Online is the zero default.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public enum Origin
    {
        Online,
        Local
    }
}
