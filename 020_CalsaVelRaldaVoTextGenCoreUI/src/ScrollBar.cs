/*
 * A vertical scroll bar node holding three values: Range (content height), Coverage (visible
 * height) and a Position clamped to 0..1. Scroll turns a wheel delta into a pixel step, then
 * divides it by the scrollable span (Range minus Coverage) to get a Position change. Position
 * raises Changed only when the clamped value actually moves. Draw paints a translucent track with
 * a thumb sized by Coverage over Range.
 */
using System;
using System.Drawing;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreUI
{
    /// <summary>
    /// Vertical scroll bar of an auto-scrolling canvas. Range is the content height, Coverage the
    /// visible height, Position (0..1) how far the content is scrolled; Changed reports a move.
    /// </summary>
    public class ScrollBar : CanvasNode
    {
        public delegate void ChangeHandler(ScrollBar scrollbar);

        public event ChangeHandler Changed;

        /// <summary>
        /// Range and Coverage both start at 1, so there is no scrollable span and Scroll does
        /// nothing until they are set.
        /// </summary>
        private double range = 1.0;
        private double coverage = 1.0;
        private double position = 0.0;

        /// <summary>Pixels one wheel notch (120) moves the content.</summary>
        public const double WheelStep = 40.0;

        public ScrollBar(string id, bool hitTarget) : base(id, hitTarget)
        {
            // Hidden at creation; Draw paints nothing while Visible is false.
            Visible = false;
        }

        public double Range
        {
            get { return range; }
            // Setting Range or Coverage only repaints; it neither re-clamps Position nor raises
            // Changed.
            set { range = value; Invalidate(); }
        }

        public double Coverage
        {
            get { return coverage; }
            set { coverage = value; Invalidate(); }
        }

        public double Position
        {
            get { return position; }
            set
            {
                // The value is clamped first, then compared, so setting 1.5 when Position is
                // already 1.0 is a no-op and raises no Changed.
                double p = Macro.bound(value, 0.0, 1.0);
                if (p == position) return;
                position = p;
                Invalidate();
                if (Changed != null) Changed(this);
            }
        }

        /// <summary>Scrolls by a mouse-wheel delta (positive scrolls up).</summary>
        public void Scroll(int delta)
        {
            // With range 1000 and coverage 600, the span is 400. A delta of 120 moves Position by
            // 40/400 = 0.1 toward the top, and a delta of -240 moves it 0.2 down.
            double positionRange = range - coverage;
            // When the content fits (span zero or less), nothing scrolls, and division by a zero
            // span is avoided.
            if (positionRange <= 0) return;
            Position = position - (delta / 120.0) * WheelStep / positionRange;
        }

        protected override void Draw(GraphicsState gs)
        {
            RectangleF bounds = BoundingBox;
            if (!Visible || bounds.Height <= 0 || range <= 0) return;
            // With a track height of 200, coverage 600 and range 1000, the thumb is 120 high. Its
            // top then travels over the remaining 80, so Position 0.5 puts it 40 below the track
            // top.
            float thumbHeight = (float)(bounds.Height * Math.Min(1.0, coverage / range));
            float thumbTop = bounds.Top + (float)((bounds.Height - thumbHeight) * position);
            using (Brush track = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
            using (Brush thumb = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
            {
                gs.Graphics.FillRectangle(track, bounds);
                gs.Graphics.FillRectangle(thumb, bounds.Left, thumbTop, bounds.Width, thumbHeight);
            }
        }
    }
}
