/*
 * Marks where an item exists; LocalAndOnline is 3, the bitwise OR of Local (1) and Online (2).
 */
using System;

namespace CalsaVel.Vegas.SolreLio.Enum
{
    [Flags]
    public enum Location
    {
        None,
        Local,
        Online,
        LocalAndOnline
    }
}
