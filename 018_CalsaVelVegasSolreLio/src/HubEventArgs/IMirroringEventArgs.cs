/*
 * Serves as the argument of the mirroring event and tells whether mirroring is running.
 */
namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface IMirroringEventArgs
    {
        bool Running { get; }
    }
}
