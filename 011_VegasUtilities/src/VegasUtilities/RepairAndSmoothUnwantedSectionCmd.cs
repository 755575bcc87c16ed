using System;
using CalsaVel.Vegas;

namespace VegasUtilities
{
    public class RepairAndSmoothUnwantedSectionCmd
    {
        public RepairAndSmoothUnwantedSectionCmd(Vegas vegas) { }
    }
}
