/*
 * Defines two WPF attached properties, an integer FXId (default 0) and a string FXName (default
 * null), that let any UIElement carry an effect identifier and name. The static Set and Get pairs
 * follow the naming pattern WPF needs in order to use these properties from XAML.
 */
using System.Windows;

namespace VegasUtilities
{
    public class CheckboxExt
    {
        public static readonly DependencyProperty FXIdProperty =
            DependencyProperty.RegisterAttached("FXId", typeof(int), typeof(CheckboxExt), new PropertyMetadata(default(int)));

        public static void SetFXId(UIElement element, int value)
        {
            element.SetValue(FXIdProperty, value);
        }

        public static int GetFXId(UIElement element)
        {
            return (int)element.GetValue(FXIdProperty);
        }


        public static readonly DependencyProperty FXNameProperty =
            DependencyProperty.RegisterAttached("FXName", typeof(string), typeof(CheckboxExt), new PropertyMetadata(default(string)));

        public static void SetFXName(UIElement element, string value)
        {
            element.SetValue(FXNameProperty, value);
        }

        public static string GetFXName(UIElement element)
        {
            return (string)element.GetValue(FXNameProperty);
        }
    }
}
