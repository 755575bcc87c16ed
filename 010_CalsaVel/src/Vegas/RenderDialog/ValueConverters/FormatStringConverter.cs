/*
 * Puts a value into the format given as parameter ({0} is the value); a missing value gives an
 * empty string.
 */
using System;
using System.Globalization;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    public class FormatStringConverter // plain class (no WPF IValueConverter), so the search filter loads without WPF
    {
        private const string FormatItem = "{0}";

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }
            return String.Format(culture, parameter as String ?? FormatItem, value);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
