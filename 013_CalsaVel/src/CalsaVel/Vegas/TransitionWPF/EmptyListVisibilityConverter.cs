/*
 * Turns a bound collection into a visibility, so a list is shown only when it has items.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Data;

namespace CalsaVel.Vegas.TransitionWPF
{
    [ValueConversion(typeof(ICollection), typeof(Visibility))]
    public class EmptyListVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, or anything that is not an ICollection such as a plain IEnumerable, counts as
            // empty and gives Collapsed.
            var collection = value as ICollection;
            return (collection != null && collection.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("EmptyListVisibilityConverter does not support ConvertBack.");
        }
    }
}
