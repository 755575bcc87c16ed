/*
 * Flags enum; Up | Down gives 0x03, both directions, which has no name.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    [Flags]
    public enum SyncDirection
    {
        None = 0x00,

        Up = 0x01,
        Down = 0x02
    }
}
