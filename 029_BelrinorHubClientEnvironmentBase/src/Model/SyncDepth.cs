/*
 * Orders synchronization scope: Self, then Shallow, then Deep; Self is default.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public enum SyncDepth
    {
        Self,
        Shallow,
        Deep
    }
}
