/*
 * Sets how far a synchronization reaches: the container itself, shallow or deep.
 */
namespace CalsaVel.Vegas.SolreLio.Enum
{
    public enum SyncDepth
    {
        Self,
        Shallow,
        Deep
    }
}
