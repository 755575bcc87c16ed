/*
 * Draws one thin vertical strip per curve point on a canvas, so the axis under the curve shows the
 * colour range each point covers. PaintMarks rebuilds the canvas on every call. It reads the
 * shared point list DotsList.Items, the shared Current.ViewOffset and the active
 * Modes.currentMode. It places a 1-pixel rectangle at each point's normalised Left times the
 * canvas width and fills it with a named resource gradient or a per-point gradient, chosen by
 * mode, and some modes add gray, black or white overlay lines on top. All sizes come from
 * ActualWidth and ActualHeight, so calling it before layout gives zero-sized marks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using CalsaVel.Vegas;

using SkinFormsTranslator;

namespace CalsaVel.Vegas.ColorGradingPanel.HSLCurves
{
	/// <summary>
	/// Interaction logic for MarksControl.xaml
	/// </summary>
	public partial class MarksControl : UserControl
	{
		public MarksControl()
		{
			InitializeComponent();
		}


		/// <summary>
		/// Clears stale children first, so calling it again after points move or the mode changes
		/// never piles up duplicate marks.
		/// </summary>
		public void PaintMarks()
		{
			MarkCanvas.Children.Clear();

			for(int i = 0; i < DotsList.Items.Count; i++)
			{
				Rectangle mark = new Rectangle();
				// Left is a 0..1 fraction of the width; for example, width 400 and Left 0.25 give
				// x 100.
				double newX = MarkCanvas.ActualWidth * DotsList.Items[i].Left;
				
				double normPos = DotsList.Items[i].Left - Current.ViewOffset;
				// newY lifts tall gradient strips by (normPos + 1) canvas heights, so the visible
				// slice follows the point and the view offset; with height 100, Left 0.3 and
				// ViewOffset 0, normPos is 0.3 and newY is -30 - 100 = -130.
				double newY = normPos * MarkCanvas.ActualHeight * -1 - MarkCanvas.ActualHeight;
				// Past 1 the strip is pulled back down by one height: normPos 1.2 gives -120 - 100
				// + 100 = -120.
				if(normPos > 1){ newY = newY + MarkCanvas.ActualHeight; }

				mark.Width = 1;
				MarkCanvas.Children.Add(mark);
				Canvas.SetLeft(mark, newX);

				// Each mode is tested on its own; only the block that matches the current mode
				// runs, and a mode not tested here leaves the mark with no fill.
				if(Modes.currentMode == Mode.HvH)
				{
					Canvas.SetTop(mark, 0 + newY);
					mark.Fill     = (LinearGradientBrush)this.Resources["DoubleHueVert"];
					// The strip is three heights tall and starts at newY, so only a one-height
					// slice of DoubleHueVert falls inside the canvas.
					mark.Height   = MarkCanvas.ActualHeight * 3;
				}
				if(Modes.currentMode == Mode.HvS)
				{
					Canvas.SetTop(mark, 0 );
					// Built fresh for each point: this point's StartColor at the top, fading to
					// gray at the bottom.
					LinearGradientBrush b      = new LinearGradientBrush();
					b.StartPoint               = new Point(0, 0);
					b.EndPoint                 = new Point(0, 1);
					GradientStop stop_zero     = new GradientStop();
					stop_zero.Color            = DotsList.Items[i].StartColor;
					stop_zero.Offset           = 0.0;
					b.GradientStops.Add(stop_zero);
					
					GradientStop stop_one      = new GradientStop();
					stop_one.Color             = Colors.Gray;
					stop_one.Offset            = 1.0;
					
					b.GradientStops.Add(stop_one);
					mark.Fill     = b;
					mark.Height   = MarkCanvas.ActualHeight;
				}
				if(Modes.currentMode == Mode.HvL)
				{
					Canvas.SetTop(mark, 0 );
					// White at the top, the point's StartColor at the middle and black at the
					// bottom; SvL below uses the same three stops.
					LinearGradientBrush b      = new LinearGradientBrush();
					b.StartPoint               = new Point(0, 0);
					b.EndPoint                 = new Point(0, 1);
					GradientStop stop_zero     = new GradientStop();
					stop_zero.Color            = Colors.White;
					stop_zero.Offset           = 0.0;
					b.GradientStops.Add(stop_zero);
					
					GradientStop stop_center   = new GradientStop();
					stop_center.Color          = DotsList.Items[i].StartColor;
					stop_center.Offset         = 0.5;
					b.GradientStops.Add(stop_center);
					
					GradientStop stop_one      = new GradientStop();
					stop_one.Color             = Colors.Black;
					stop_one.Offset            = 1.0;
					b.GradientStops.Add(stop_one);
					
					mark.Fill     = b;
					mark.Height   = MarkCanvas.ActualHeight;
				}

				if(Modes.currentMode == Mode.SvH)
				{
					Canvas.SetTop(mark, 0);
					mark.Fill     = (LinearGradientBrush)this.Resources["HueVert"];
					mark.Height   = MarkCanvas.ActualHeight;
					// The gray line is added after the mark, so it draws over it with opacity 1 -
					// Left; for example, Left 0.25 gives 0.75.
					Rectangle grayLine = new Rectangle();
					MarkCanvas.Children.Add(grayLine);
					Canvas.SetLeft(grayLine, newX);

					//Grey
					grayLine.Opacity     = (DotsList.Items[i].Left - 1) * -1;
					grayLine.Fill        = new SolidColorBrush(Colors.Gray);
					grayLine.Height      = MarkCanvas.ActualHeight;
					grayLine.Width       = 1;
				}
				if(Modes.currentMode == Mode.SvS)
				{
					// Here the strip is two heights tall and moves at half rate, replacing the
					// earlier newY; height 100 and normPos 0.4 give 20 - 100 = -80.
					newY = normPos * MarkCanvas.ActualHeight / 2 - MarkCanvas.ActualHeight;
					Canvas.SetTop(mark, newY);
					mark.Fill         = (LinearGradientBrush)this.Resources["SatVert"];
					mark.Height       = MarkCanvas.ActualHeight * 2;
				}
				if(Modes.currentMode == Mode.SvL)
				{
					Canvas.SetTop(mark, 0);
					LinearGradientBrush b      = new LinearGradientBrush();
					b.StartPoint               = new Point(0, 0);
					b.EndPoint                 = new Point(0, 1);
					GradientStop stop_zero     = new GradientStop();
					stop_zero.Color            = Colors.White;
					stop_zero.Offset           = 0.0;
					b.GradientStops.Add(stop_zero);
					
					GradientStop stop_center   = new GradientStop();
					stop_center.Color          = DotsList.Items[i].StartColor;
					stop_center.Offset         = 0.5;
					b.GradientStops.Add(stop_center);
					
					GradientStop stop_one      = new GradientStop();
					stop_one.Color             = Colors.Black;
					stop_one.Offset            = 1.0;
					b.GradientStops.Add(stop_one);
					
					mark.Fill     = b;
					mark.Height   = MarkCanvas.ActualHeight;
				}
				
				
				if(Modes.currentMode == Mode.LvH)
				{
					Canvas.SetTop(mark, 0);
					mark.Fill     = (LinearGradientBrush)(this.Resources["HueVert"]);
					mark.Height   = MarkCanvas.ActualHeight;
					// Black and white lines fade the hue strip by Left: black opacity is 1 -
					// 2*Left and white is 2*(Left - 0.5), each floored at 0, so Left 0.25 gives
					// black 0.5 and white 0, Left 0.75 gives black 0 and white 0.5, and Left 0.5
					// gives both 0.
					Rectangle blackLine = new Rectangle();
					MarkCanvas.Children.Add(blackLine);
					Canvas.SetLeft(blackLine, newX);

					//Black
					double opac        = (DotsList.Items[i].Left * 2 - 1) * -1;
					if(opac < 0)
					{
						opac = 0.0;
					}
					blackLine.Opacity        = opac;
					blackLine.Fill           = new SolidColorBrush(Colors.Black);
					blackLine.Height         = MarkCanvas.ActualHeight;
					blackLine.Width          = 1;
					
					//White
					Rectangle whiteLine     = new Rectangle();
					MarkCanvas.Children.Add(whiteLine);
					Canvas.SetLeft(whiteLine, newX);
					opac = (DotsList.Items[i].Left - 0.5) * 2;
					if(opac < 0)
					{
						opac = 0.0;
					}
					whiteLine.Opacity       = opac;
					whiteLine.Fill          = new SolidColorBrush(Colors.White);
					whiteLine.Height        = MarkCanvas.ActualHeight;
					whiteLine.Width         = 1;
				}
				if(Modes.currentMode == Mode.LvS)
				{
					Canvas.SetTop(mark, 0);
					// Same black and white overlay scheme as LvH, laid over LumSatVert instead of
					// HueVert.
					mark.Fill     = (LinearGradientBrush)(this.Resources["LumSatVert"]);
					mark.Height   = MarkCanvas.ActualHeight;
					Rectangle blackLine = new Rectangle();
					MarkCanvas.Children.Add(blackLine);
					Canvas.SetLeft(blackLine, newX);

					//Black
					double opac  = (DotsList.Items[i].Left * 2 - 1) * -1;
					if(opac < 0)
					{
						opac =  0.0;
					}
					blackLine.Opacity  = opac;
					blackLine.Fill     = new SolidColorBrush(Colors.Black);
					blackLine.Height   = MarkCanvas.ActualHeight;
					blackLine.Width    = 1;

					//White
					Rectangle whiteLine = new Rectangle();
					MarkCanvas.Children.Add(whiteLine);
					Canvas.SetLeft(whiteLine, newX);
					opac         = (DotsList.Items[i].Left - 0.5) * 2;
					if(opac < 0)
					{
						opac = 0.0;
					}
					whiteLine.Opacity = opac;
					whiteLine.Fill    = new SolidColorBrush(Colors.White);
					whiteLine.Height  = MarkCanvas.ActualHeight;
					whiteLine.Width   = 1;
				}
				if(Modes.currentMode == Mode.LvL)
				{
					// Same half-rate, double-height placement as SvS, using LumLumVert.
					newY = normPos * MarkCanvas.ActualHeight / 2 - MarkCanvas.ActualHeight;
					Canvas.SetTop(mark, newY);
					mark.Fill = (LinearGradientBrush)(this.Resources["LumLumVert"]);
					mark.Height = MarkCanvas.ActualHeight * 2;
				}
			}
		}
	}
}
