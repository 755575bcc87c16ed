/*
 * Converts spatial placement between VEGAS Pan/Crop corner bounds and affine source-to-project
 * matrices. The bounds are in source pixel coordinates with Y pointing down. The matrices work in
 * a centered display space with Y up and X scaled by pixel aspect. ToDisplay and FromDisplay move
 * points between these two spaces, GetConformMatrix supplies the uniform scale that first fits the
 * source into the project, and SolveParallelogram turns three corner correspondences into a
 * matrix. FromVegasBounds and ToVegasBounds go between bounds and matrices, DecomposeForFcpxml and
 * FromFcpxmlTransform go between a matrix and rotation, scale, position and anchor values, and
 * ApplyCrop places a crop-derived matrix in front of an existing one.
 */
using System;

namespace VegasScripts.FcpX {
    /// <summary>Converts between FCPXML project spatial space and VEGAS source spatial space.</summary>
    public static class FcpXmlSpatialGeometry {
        /// <summary>
        /// Tolerance for degenerate edges and determinants, for treating a rotation as zero, and as
        /// the floor of the shear denominator.
        /// </summary>
        private const double Epsilon = 1e-8;

        /// <summary>Returns the fixed conform matrix from source spatial dimensions to project dimensions.</summary>
        public static SpatialMatrix GetConformMatrix(double sourceWidth, double sourceHeight,
                                                     double sourcePixelAspect,
                                                     double projectWidth, double projectHeight,
                                                     string conformType) {
            // All five values must be positive, which keeps the divisions below finite and the
            // conform scale above zero, so callers can invert the conform matrix.
            ValidateDimensions(sourceWidth, sourceHeight, sourcePixelAspect, projectWidth, projectHeight);
            // Width is measured in display units so that non-square pixels are compared at their
            // shown size; 1440 pixels at aspect 4/3 count as 1920.
            double sourceDisplayWidth = sourceWidth * sourcePixelAspect;
            double scale;
            // A null type and any unrecognized string both fall to the default fit case, and
            // matching ignores case.
            switch ((conformType ?? "fit").ToLowerInvariant()) {
                case "none": scale = 1.0; break;
                // Fill takes the larger ratio so the source covers the project and overflows on
                // one axis, while fit takes the smaller so the whole source shows. For a
                // square-pixel 1920x800 source in a 1920x1080 project, fit gives 1.0 and fill
                // gives 1.35.
                case "fill": scale = Math.Max(projectWidth / sourceDisplayWidth,
                                              projectHeight / sourceHeight); break;
                default: scale = Math.Min(projectWidth / sourceDisplayWidth,
                                          projectHeight / sourceHeight); break;
            }
            // Uniform scale with no translation, because both spaces are centered on the frame
            // center.
            return new SpatialMatrix(scale, 0, 0, scale, 0, 0);
        }

        /// <summary>Recovers the affine source-to-project matrix from four VEGAS Pan/Crop bounds.</summary>
        public static SpatialMatrix FromVegasBounds(SpatialPoint topLeft, SpatialPoint topRight,
                                                    SpatialPoint bottomRight, SpatialPoint bottomLeft,
                                                    double sourceWidth, double sourceHeight,
                                                    double sourcePixelAspect,
                                                    double projectWidth, double projectHeight,
                                                    bool scaleToFill) {
            ValidateDimensions(sourceWidth, sourceHeight, sourcePixelAspect, projectWidth, projectHeight);
            // Corners go to centered display space before any measuring, so lengths and the
            // parallelogram test account for pixel aspect.
            SpatialPoint a = ToDisplay(topLeft, sourceWidth, sourceHeight, sourcePixelAspect);
            SpatialPoint b = ToDisplay(topRight, sourceWidth, sourceHeight, sourcePixelAspect);
            SpatialPoint c = ToDisplay(bottomRight, sourceWidth, sourceHeight, sourcePixelAspect);
            SpatialPoint d3 = ToDisplay(bottomLeft, sourceWidth, sourceHeight, sourcePixelAspect);
            // An affine map sends a rectangle to a parallelogram, whose bottom-right corner equals
            // top-right plus bottom-left minus top-left. A larger gap means perspective, which one
            // matrix cannot hold. The tolerance is 1e-5 of the longer top or left edge, and never
            // below 1e-5 in absolute terms.
            double projectiveResidual = Distance(c,
                new SpatialPoint(b.X + d3.X - a.X, b.Y + d3.Y - a.Y));
            if (projectiveResidual > Math.Max(1.0,
                    Math.Max(Distance(a, b), Distance(a, d3))) * 1e-5) {
                throw new InvalidOperationException(
                    "Projective Pan/Crop bounds require adjust-corners.");
            }
            // The top and left edge lengths give the size of the bounds region in display units,
            // and a zero-length edge cannot define a map.
            double sw = Distance(a, b);
            double sh = Distance(a, d3);
            if (sw < Epsilon || sh < Epsilon) throw new InvalidOperationException("Degenerate VEGAS Pan/Crop bounds.");
            double w = projectWidth;
            double h = projectHeight;
            // Without fill, the bounds region is fitted into the project at its own aspect ratio;
            // with fill, it is stretched over the whole project. Bounds of 1080x1080 in a
            // 1920x1080 project give aspectFit 1 and an output of 1080x1080.
            if (!scaleToFill) {
                double aspectFit = Math.Min(projectWidth / sw, projectHeight / sh);
                w = sw * aspectFit;
                h = sh * aspectFit;
            }
            // Targets are the top-left, top-right and bottom-left corners of the output rectangle
            // centered on the origin with Y up; the fourth corner follows from the parallelogram
            // check.
            SpatialPoint t0 = new SpatialPoint(-w / 2, h / 2);
            SpatialPoint t1 = new SpatialPoint(w / 2, h / 2);
            SpatialPoint t2 = new SpatialPoint(-w / 2, -h / 2);
            return SolveParallelogram(a, b, d3, t0, t1, t2);
        }

        /// <summary>Projects every project-frame corner into VEGAS source-bounds space.</summary>
        public static SpatialPoint[] ToVegasBounds(SpatialMatrix sourceToProject,
                                                   double sourceWidth, double sourceHeight,
                                                   double sourcePixelAspect,
                                                   double projectWidth, double projectHeight) {
            ValidateDimensions(sourceWidth, sourceHeight, sourcePixelAspect, projectWidth, projectHeight);
            // Inverse() throws when the matrix has a determinant near zero, for example a zero
            // scale.
            SpatialMatrix projectToSource = sourceToProject.Inverse();
            // Corners are listed top-left, top-right, bottom-right, bottom-left, the order
            // FromVegasBounds takes, and each is overwritten in place with its VEGAS pixel
            // position.
            SpatialPoint[] project = new SpatialPoint[] {
                new SpatialPoint(-projectWidth / 2, projectHeight / 2),
                new SpatialPoint(projectWidth / 2, projectHeight / 2),
                new SpatialPoint(projectWidth / 2, -projectHeight / 2),
                new SpatialPoint(-projectWidth / 2, -projectHeight / 2)
            };
            for (int i = 0; i < project.Length; i++) {
                project[i] = FromDisplay(projectToSource.Map(project[i]),
                                         sourceWidth, sourceHeight, sourcePixelAspect);
            }
            return project;
        }

        /// <summary>Decomposes a source-to-project matrix in FCPXML's rotation→scale→position order.</summary>
        public static FcpXmlTransform DecomposeForFcpxml(SpatialMatrix sourceToProject,
                                                          SpatialPoint vegasRotationCenter,
                                                          double sourceWidth, double sourceHeight,
                                                          double sourcePixelAspect,
                                                          double projectWidth, double projectHeight,
                                                          string conformType,
                                                          bool preserveAnchor = false) {
            // The conform scale is factored out first so the decomposed values describe only what
            // the matrix adds on top of the default fit, fill or none.
            SpatialMatrix conform = GetConformMatrix(sourceWidth, sourceHeight, sourcePixelAspect,
                                                     projectWidth, projectHeight, conformType);
            SpatialMatrix residual = SpatialMatrix.Multiply(sourceToProject, conform.Inverse());
            // The first column's length is the horizontal scale and its angle is the rotation. sy
            // is the determinant over sx, so it turns negative when the matrix mirrors. Shear is
            // the dot product of the two columns relative to the scale product, which is zero for
            // pure rotation and scale.
            double sx = Math.Sqrt(residual.M11 * residual.M11 + residual.M21 * residual.M21);
            if (sx < Epsilon) throw new InvalidOperationException("Zero horizontal scale.");
            double theta = Math.Atan2(residual.M21, residual.M11);
            double det = residual.M11 * residual.M22 - residual.M12 * residual.M21;
            double sy = det / sx;
            double shear = (residual.M11 * residual.M12 + residual.M21 * residual.M22)
                           / Math.Max(Epsilon, Math.Abs(sx * sy));
            // The VEGAS rotation center is carried into conformed space to become the anchor and
            // into the final output to become the position.
            SpatialPoint rotationDisplay = ToDisplay(vegasRotationCenter, sourceWidth,
                                                     sourceHeight, sourcePixelAspect);
            SpatialPoint rotationProject = conform.Map(rotationDisplay);
            SpatialPoint rotationOutput = sourceToProject.Map(rotationDisplay);
            // Height of the source after conform and the residual vertical scale. Anchor
            // percentages are relative to this height, and FromFcpxmlTransform and
            // FcpxmlAnchorToVegas rebuild the same value.
            double outputSourceHeight = sourceHeight * Math.Abs(conform.M22);
            double outputProjectHeight = outputSourceHeight * Math.Abs(sy);
            FcpXmlTransform result = new FcpXmlTransform {
                ScaleX = sx,
                ScaleY = sy,
                Rotation = theta * 180.0 / Math.PI
            };
            // With no rotation and no request to keep the anchor, the residual translation alone
            // is the position and the anchor stays zero. Positions are percent of project height
            // on both axes, so 108 units in a 1080-high project give 10.
            if (Math.Abs(theta) < Epsilon && !preserveAnchor) {
                result.PositionX = residual.TX / projectHeight * 100.0;
                result.PositionY = residual.TY / projectHeight * 100.0;
            } else {
                // The rotation center's output spot becomes the position and its scaled conformed
                // spot the anchor, so subtracting the rotated anchor in FromFcpxmlTransform
                // recovers the same translation; a near-zero output height leaves the anchor at
                // zero.
                result.PositionX = rotationOutput.X / projectHeight * 100.0;
                result.PositionY = rotationOutput.Y / projectHeight * 100.0;
                if (outputProjectHeight > Epsilon) {
                    result.AnchorX = sx * rotationProject.X / outputProjectHeight * 100.0;
                    result.AnchorY = sy * rotationProject.Y / outputProjectHeight * 100.0;
                }
            }
            // Shear is only flagged, because the rotation, scale and position fields cannot
            // express it.
            result.HasShear = Math.Abs(shear) > 1e-5;
            return result;
        }

        /// <summary>Converts FCPXML anchor back to VEGAS space independently of rotation.</summary>
        public static SpatialPoint FcpxmlAnchorToVegas(FcpXmlTransform value,
                                                       double sourceWidth, double sourceHeight,
                                                       double sourcePixelAspect,
                                                       double projectWidth, double projectHeight,
                                                       string conformType) {
            SpatialMatrix conform = GetConformMatrix(sourceWidth, sourceHeight, sourcePixelAspect,
                                                     projectWidth, projectHeight, conformType);
            // Reverses the anchor step of DecomposeForFcpxml: it rescales by the same output
            // height, divides by scale, inverts the conform and returns to VEGAS pixels. A
            // near-zero scale yields zero on that axis, which is the source center.
            double outputProjectHeight = sourceHeight * Math.Abs(conform.M22 * value.ScaleY);
            double acx = value.AnchorX / 100.0 * outputProjectHeight;
            double acy = value.AnchorY / 100.0 * outputProjectHeight;
            double projectedX = Math.Abs(value.ScaleX) < Epsilon ? 0.0 : acx / value.ScaleX;
            double projectedY = Math.Abs(value.ScaleY) < Epsilon ? 0.0 : acy / value.ScaleY;
            return FromDisplay(conform.Inverse().Map(new SpatialPoint(projectedX, projectedY)),
                sourceWidth, sourceHeight, sourcePixelAspect);
        }

        /// <summary>Builds source-to-project matrix using rotation → scale → position order.</summary>
        public static SpatialMatrix FromFcpxmlTransform(FcpXmlTransform value,
                                                         double sourceWidth, double sourceHeight,
                                                         double sourcePixelAspect,
                                                         double projectWidth, double projectHeight,
                                                         string conformType) {
            SpatialMatrix conform = GetConformMatrix(sourceWidth, sourceHeight, sourcePixelAspect,
                                                     projectWidth, projectHeight, conformType);
            // The linear part below is rotation times a diagonal scale, so scale acts before
            // rotation.
            double r = value.Rotation * Math.PI / 180.0;
            double c = Math.Cos(r), s = Math.Sin(r);
            // FCPXML spatial Y increases upward; rotation is counter-clockwise in
            // both VEGAS and FCPXML display space, so R(θ) = [c -s; s c] on display
            // coordinates. Do NOT negate s.
            SpatialMatrix sourceLocal = new SpatialMatrix(c * value.ScaleX, -s * value.ScaleY,
                s * value.ScaleX, c * value.ScaleY, 0, 0);
            double outputProjectHeight = sourceHeight * Math.Abs(conform.M22 * value.ScaleY);
            double acx = value.AnchorX / 100.0 * outputProjectHeight;
            double acy = value.AnchorY / 100.0 * outputProjectHeight;
            // The anchor is rotated like the source and subtracted, so the anchor point lands
            // exactly on the position.
            double rotatedAnchorX = c * acx - s * acy;
            double rotatedAnchorY = s * acx + c * acy;
            sourceLocal.TX = value.PositionX / 100.0 * projectHeight - rotatedAnchorX;
            sourceLocal.TY = value.PositionY / 100.0 * projectHeight - rotatedAnchorY;
            // Conform is applied first and the local transform after it, undoing the factoring in
            // DecomposeForFcpxml.
            return SpatialMatrix.Multiply(sourceLocal, conform);
        }

        /// <summary>Applies FCPXML continuous crop before the fixed conform matrix.</summary>
        public static SpatialMatrix ApplyCrop(SpatialMatrix current,
                                              double left, double top, double right, double bottom,
                                              double sourceWidth, double sourceHeight,
                                              double sourcePixelAspect,
                                              double projectWidth, double projectHeight,
                                              string mode) {
            // Every side is a percent of source height, and left and right are divided by pixel
            // aspect to count stored pixel columns; in a square-pixel 1080-high source, left 10
            // removes 108 pixels.
            double l = left / 100.0 * sourceHeight / sourcePixelAspect;
            double r = right / 100.0 * sourceHeight / sourcePixelAspect;
            double t = top / 100.0 * sourceHeight;
            double b = bottom / 100.0 * sourceHeight;
            // Corners of the remaining rectangle in the order FromVegasBounds expects; a crop that
            // leaves zero width or height makes it throw.
            SpatialPoint p0 = new SpatialPoint(l, t);
            SpatialPoint p1 = new SpatialPoint(sourceWidth - r, t);
            SpatialPoint p2 = new SpatialPoint(sourceWidth - r, sourceHeight - b);
            SpatialPoint p3 = new SpatialPoint(l, sourceHeight - b);
            // Fill is used unless the mode equals trim without regard to case, so a null mode
            // fills; trim keeps the cropped region's aspect ratio inside the project.
            SpatialMatrix cropOutput = FromVegasBounds(p0, p1, p2, p3, sourceWidth, sourceHeight,
                sourcePixelAspect, projectWidth, projectHeight,
                !string.Equals(mode, "trim", StringComparison.OrdinalIgnoreCase));
            SpatialMatrix conform = GetConformMatrix(sourceWidth, sourceHeight, sourcePixelAspect,
                projectWidth, projectHeight, "fit");
            // The fit conform is divided out of the current matrix so that cropOutput replaces it,
            // with the crop applied first and the existing pan after it.
            SpatialMatrix pan = SpatialMatrix.Multiply(current, conform.Inverse());
            return SpatialMatrix.Multiply(pan, cropOutput);
        }

        /// <summary>
        /// Solves the affine map sending s0, s1 and s2 to d0, d1 and d2. The inverse of the source
        /// edge matrix (the p values) is multiplied by the destination edge matrix, and the
        /// translation is chosen so that s0 lands on d0. Collinear source points have no solution
        /// and throw.
        /// </summary>
        private static SpatialMatrix SolveParallelogram(SpatialPoint s0, SpatialPoint s1,
                                                        SpatialPoint s2, SpatialPoint d0,
                                                        SpatialPoint d1, SpatialPoint d2) {
            double ax = s1.X - s0.X, ay = s1.Y - s0.Y, bx = s2.X - s0.X, by = s2.Y - s0.Y;
            double det = ax * by - bx * ay;
            if (Math.Abs(det) < Epsilon) throw new InvalidOperationException("Degenerate viewport.");
            double p11 = by / det, p12 = -bx / det, p21 = -ay / det, p22 = ax / det;
            double dx0 = d1.X - d0.X, dy0 = d1.Y - d0.Y, dx1 = d2.X - d0.X, dy1 = d2.Y - d0.Y;
            double m11 = dx0 * p11 + dx1 * p21; double m12 = dx0 * p12 + dx1 * p22;
            double m21 = dy0 * p11 + dy1 * p21; double m22 = dy0 * p12 + dy1 * p22;
            return new SpatialMatrix(m11, m12, m21, m22,
                d0.X - m11 * s0.X - m12 * s0.Y, d0.Y - m21 * s0.X - m22 * s0.Y);
        }
        /// <summary>
        /// Moves a point from VEGAS pixels, with the origin at top-left and Y down, to units
        /// centered on the source with Y up and X scaled by pixel aspect. In a square-pixel
        /// 1920x1080 source, (0, 0) becomes (-960, 540).
        /// </summary>
        private static SpatialPoint ToDisplay(SpatialPoint vegas, double sw, double sh, double par) {
            return new SpatialPoint((vegas.X - sw / 2.0) * par, sh / 2.0 - vegas.Y);
        }
        /// <summary>
        /// Exact inverse of ToDisplay.
        /// </summary>
        private static SpatialPoint FromDisplay(SpatialPoint display, double sw, double sh, double par) {
            return new SpatialPoint(display.X / par + sw / 2.0, sh / 2.0 - display.Y);
        }
        private static double Distance(SpatialPoint a, SpatialPoint b) {
            double dx = b.X - a.X, dy = b.Y - a.Y; return Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Rejects any zero or negative dimension or pixel aspect.
        /// </summary>
        private static void ValidateDimensions(double sw, double sh, double par, double pw, double ph) {
            if (sw <= 0 || sh <= 0 || par <= 0 || pw <= 0 || ph <= 0) {
                throw new ArgumentOutOfRangeException("Spatial dimensions and pixel aspect ratio must be positive.");
            }
        }
    }
}
