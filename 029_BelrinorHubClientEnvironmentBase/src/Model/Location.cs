/*
 * Flags enum where LocalAndOnline equals Local | Online: 0x01 | 0x02 = 0x03.
 */
using System;

namespace Belrinor.Hub.ClientEnvironment.BaseConnector.Model
{
    [Flags]
    public enum Location
    {
        None = 0x00,

        Local = 0x01,
        Online = 0x02,
        LocalAndOnline = 0x03
    }
}
