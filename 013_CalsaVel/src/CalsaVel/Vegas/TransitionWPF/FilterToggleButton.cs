/*
 * A toggle button that takes its default look from a theme style keyed to its own type.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace CalsaVel.Vegas.TransitionWPF
{
    public class FilterToggleButton : ToggleButton
    {
        static FilterToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FilterToggleButton), new FrameworkPropertyMetadata(typeof(FilterToggleButton)));
        }
    }
}
