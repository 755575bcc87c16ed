using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CalsaVel.Vegas.ColorGradingPanel.Controls;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves
{
    /// <summary>
    /// The grading effect's curve text from the editors' points: the point count, then per point x,
    /// y (y up, where a dot's Top runs down) and the left and right tangent offsets; the identity
    /// line reads "2:0:0:0:0:0.25:0.25:1:1:-0.25:-0.25:0:0".
    /// </summary>
    public static class CurveText
    {
        /// <summary>The two points of an RGB curve nobody has edited yet: the diagonal.</summary>
        public static CurveDot[] Identity()
        {
            return new[]
            {
                new CurveDot { Left = 0, Top = 1, BezHOut = 0.25, BezVOut = -0.25 },
                new CurveDot { Left = 1, Top = 0, BezHIn = 0.25, BezVIn = 0.25 },
            };
        }

        public static string Of(IEnumerable<CurveDot> dots)
        {
            return Of(dots.Select(d => new[] { d.Left, d.Top, d.BezHIn, d.BezVIn, d.BezHOut, d.BezVOut }));
        }

        /// <summary>Each point as Left, Top, BezHIn, BezVIn, BezHOut, BezVOut, as the curve layers draw them.</summary>
        public static string Of(IEnumerable<double[]> points)
        {
            var list = points.ToList();
            var text = new StringBuilder(list.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var p in list)
                foreach (double v in new[] { p[0], 1 - p[1], -p[2], -p[3], p[4], -p[5] })
                    text.Append(':').Append((v + 0.0).ToString("0.######", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        /// <summary>
        /// The points of the grading effect's curve of that name as Of takes them (Left, Top, BezHIn,
        /// BezVIn, BezHOut, BezVOut); none while no effect is resolved or it has no such curve.
        /// </summary>
        public static IEnumerable<double[]> Read(string parameterName)
        {
            if (Validation._effectOfx == null || !Validation._effectOfx.ContainsKey(parameterName))
                return Enumerable.Empty<double[]>();
            return Validation.ParseCurveString(Validation.GetCurveParameterValue(parameterName).curveValues)
                .Select(p => new[] { p.X, 1 - p.Y, -p.LeftTangentX, -p.LeftTangentY, p.RightTangentX, -p.RightTangentY });
        }
    }
}
