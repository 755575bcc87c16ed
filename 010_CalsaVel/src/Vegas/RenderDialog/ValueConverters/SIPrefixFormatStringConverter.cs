/*
 * Scales a double down by powers of 1000 and pairs it with the matching SI prefix, from none up to
 * T, for bitrate-style text.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    [ValueConversion(typeof(double), typeof(String), ParameterType = typeof(String))]
    public class SIPrefixFormatStringConverter // plain class (no WPF IValueConverter), so the filters and file-name tokens load without WPF
    {
        private const string SIPrefixFormatItem = "{0:F1}{1}";

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            double rawValue = (double)value;
            string[] siPrefix = { "", "k", "M", "G", "T" };
            // The prefix index is the base-10 exponent divided by 3, truncated and clamped to
            // 0..4. For example, 1500 has log 3.18 and index 1, giving 1.5 and k shown as 1.5k;
            // 999 stays 999.0; 1e16 is capped at T and gives 10000.0T.
            int siPrefixPower = Math.Min(4, Math.Max(0, (int)(Math.Log10(rawValue) / 3)));

            rawValue /= Math.Pow(1000.0, siPrefixPower);

            String format = parameter as String;

            // Note that the siPrefix becomes a format argument after the double
            return String.Format(culture, format ?? SIPrefixFormatItem, rawValue, siPrefix[siPrefixPower]);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
