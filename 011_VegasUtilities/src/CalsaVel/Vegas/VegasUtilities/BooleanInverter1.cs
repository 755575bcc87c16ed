/*
 * WPF value converter that returns the negation of a bound Boolean, so a control can show the
 * opposite of a true or false source value.
 */
using System;
using System.Windows.Data;
using System.Globalization;


namespace CalsaVel.Vegas.VegasUtilities
{
    
    public class BooleanInverter1 : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            return !((Boolean)value);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
