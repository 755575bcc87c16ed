/*
 * Wraps one settable string, link, as a plain data-carrying model.
 */
namespace Belrinor.Hub.ClientEnvironment.Common.Models
{
    public class AutoLoginUrl
    {
        public string link { get; set; }
    }
}
