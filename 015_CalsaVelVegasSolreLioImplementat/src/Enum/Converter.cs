using System;
using BasicConnectorModel = Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using BasicConnectorOption = Belrinor.Hub.ClientEnvironment.BaseConnector.Options;
using BasicConnectorService = Belrinor.Hub.ClientEnvironment.gRPCInterface;

namespace CalsaVel.Vegas.SolreLio.Implementation.Enum
{
    public class Converter
    {
        public static CalsaVel.Vegas.SolreLio.Enum.ContainerType Convert(BasicConnectorModel.ContainerType source)
        {
            return source switch
            {
                BasicConnectorModel.ContainerType.Generic => CalsaVel.Vegas.SolreLio.Enum.ContainerType.Generic,
                BasicConnectorModel.ContainerType.ImageSequence => CalsaVel.Vegas.SolreLio.Enum.ContainerType.ImageSequence,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static CalsaVel.Vegas.SolreLio.Enum.ContentType Convert(BasicConnectorModel.ContentType source)
        {
            return source switch
            {
                BasicConnectorModel.ContentType.Folder => CalsaVel.Vegas.SolreLio.Enum.ContentType.Folder,
                BasicConnectorModel.ContentType.File => CalsaVel.Vegas.SolreLio.Enum.ContentType.File,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static CalsaVel.Vegas.SolreLio.Enum.Location Convert(BasicConnectorModel.Location source)
        {
            return source switch
            {
                BasicConnectorModel.Location.Local => CalsaVel.Vegas.SolreLio.Enum.Location.Local,
                BasicConnectorModel.Location.Cloud => CalsaVel.Vegas.SolreLio.Enum.Location.Cloud,
                BasicConnectorModel.Location.LocalAndCloud => CalsaVel.Vegas.SolreLio.Enum.Location.LocalAndCloud,
                BasicConnectorModel.Location.Unknown => CalsaVel.Vegas.SolreLio.Enum.Location.Unknown,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static CalsaVel.Vegas.SolreLio.Enum.SortDirection Convert(BasicConnectorOption.SortDirection source)
        {
            return source switch
            {
                BasicConnectorOption.SortDirection.SortAscending => CalsaVel.Vegas.SolreLio.Enum.SortDirection.SortAscending,
                BasicConnectorOption.SortDirection.SortDescending => CalsaVel.Vegas.SolreLio.Enum.SortDirection.SortDescending,
                BasicConnectorOption.SortDirection.Default => CalsaVel.Vegas.SolreLio.Enum.SortDirection.Default,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static CalsaVel.Vegas.SolreLio.Enum.SortProperty Convert(BasicConnectorOption.SortProperty source)
        {
            return source switch
            {
                BasicConnectorOption.SortProperty.Default => CalsaVel.Vegas.SolreLio.Enum.SortProperty.Default,
                BasicConnectorOption.SortProperty.Size => CalsaVel.Vegas.SolreLio.Enum.SortProperty.Size,
                BasicConnectorOption.SortProperty.Path => CalsaVel.Vegas.SolreLio.Enum.SortProperty.Path,
                BasicConnectorOption.SortProperty.UserDate => CalsaVel.Vegas.SolreLio.Enum.SortProperty.UserDate,
                BasicConnectorOption.SortProperty.SyncDate => CalsaVel.Vegas.SolreLio.Enum.SortProperty.SyncDate,
                BasicConnectorOption.SortProperty.Name => CalsaVel.Vegas.SolreLio.Enum.SortProperty.Name,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static CalsaVel.Vegas.SolreLio.Enum.SyncDepth Convert(BasicConnectorModel.SyncDepth source)
        {
            return source switch
            {
                BasicConnectorModel.SyncDepth.None => CalsaVel.Vegas.SolreLio.Enum.SyncDepth.None,
                BasicConnectorModel.SyncDepth.Metadata => CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Metadata,
                BasicConnectorModel.SyncDepth.Full => CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Full,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static CalsaVel.Vegas.SolreLio.Enum.SyncDirection Convert(BasicConnectorModel.SyncDirection source)
        {
            return source switch
            {
                BasicConnectorModel.SyncDirection.Download => CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Download,
                BasicConnectorModel.SyncDirection.None => CalsaVel.Vegas.SolreLio.Enum.SyncDirection.None,
                BasicConnectorModel.SyncDirection.Upload => CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Upload,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static CalsaVel.Vegas.SolreLio.Enum.SyncState Convert(BasicConnectorModel.SyncState source)
        {
            return source switch
            {
                BasicConnectorModel.SyncState.Cloud => CalsaVel.Vegas.SolreLio.Enum.SyncState.Cloud,
                BasicConnectorModel.SyncState.LocalAndCloud => CalsaVel.Vegas.SolreLio.Enum.SyncState.LocalAndCloud,
                BasicConnectorModel.SyncState.Local => CalsaVel.Vegas.SolreLio.Enum.SyncState.Local,
                BasicConnectorModel.SyncState.Lost => CalsaVel.Vegas.SolreLio.Enum.SyncState.Lost,
                BasicConnectorModel.SyncState.Unknown => CalsaVel.Vegas.SolreLio.Enum.SyncState.Unknown,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorModel.ContainerType Convert(CalsaVel.Vegas.SolreLio.Enum.ContainerType source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.ContainerType.Generic => BasicConnectorModel.ContainerType.Generic,
                CalsaVel.Vegas.SolreLio.Enum.ContainerType.ImageSequence => BasicConnectorModel.ContainerType.ImageSequence,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorModel.ContentType Convert(CalsaVel.Vegas.SolreLio.Enum.ContentType source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.ContentType.Folder => BasicConnectorModel.ContentType.Folder,
                CalsaVel.Vegas.SolreLio.Enum.ContentType.File => BasicConnectorModel.ContentType.File,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorModel.Location Convert(CalsaVel.Vegas.SolreLio.Enum.Location source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.Location.Local => BasicConnectorModel.Location.Local,
                CalsaVel.Vegas.SolreLio.Enum.Location.Cloud => BasicConnectorModel.Location.Cloud,
                CalsaVel.Vegas.SolreLio.Enum.Location.LocalAndCloud => BasicConnectorModel.Location.LocalAndCloud,
                CalsaVel.Vegas.SolreLio.Enum.Location.Unknown => BasicConnectorModel.Location.Unknown,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorOption.SortDirection Convert(CalsaVel.Vegas.SolreLio.Enum.SortDirection source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SortDirection.SortAscending => BasicConnectorOption.SortDirection.SortAscending,
                CalsaVel.Vegas.SolreLio.Enum.SortDirection.SortDescending => BasicConnectorOption.SortDirection.SortDescending,
                CalsaVel.Vegas.SolreLio.Enum.SortDirection.Default => BasicConnectorOption.SortDirection.Default,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }
        public static BasicConnectorOption.SortProperty Convert(CalsaVel.Vegas.SolreLio.Enum.SortProperty source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.Default => BasicConnectorOption.SortProperty.Default,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.Size => BasicConnectorOption.SortProperty.Size,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.Path => BasicConnectorOption.SortProperty.Path,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.UserDate => BasicConnectorOption.SortProperty.UserDate,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.SyncDate => BasicConnectorOption.SortProperty.SyncDate,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.Name => BasicConnectorOption.SortProperty.Name,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorModel.SyncDepth Convert(CalsaVel.Vegas.SolreLio.Enum.SyncDepth source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SyncDepth.None => BasicConnectorModel.SyncDepth.None,
                CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Metadata => BasicConnectorModel.SyncDepth.Metadata,
                CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Full => BasicConnectorModel.SyncDepth.Full,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorModel.SyncDirection Convert(CalsaVel.Vegas.SolreLio.Enum.SyncDirection source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Download => BasicConnectorModel.SyncDirection.Download,
                CalsaVel.Vegas.SolreLio.Enum.SyncDirection.None => BasicConnectorModel.SyncDirection.None,
                CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Upload => BasicConnectorModel.SyncDirection.Upload,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorModel.SyncState Convert(CalsaVel.Vegas.SolreLio.Enum.SyncState source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SyncState.Cloud => BasicConnectorModel.SyncState.Cloud,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.Local => BasicConnectorModel.SyncState.Local,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.LocalAndCloud => BasicConnectorModel.SyncState.LocalAndCloud,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.Lost => BasicConnectorModel.SyncState.Lost,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.Unknown => BasicConnectorModel.SyncState.Unknown,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        public static BasicConnectorService.ServiceType Convert(CalsaVel.Vegas.SolreLio.Enum.ServiceType source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.Connector => BasicConnectorService.ServiceType.Connector,
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.SummaryInfo => BasicConnectorService.ServiceType.SummaryInfo,
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.PreviewInfo => BasicConnectorService.ServiceType.PreviewInfo,
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.VideoCapture => BasicConnectorService.ServiceType.VideoCapture,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }
    }
}
