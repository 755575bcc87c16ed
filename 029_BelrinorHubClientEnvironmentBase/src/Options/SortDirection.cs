/*
 * Sort order choice; None, the zero default, means no direction is chosen.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Options
{
    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }
}
