/*
 * Possible sync states; an unset value reads as Unknown, which is zero.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public enum SyncState
    {
        Unknown,
        OnlineNewer,
        LocalNewer,
        InSync,
        Conflicted
    }
}
