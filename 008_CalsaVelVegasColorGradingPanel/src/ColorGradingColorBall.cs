using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalsaVel.Vegas.ColorGradingPanel
{
    /// <summary>
    /// A colour wheel with a thumb. The thumb's translation holds the chroma (U, V) of the wheel's
    /// R, G and B values, each in -1..1 of the radius; dragging the thumb keeps the luma and moves
    /// the chroma, and ValueChanged reports the new values.
    /// </summary>
    public class ColorGradingColorBall : UserControl
    {
        public double R_CurrentValue { get; set; }
        public double G_CurrentValue { get; set; }
        public double B_CurrentValue { get; set; }

        /// <summary>The thumb offset from the centre as U (X) and V (Y, up), in radii.</summary>
        public TranslateTransform m_ColorWheelThumbTranslation = new TranslateTransform();

        public event RoutedEventHandler ValueChanged;

        private readonly Canvas wheelCanvas = new Canvas { Width = 120, Height = 120 };
        private readonly Ellipse wheel = new Ellipse { Width = 120, Height = 120, Stroke = Brushes.Gray };
        private readonly Ellipse thumb = new Ellipse { Width = 10, Height = 10, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };

        public ColorGradingColorBall()
        {
            var fill = new RadialGradientBrush(Colors.Gray, Color.FromRgb(40, 40, 40));
            wheel.Fill = fill;
            wheelCanvas.Children.Add(wheel);
            wheelCanvas.Children.Add(thumb);
            wheelCanvas.MouseLeftButtonDown += (s, e) => { wheelCanvas.CaptureMouse(); MoveThumb(e.GetPosition(wheelCanvas)); };
            wheelCanvas.MouseMove += (s, e) => { if (wheelCanvas.IsMouseCaptured) MoveThumb(e.GetPosition(wheelCanvas)); };
            wheelCanvas.MouseLeftButtonUp += (s, e) => wheelCanvas.ReleaseMouseCapture();
            Content = wheelCanvas;
            PlaceThumb();
        }

        private double Luma => 0.299 * R_CurrentValue + 0.587 * G_CurrentValue + 0.114 * B_CurrentValue;

        /// <summary>Moves the thumb to the chroma of the current R, G and B values.</summary>
        public void UpdateWheelThumbFromRGBvalues()
        {
            double y = Luma;
            m_ColorWheelThumbTranslation.X = Clamp(0.492 * (B_CurrentValue - y));
            m_ColorWheelThumbTranslation.Y = Clamp(0.877 * (R_CurrentValue - y));
            PlaceThumb();
        }

        private void MoveThumb(Point p)
        {
            double r = wheel.Width / 2;
            double u = (p.X - r) / r, v = (r - p.Y) / r;
            double len = Math.Sqrt(u * u + v * v);
            if (len > 1) { u /= len; v /= len; }
            m_ColorWheelThumbTranslation.X = u;
            m_ColorWheelThumbTranslation.Y = v;
            // Inverse of UpdateWheelThumbFromRGBvalues at the same luma.
            double y = Luma;
            R_CurrentValue = y + v / 0.877;
            B_CurrentValue = y + u / 0.492;
            G_CurrentValue = (y - 0.299 * R_CurrentValue - 0.114 * B_CurrentValue) / 0.587;
            PlaceThumb();
            ValueChanged?.Invoke(this, new RoutedEventArgs());
        }

        private void PlaceThumb()
        {
            double r = wheel.Width / 2;
            Canvas.SetLeft(thumb, r + m_ColorWheelThumbTranslation.X * r - thumb.Width / 2);
            Canvas.SetTop(thumb, r - m_ColorWheelThumbTranslation.Y * r - thumb.Height / 2);
        }

        private static double Clamp(double value) => Math.Max(-1, Math.Min(1, value));
    }
}
