/*
 * Two one-way WPF value converters turn a numeric size into a Point one unit past that size: on
 * the Y axis for SizeToPointConverter and on the X axis for WidthToPointConverter. ConvertBack
 * returns null in both.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Vegas.ColorGradingPanel.ColorCurves;

public class SizeToPointConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        double size = System.Convert.ToDouble(value);
        return new System.Windows.Point(0, size+1);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        //No need for converting back
        return null;
    }
}

public class WidthToPointConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A width of 200 gives (201, 0); a null value gives (1, 0).
        double width = System.Convert.ToDouble(value);
        return new System.Windows.Point(width + 1, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        //No need for converting back
        return null;
    }
}
