/*
 * Gives true for any non-null bound value and false for null. Converting back is not supported and
 * always throws NotSupportedException.
 */
using System;
using System.Windows.Data;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;

public class NullToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return value != null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
