/*
 * Turns an HDRMode into its name (SDR, HLG_709, ...), optionally placed into the format passed as
 * parameter; a missing mode gives an empty string.
 */
using System;
using System.Globalization;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    public class HDRModeToNameStringConverter // plain class (no WPF IValueConverter), so the search filter loads without WPF
    {
        private const string FormatItem = "{0}";

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (!(value is HDRMode hdrMode))
            {
                return string.Empty;
            }
            return String.Format(culture, parameter as String ?? FormatItem, hdrMode.ToString());
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
