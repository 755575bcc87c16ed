/*
 * Lists the properties a container listing can be sorted by, with None as the default.
 */
namespace CalsaVel.Vegas.SolreLio.Enum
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
