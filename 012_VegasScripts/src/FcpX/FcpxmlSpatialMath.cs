/*
 * Holds the value types that the spatial conversions share: an affine matrix that maps points,
 * composes and inverts, and a record of the adjust-transform values that FcpXmlSpatialGeometry
 * produces and reads.
 */
using System;

namespace VegasScripts.FcpX {
    /// <summary>Affine 2-D map: point → M·point + (TX, TY).</summary>
    public struct SpatialMatrix {
        /// <summary>
        /// The linear part is stored by rows, with M11 and M12 giving X, and the translation is
        /// added after it. Fields are public and mutable, and as a struct each assignment copies
        /// them.
        /// </summary>
        public double M11, M12, M21, M22, TX, TY;

        public SpatialMatrix(double m11, double m12, double m21, double m22, double tx, double ty) {
            M11 = m11; M12 = m12; M21 = m21; M22 = m22; TX = tx; TY = ty;
        }

        /// <summary>Identity transform.</summary>
        public static SpatialMatrix Identity { get { return new SpatialMatrix(1, 0, 0, 1, 0, 0); } }

        /// <summary>Applies the transform to a point.</summary>
        public SpatialPoint Map(SpatialPoint p) {
            return new SpatialPoint(M11 * p.X + M12 * p.Y + TX,
                                    M21 * p.X + M22 * p.Y + TY);
        }

        /// <summary>Matrix product (result = a ∘ b, b applied first).</summary>
        public static SpatialMatrix Multiply(SpatialMatrix a, SpatialMatrix b) {
            // Composes a after b: b's linear part is premultiplied by a's, and b's translation
            // goes through a's linear part before a's translation is added.
            return new SpatialMatrix(
                a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
                a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
                a.M11 * b.TX + a.M12 * b.TY + a.TX,
                a.M21 * b.TX + a.M22 * b.TY + a.TY);
        }

        /// <summary>Inverse; requires non-zero determinant.</summary>
        public SpatialMatrix Inverse() {
            // This 1e-12 threshold is far smaller than the geometry tolerance, so nearly singular
            // matrices can still be inverted here.
            double det = M11 * M22 - M12 * M21;
            if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("Degenerate spatial transform.");
            // The linear part is the adjugate over the determinant, and the translation is the
            // original one negated and mapped through it.
            double m11 = M22 / det, m12 = -M12 / det, m21 = -M21 / det, m22 = M11 / det;
            return new SpatialMatrix(m11, m12, m21, m22,
                -(m11 * TX + m12 * TY), -(m21 * TX + m22 * TY));
        }
    }

    /// <summary>Decomposed FCPXML adjust-transform attributes.</summary>
    public sealed class FcpXmlTransform {
        /// <summary>
        /// As FcpXmlSpatialGeometry uses them, position and anchor are percents of a height and
        /// rotation is in degrees. Scales start at 1 so that a new instance leaves the size
        /// unchanged.
        /// </summary>
        public double PositionX;
        public double PositionY;
        public double Rotation;
        public double ScaleX = 1.0;
        public double ScaleY = 1.0;
        public double AnchorX;
        public double AnchorY;
        /// <summary>True when shear was detected.</summary>
        public bool HasShear;
    }
}
