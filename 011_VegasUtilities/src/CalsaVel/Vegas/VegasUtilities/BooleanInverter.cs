/*
 * Negates a boolean for WPF bindings, so a control's IsEnabled can follow the opposite of a flag.
 */
using System;
using System.Windows.Data;

namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// Inverts the boolean binding for the IsEnabled parameter
    /// </summary>
    public class BooleanInverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The cast throws if value is null or not a Boolean, so the bound source must be a
            // real bool.
            return !((Boolean)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Works one way only: writing back from the target throws.
            throw new NotSupportedException();
        }
    }
}
