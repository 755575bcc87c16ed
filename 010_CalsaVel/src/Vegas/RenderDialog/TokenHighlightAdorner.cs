/*
 * Draws rounded, translucent rectangles over the filename tokens of a TextBox, as an adorner
 * layered on top of it. FilenameTokenHandler.GetTokenRanges supplies the token spans as start and
 * length pairs. Each span is measured with the TextBox's own character rectangles, so the
 * highlights follow the text as it is displayed. The adorner keeps no state of its own and reads
 * the text again on every render.
 */
using CalsaVel.Vegas.RenderDialog.Filters;
using CalsaVel.Vegas.RenderDialog.Localization;
using CalsaVel.Vegas.VegasControls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace CalsaVel.Vegas.RenderDialog
{
    // Adorner that draws highlight rectangles behind filename tokens
    internal class TokenHighlightAdorner : Adorner
    {
        private static readonly Brush HighlightBrush;
        private static readonly Pen HighlightPen;

        /// <summary>
        /// The fill and the pen are built and frozen once, then shared by every instance. Frozen
        /// objects are read-only. The outline uses the same color as the fill at alpha 140 instead
        /// of 50, so the border reads stronger than the fill.
        /// </summary>
        static TokenHighlightAdorner()
        {
            var brush = new SolidColorBrush(Color.FromArgb(50, 0, 120, 215));
            brush.Freeze();
            HighlightBrush = brush;

            var pen = new SolidColorBrush(Color.FromArgb(140, 0, 120, 215));
            pen.Freeze();
            HighlightPen = new Pen(pen, 1);
            HighlightPen.Freeze();
        }

        public TokenHighlightAdorner(UIElement adornedElement) : base(adornedElement)
        {
            // Lets mouse input fall through to the TextBox underneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!(AdornedElement is TextBox textBox))
                return;

            string text = textBox.Text;
            if (string.IsNullOrEmpty(text))
                return;

            // Clip to adorner bounds to prevent drawing outside visible viewport
            drawingContext.PushClip(new RectangleGeometry(new Rect(RenderSize)));

            var tokenRanges = FilenameTokenHandler.GetTokenRanges(text);
            foreach (var (start, length) in tokenRanges)
            {
                var startRect = textBox.GetRectFromCharacterIndex(start);
                // The end is the left edge of the character after the token, so a token at index
                // 10 with length 5 spans from the edge of index 10 to the edge of index 15.
                var endRect = textBox.GetRectFromCharacterIndex(start + length);

                double left = startRect.Left;
                double right = endRect.Left;
                // Skips spans whose end is not to the right of their start, as happens when the
                // end falls on a later line.
                if (right <= left)
                    continue;

                // Pads one pixel left and right and insets one pixel top and bottom. For example,
                // left 10, right 50, top 2 and height 20 give a rectangle at (9, 3) sized 42 by
                // 18.
                var highlightRect = new Rect(
                    left - 1,
                    startRect.Top + 1,
                    (right - left) + 2,
                    startRect.Height - 2);

                drawingContext.DrawRoundedRectangle(HighlightBrush, HighlightPen, highlightRect, 3, 3);
            }

            // Balances the PushClip above. The early returns come before the push, so every path
            // that pushes also pops.
            drawingContext.Pop();
        }
    }
}
