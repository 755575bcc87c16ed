/*
 * Pairs an effect with index numbers and builds a display label chosen by the effect's plug-in
 * unique id.
 */
using System;
using CalsaVel.Vegas;

namespace MotionTrackWindow
{
    class MaskTrackingEffect
    {

        private readonly int identifer;
        internal Effect Effect { get; set; }
        internal int identifer2nd;
        internal string fxType;

        /// <summary>
        /// The plug-in id is read once here, so fx and its PlugIn must be non-null; subId defaults
        /// to -1.
        /// </summary>
        internal MaskTrackingEffect(int id, Effect fx, int subId = -1)
        {
            identifer = id;
            identifer2nd = subId;
            Effect = fx;
            fxType = fx.PlugIn.UniqueID;
        }

        /// <summary>
        /// Numbers are stored zero-based and shown plus one: id 2 and subId 0 on the bzMaskingFxId
        /// plug-in give the LRZ text for BzMask followed by 3.1, the default subId -1 would show
        /// .0, and the Mocha names are literal.
        /// </summary>
        public override string ToString()
        {
            if (fxType.Equals(Utilities.bzMaskingFxId)) return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                        "{0} {1}.{2}", Utilities.LRZ("BzMask"), identifer + 1, identifer2nd + 1);
            if (fxType.Equals(Utilities.mochaFxId)) return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                        "{0} {1}", "Mocha", identifer + 1);
            if (fxType.Equals(Utilities.mochaProFxId)) return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                        "{0} {1}", "Mocha Pro", identifer + 1);
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                        "{0} {1}", Utilities.LRZ("Mask"), identifer + 1);

        }
    }
}
