/*
 * Pairs the local and online versions of one container.
 */
namespace CalsaVel.Vegas.SolreLio.Model
{
    public interface IGetLocalAndOnlineInfoResult
    {
        IContainer LocalContainer { get; }
        IContainer OnlineContainer { get; }
    }
}
