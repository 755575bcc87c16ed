/*
 * Converts sync states both ways between wire and Model enums.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model.Mappers
{
    /// <summary>Maps the hub's wire enums to the Model ones, by name.</summary>
    public static class gRPCModelMapper
    {
        /// <summary>
        /// Lists each member explicitly; any other value, such as an undefined number in a message,
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static SyncState MapSyncState(gRPCInterface.SyncState syncState)
        {
            return syncState switch
            {
                gRPCInterface.SyncState.Unknown => SyncState.Unknown,
                gRPCInterface.SyncState.OnlineNewer => SyncState.OnlineNewer,
                gRPCInterface.SyncState.LocalNewer => SyncState.LocalNewer,
                gRPCInterface.SyncState.InSync => SyncState.InSync,
                gRPCInterface.SyncState.Conflicted => SyncState.Conflicted,
                _ => throw new ArgumentOutOfRangeException(nameof(syncState)),
            };
        }

        /// <summary>
        /// Goes by name through Enum.Parse, which throws ArgumentException when no wire member
        /// shares the Model member's name.
        /// </summary>
        public static gRPCInterface.SyncState MapSyncState(SyncState syncState)
        {
            return (gRPCInterface.SyncState)System.Enum.Parse(typeof(gRPCInterface.SyncState), syncState.ToString());
        }
    }
}
