/*
 * Implements IVersion with settable string major, minor and patch parts.
 */
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Option
{
    public class Version : IVersion
    {
        public string Major { get; set; }
        public string Minor { get; set; }
        public string Patch { get; set; }
    }
}
