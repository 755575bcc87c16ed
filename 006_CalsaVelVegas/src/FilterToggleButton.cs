/*
 * A toggle button that makes WPF look up a default style keyed to its own type instead of
 * ToggleButton's.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Vegas
{
  public class FilterToggleButton : System.Windows.Controls.Primitives.ToggleButton
  {
    static FilterToggleButton()
    {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(FilterToggleButton), new FrameworkPropertyMetadata(typeof(FilterToggleButton))); 
    }
  }
}
