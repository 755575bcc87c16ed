/*
 * Converts a VideoFieldOrder to its localized name (progressive, upper field first or lower field
 * first), optionally placed into a format string passed as the converter parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using static CalsaVel.Vegas.RenderDialog.Localization.RenderDialog;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    [ValueConversion(typeof(VideoFieldOrder), typeof(String), ParameterType = typeof(String))]
    public class VideoFieldOrderToNameStringConverter // plain class (no WPF IValueConverter), so the filters and file-name tokens load without WPF
    {
        private const string FormatItem = "{0}";

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string format = parameter as String;

            string text = string.Empty;
            // Only the three listed values have names; any other value leaves the text empty.
            switch ((VideoFieldOrder)value)
            {
                case VideoFieldOrder.Progressive:
                    text = Strings.Progressive;
                    break;
                case VideoFieldOrder.UpperFieldFirst:
                    text = Strings.UpperFieldFirst;
                    break;
                case VideoFieldOrder.LowerFieldFirst:
                    text = Strings.LowerFieldFirst;
                    break;
            }

            // An unnamed value returns empty without applying the format, so a parameter such as
            // "Fields: {0}" is never shown with nothing after it.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return String.Format(culture, format ?? FormatItem, text);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
