/*
 * Names the background services a caller can suspend, resume, trigger or retime, with
 * UnknownService as the zero default.
 */
namespace CalsaVel.Vegas.SolreLio.Enum
{
    public enum ServiceType
    {
        UnknownService,
#pragma warning disable CA1707 // Identifier names should not contain underscores
        MirroringService,
        TransferService,
        SyncService
#pragma warning restore CA1707 // Identifier names should not contain underscores
    }
}
