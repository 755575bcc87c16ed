/*
 * Gives the order used when sorting a listing, with None as the zero default.
 */
namespace CalsaVel.Vegas.SolreLio.Enum
{
    public enum SortDirection
    {
        None,
        Ascending,
        Descending
    }
}
