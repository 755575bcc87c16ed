/*
 * Picks the sort for a listing; both fields start at None.
 */
using CalsaVel.Vegas.SolreLio.Enum;

namespace CalsaVel.Vegas.SolreLio.Option
{
    public class Sorting
    {
        public SortProperty SortBy { get; set; }
        public SortDirection SortDirection { get; set; }
    }

}
