/*
 * Translates enum values between the hub connector library's model and option types and this
 * integration's own enums, in both directions, through overloads of one static Convert method
 * chosen by the argument's compile-time type. Every arm maps a member to the member of the same
 * name, so the numeric values on the two sides never need to agree. Each switch ends in a discard
 * arm that throws ArgumentOutOfRangeException, with no message or parameter name, for any value
 * that is not one of the listed members. Adding a member to an enum on either side therefore needs
 * a new arm in both matching overloads, or the new value throws at run time.
 */
using System;
using BasicConnectorModel = Belrinor.Hub.ClientEnvironment.BaseConnector.Model;
using BasicConnectorOption = Belrinor.Hub.ClientEnvironment.BaseConnector.Options;
using BasicConnectorService = Belrinor.Hub.ClientEnvironment.gRPCInterface;

namespace CalsaVel.Vegas.SolreLio.Implementation.Enum
{
    public class Converter
    {
        /// <summary>
        /// Library ContainerType to the local one; only Structural and FileContent are accepted,
        /// and any other value, such as an integer cast to the enum, throws.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.ContainerType Convert(BasicConnectorModel.ContainerType source)
        {
            return source switch
            {
                BasicConnectorModel.ContainerType.Structural => CalsaVel.Vegas.SolreLio.Enum.ContainerType.Structural,
                BasicConnectorModel.ContainerType.FileContent => CalsaVel.Vegas.SolreLio.Enum.ContainerType.FileContent,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Preview returns Preview and Content returns Content; any other value reaching this
        /// switch throws instead of falling back to Content.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.ContentType Convert(BasicConnectorModel.ContentType source)
        {
            return source switch
            {
                BasicConnectorModel.ContentType.Content => CalsaVel.Vegas.SolreLio.Enum.ContentType.Content,
                BasicConnectorModel.ContentType.Preview => CalsaVel.Vegas.SolreLio.Enum.ContentType.Preview,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// LocalAndOnline stays one combined member rather than being split into Local and Online,
        /// and None is a valid input that comes back as None, not as an error.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.Location Convert(BasicConnectorModel.Location source)
        {
            return source switch
            {
                BasicConnectorModel.Location.None => CalsaVel.Vegas.SolreLio.Enum.Location.None,
                BasicConnectorModel.Location.Local => CalsaVel.Vegas.SolreLio.Enum.Location.Local,
                BasicConnectorModel.Location.Online => CalsaVel.Vegas.SolreLio.Enum.Location.Online,
                BasicConnectorModel.Location.LocalAndOnline => CalsaVel.Vegas.SolreLio.Enum.Location.LocalAndOnline,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// The source type lives in the library's Options namespace, not its Model namespace like
        /// most others here; None, Ascending and Descending map one to one.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.SortDirection Convert(BasicConnectorOption.SortDirection source)
        {
            return source switch
            {
                BasicConnectorOption.SortDirection.None => CalsaVel.Vegas.SolreLio.Enum.SortDirection.None,
                BasicConnectorOption.SortDirection.Ascending => CalsaVel.Vegas.SolreLio.Enum.SortDirection.Ascending,
                BasicConnectorOption.SortDirection.Descending => CalsaVel.Vegas.SolreLio.Enum.SortDirection.Descending,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Seven sort properties map by name; for example the library's ModificationDate returns
        /// the local ModificationDate, and None passes through instead of throwing.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.SortProperty Convert(BasicConnectorOption.SortProperty source)
        {
            return source switch
            {
                BasicConnectorOption.SortProperty.None => CalsaVel.Vegas.SolreLio.Enum.SortProperty.None,
                BasicConnectorOption.SortProperty.Name => CalsaVel.Vegas.SolreLio.Enum.SortProperty.Name,
                BasicConnectorOption.SortProperty.ContentSize => CalsaVel.Vegas.SolreLio.Enum.SortProperty.ContentSize,
                BasicConnectorOption.SortProperty.SyncState => CalsaVel.Vegas.SolreLio.Enum.SortProperty.SyncState,
                BasicConnectorOption.SortProperty.MimeType => CalsaVel.Vegas.SolreLio.Enum.SortProperty.MimeType,
                BasicConnectorOption.SortProperty.ModificationDate => CalsaVel.Vegas.SolreLio.Enum.SortProperty.ModificationDate,
                BasicConnectorOption.SortProperty.LastSyncDate => CalsaVel.Vegas.SolreLio.Enum.SortProperty.LastSyncDate,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Self, Shallow and Deep are kept apart, so a depth is never widened or narrowed by
        /// conversion.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.SyncDepth Convert(BasicConnectorModel.SyncDepth source)
        {
            return source switch
            {
                BasicConnectorModel.SyncDepth.Self => CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Self,
                BasicConnectorModel.SyncDepth.Shallow => CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Shallow,
                BasicConnectorModel.SyncDepth.Deep => CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Deep,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// TransferCancelEventArgs and TransferErrorEventArgs call this each time their
        /// SyncDirection property is read, so an unlisted value surfaces as an exception at that
        /// read.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.SyncDirection Convert(BasicConnectorModel.SyncDirection source)
        {
            return source switch
            {
                BasicConnectorModel.SyncDirection.None => CalsaVel.Vegas.SolreLio.Enum.SyncDirection.None,
                BasicConnectorModel.SyncDirection.Up => CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Up,
                BasicConnectorModel.SyncDirection.Down => CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Down,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Conflicted and Unknown are carried across as separate values, so a caller can still tell
        /// an unknown state from a conflict after conversion.
        /// </summary>
        public static CalsaVel.Vegas.SolreLio.Enum.SyncState Convert(BasicConnectorModel.SyncState source)
        {
            return source switch
            {
                BasicConnectorModel.SyncState.Unknown => CalsaVel.Vegas.SolreLio.Enum.SyncState.Unknown,
                BasicConnectorModel.SyncState.InSync => CalsaVel.Vegas.SolreLio.Enum.SyncState.InSync,
                BasicConnectorModel.SyncState.LocalNewer => CalsaVel.Vegas.SolreLio.Enum.SyncState.LocalNewer,
                BasicConnectorModel.SyncState.OnlineNewer => CalsaVel.Vegas.SolreLio.Enum.SyncState.OnlineNewer,
                BasicConnectorModel.SyncState.Conflicted => CalsaVel.Vegas.SolreLio.Enum.SyncState.Conflicted,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Option.Converter runs each entry of a filter's ContainerTypes list through this, so one
        /// unlisted entry makes the whole filter conversion throw.
        /// </summary>
        public static BasicConnectorModel.ContainerType Convert(CalsaVel.Vegas.SolreLio.Enum.ContainerType source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.ContainerType.Structural => BasicConnectorModel.ContainerType.Structural,
                CalsaVel.Vegas.SolreLio.Enum.ContainerType.FileContent => BasicConnectorModel.ContainerType.FileContent,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// The reverse of the ContentType mapping above: Content and Preview go back by name, and
        /// other values throw.
        /// </summary>
        public static BasicConnectorModel.ContentType Convert(CalsaVel.Vegas.SolreLio.Enum.ContentType source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.ContentType.Content => BasicConnectorModel.ContentType.Content,
                CalsaVel.Vegas.SolreLio.Enum.ContentType.Preview => BasicConnectorModel.ContentType.Preview,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// The four accepted members mirror the library-to-local overload, so converting a Location
        /// there and back returns the same member.
        /// </summary>
        public static BasicConnectorModel.Location Convert(CalsaVel.Vegas.SolreLio.Enum.Location source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.Location.None => BasicConnectorModel.Location.None,
                CalsaVel.Vegas.SolreLio.Enum.Location.Local => BasicConnectorModel.Location.Local,
                CalsaVel.Vegas.SolreLio.Enum.Location.Online => BasicConnectorModel.Location.Online,
                CalsaVel.Vegas.SolreLio.Enum.Location.LocalAndOnline => BasicConnectorModel.Location.LocalAndOnline,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Option.Converter passes a Sorting's SortDirection through here, so an unlisted direction
        /// stops the sorting conversion with an exception.
        /// </summary>
        public static BasicConnectorOption.SortDirection Convert(CalsaVel.Vegas.SolreLio.Enum.SortDirection source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SortDirection.None => BasicConnectorOption.SortDirection.None,
                CalsaVel.Vegas.SolreLio.Enum.SortDirection.Ascending => BasicConnectorOption.SortDirection.Ascending,
                CalsaVel.Vegas.SolreLio.Enum.SortDirection.Descending => BasicConnectorOption.SortDirection.Descending,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }
        /// <summary>
        /// This is the SortBy counterpart used by Option.Converter; for example the local
        /// LastSyncDate becomes the library's LastSyncDate.
        /// </summary>
        public static BasicConnectorOption.SortProperty Convert(CalsaVel.Vegas.SolreLio.Enum.SortProperty source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.None => BasicConnectorOption.SortProperty.None,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.Name => BasicConnectorOption.SortProperty.Name,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.ContentSize => BasicConnectorOption.SortProperty.ContentSize,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.SyncState => BasicConnectorOption.SortProperty.SyncState,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.MimeType => BasicConnectorOption.SortProperty.MimeType,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.ModificationDate => BasicConnectorOption.SortProperty.ModificationDate,
                CalsaVel.Vegas.SolreLio.Enum.SortProperty.LastSyncDate => BasicConnectorOption.SortProperty.LastSyncDate,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Self, Shallow and Deep return the library members of the same names.
        /// </summary>
        public static BasicConnectorModel.SyncDepth Convert(CalsaVel.Vegas.SolreLio.Enum.SyncDepth source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Self => BasicConnectorModel.SyncDepth.Self,
                CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Shallow => BasicConnectorModel.SyncDepth.Shallow,
                CalsaVel.Vegas.SolreLio.Enum.SyncDepth.Deep => BasicConnectorModel.SyncDepth.Deep,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// None is a valid input here, matching the reverse overload, and maps to the library's
        /// None.
        /// </summary>
        public static BasicConnectorModel.SyncDirection Convert(CalsaVel.Vegas.SolreLio.Enum.SyncDirection source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SyncDirection.None => BasicConnectorModel.SyncDirection.None,
                CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Up => BasicConnectorModel.SyncDirection.Up,
                CalsaVel.Vegas.SolreLio.Enum.SyncDirection.Down => BasicConnectorModel.SyncDirection.Down,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Option.Converter runs every entry of a filter's SyncStates list through this; for
        /// example LocalNewer becomes the library's LocalNewer.
        /// </summary>
        public static BasicConnectorModel.SyncState Convert(CalsaVel.Vegas.SolreLio.Enum.SyncState source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.SyncState.Unknown => BasicConnectorModel.SyncState.Unknown,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.InSync => BasicConnectorModel.SyncState.InSync,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.LocalNewer => BasicConnectorModel.SyncState.LocalNewer,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.OnlineNewer => BasicConnectorModel.SyncState.OnlineNewer,
                CalsaVel.Vegas.SolreLio.Enum.SyncState.Conflicted => BasicConnectorModel.SyncState.Conflicted,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// ServiceType has only this local-to-library overload, and its target type comes from the
        /// gRPC interface namespace rather than Model or Options. UnknownService is an accepted
        /// input, not a fallback: unlisted values still throw.
        /// </summary>
        public static BasicConnectorService.ServiceType Convert(CalsaVel.Vegas.SolreLio.Enum.ServiceType source)
        {
            return source switch
            {
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.UnknownService => BasicConnectorService.ServiceType.UnknownService,
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.MirroringService => BasicConnectorService.ServiceType.MirroringService,
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.TransferService => BasicConnectorService.ServiceType.TransferService,
                CalsaVel.Vegas.SolreLio.Enum.ServiceType.SyncService => BasicConnectorService.ServiceType.SyncService,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }
    }
}
