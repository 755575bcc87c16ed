/*
 * A version whose three parts are held as strings rather than numbers.
 */
namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    public class Version
    {
        public string Major { get; set; }
        public string Minor { get; set; }
        public string Patch { get; set; }
    }
}
