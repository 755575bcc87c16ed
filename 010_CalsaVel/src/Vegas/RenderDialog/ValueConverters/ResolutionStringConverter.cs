/*
 * Turns a Resolution into text. The parameter holds two parts split by ';': the format for a valid
 * resolution ({0} width, {1} height) and the text for an invalid one; without a parameter a valid
 * resolution reads 1920x1080 and an invalid one is empty.
 */
using System;
using System.Globalization;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    public class ResolutionStringConverter // plain class (no WPF IValueConverter), so the search filter loads without WPF
    {
        private const string FormatItem = "{0}x{1}";

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (!(value is Resolution resolution))
            {
                return string.Empty;
            }
            string[] formats = (parameter as String ?? FormatItem).Split(';');
            if (!resolution.IsValid)
            {
                return formats.Length > 1 ? formats[1] : string.Empty;
            }
            return String.Format(culture, formats[0], resolution.Width, resolution.Height);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
