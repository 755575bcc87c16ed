using CalsaVel.Vegas.SolreLio.Enum;
using CalsaVel.Vegas.SolreLio.Implementation.Enum;
using CalsaVel.Vegas.SolreLio.Model;
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas.SolreLio.Implementation.Model
{
    /// <summary>
    /// Wraps a hub container as IContainer. Plain values pass through, the location and sync-state
    /// enums are translated through Converter, and content entries are wrapped on demand.
    /// </summary>
    public class Container : IContainer
    {
        private Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Container _hubContainer;
        public Container(Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Container container)
        {
            _hubContainer = container;
        }

        public Guid ContainerId => _hubContainer.ContainerId;
        public string Name => _hubContainer.Name;
        /// <summary>
        /// Builds a new list on every read, wrapping each hub ContentInfo in a ContentInfo. Adding
        /// to or removing from the returned list does not change the hub container, and a null hub
        /// list makes the foreach throw.
        /// </summary>
        public IList<IContentInfo> ContentInfo 
        {
            get
            {
                var contentInfos = new List<IContentInfo>();
                foreach(var ci in _hubContainer.ContentInfo)
                {
                    contentInfos.Add(new ContentInfo(ci));
                }
                return contentInfos;
            }
        } 
        /// <summary>
        /// StructureLocation and SyncState are converted on each read, not cached.
        /// </summary>
        public SolreLio.Enum.Location StructureLocation => Converter.Convert(_hubContainer.StructureLocation);
        public DateTime CreateDate => _hubContainer.CreateDate;
        public DateTime ModifiedDate => _hubContainer.ModifiedDate;
        public bool IsDirty => _hubContainer.IsDirty;
        public SolreLio.Enum.SyncState SyncState => Converter.Convert(_hubContainer.SyncState);
    }
}
