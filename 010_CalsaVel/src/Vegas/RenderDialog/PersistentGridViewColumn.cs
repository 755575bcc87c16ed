/*
 * Gives a GridView column a ColumnProperties object whose ResultingWidth is bound two-way to the
 * column's Width.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using RenderDialogTemplates;

namespace CalsaVel.Vegas.RenderDialog {
  public class PersistentGridViewColumn : GridViewColumn {
    public ColumnProperties ColumnProperties {
      get { return (ColumnProperties)GetValue(ColumnPropertiesProperty); }
      set { SetValue(ColumnPropertiesProperty, value); }
    }

    /// <summary>
    /// The metadata default is a single ColumnProperties instance shared by every column that never
    /// sets its own. Width changes on such columns all write into that one object.
    /// </summary>
    public static readonly DependencyProperty ColumnPropertiesProperty =
        DependencyProperty.Register(nameof(ColumnProperties), typeof(ColumnProperties), typeof(PersistentGridViewColumn),
        new UIPropertyMetadata(new ColumnProperties()));

    public PersistentGridViewColumn() {
      Binding b = new Binding($"{nameof(ColumnProperties)}.{nameof(ColumnProperties.ResultingWidth)}");
      b.Source = this;
      b.Mode = BindingMode.TwoWay;
      BindingOperations.SetBinding(this, WidthProperty, b);
    }
  }
}
