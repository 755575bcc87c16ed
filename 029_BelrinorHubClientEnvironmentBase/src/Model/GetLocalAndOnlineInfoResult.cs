/*
 * Holds a container's local and online records side by side; either stays null unless set.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class GetLocalAndOnlineInfoResult
    {
        public Container LocalContainer { get; set; }
        public Container OnlineContainer { get; set; }
    }
}
