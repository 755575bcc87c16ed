/*
 * Picks the listing page; a new instance asks for page 1 with int.MaxValue as the page size.
 */
namespace CalsaVel.Vegas.SolreLio.Option
{
    public class Paging
    {
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = int.MaxValue;
    }
}
