/*
 * Exposes the major, minor and patch parts of a hub version as the strings the hub object holds,
 * with no parsing.
 */
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class Version : IVersion
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Version _version;
        public Version(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Version version)
        {
            _version = version;
        }
        public string Major => _version.Major;
        public string Minor => _version.Minor;
        public string Patch => _version.Patch;
    }
}
