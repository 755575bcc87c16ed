/*
 * Classifies a container as structural or as file content; Structural is the zero value, so it is
 * the default.
 */
using System;

namespace CalsaVel.Vegas.SolreLio.Enum
{
    [Flags]
    public enum ContainerType
    {
        Structural,
        FileContent
    }
}
