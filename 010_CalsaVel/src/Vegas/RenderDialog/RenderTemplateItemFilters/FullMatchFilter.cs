/*
 * A filter over render template items that keeps those whose PropertyMatch reports a full match.
 */
using CalsaVel.Vegas.RenderDialog.Filters;

namespace CalsaVel.Vegas.RenderDialog.RenderTemplateItemFilters
{
    public class FullMatchFilter : Filter<IRenderTemplateItem>
    {
        public FullMatchFilter() :
            base((IRenderTemplateItem template) => template.PropertyMatch.FullMatch)
        { }
    }
}
