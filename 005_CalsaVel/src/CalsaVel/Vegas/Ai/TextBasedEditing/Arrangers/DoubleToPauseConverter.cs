/*
 * Converts the bound value to a string and prefixes it with a fixed glyph character and a space
 * for display. ConvertBack always returns null.
 */
using System;
using System.Windows.Data;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public class DoubleToPauseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string pauseVal = System.Convert.ToString(value);
            return "\uE121 " + pauseVal;
        }

        public object? ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
