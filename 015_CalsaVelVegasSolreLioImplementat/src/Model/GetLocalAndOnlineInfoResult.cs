/*
 * Pairs the local and online views of one container, each wrapped as IContainer.
 */
using CalsaVel.Vegas.SolreLio.Model;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    public class GetLocalAndOnlineInfoResult : IGetLocalAndOnlineInfoResult
    {
        private Container _localContainer;
        private Container _onlineContainer;
        /// <summary>
        /// Unlike the other wrappers, this one wraps both containers once in the constructor. Each
        /// property therefore returns the same instance every time. A null hub container is still
        /// wrapped here and only throws when that wrapper's members are read.
        /// </summary>
        public GetLocalAndOnlineInfoResult(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.GetLocalAndOnlineInfoResult getLocalAndOnlineInfoResult)
        {
            _localContainer = new Container(getLocalAndOnlineInfoResult.LocalContainer);
            _onlineContainer = new Container(getLocalAndOnlineInfoResult.OnlineContainer);
        }
        public IContainer LocalContainer
        {
            get
            {
                return _localContainer;
            }
        }

        public IContainer OnlineContainer
        {
            get
            {
                return _onlineContainer;
            }
        }
    }
}
