/*
 * Compares a local copy with its online copy: unknown, in sync, one side newer, or conflicted.
 */
namespace CalsaVel.Vegas.SolreLio.Enum
{
    public enum SyncState
    {
        Unknown,
        InSync,
        LocalNewer,
        OnlineNewer,
#pragma warning disable CA1707 // Identifier names should not contain underscores
        Conflicted,
#pragma warning restore CA1707 // Identifier names should not contain underscores
    }
}
