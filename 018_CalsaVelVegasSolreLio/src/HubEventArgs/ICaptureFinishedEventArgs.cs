/*
 * Serves as the argument of the capture-finished event and carries only a message string.
 */
namespace CalsaVel.Vegas.SolreLio.HubEventArgs
{
    public interface ICaptureFinishedEventArgs 
    {
        string Message { get; }
    }
}
