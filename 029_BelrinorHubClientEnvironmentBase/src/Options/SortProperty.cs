/*
 * Properties a listing can be sorted by; None, the zero default, selects no property.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Options
{
    public enum SortProperty
    {
        None,
        Name,
        ContentSize,
        SyncState,
        MimeType,
        ModificationDate,
        LastSyncDate
    }
}
