/*
 * Holds a version whose major, minor and patch parts are all strings.
 */
namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IVersion
    {
        string Major { get; }
        string Minor { get; }
        string Patch { get; }
    }

}
