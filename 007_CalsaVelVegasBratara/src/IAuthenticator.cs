/*
 * Declares an asynchronous contract for requesting an Authentication by URL postfix.
 */
using System.Threading.Tasks;

namespace CalsaVel.Vegas.Bratara
{
    public interface IAuthenticator
    {
        Task<Authentication> RequestAuthentication(string urlPostfix);
    }
}
