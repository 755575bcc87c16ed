using System.Windows.Controls;

namespace CalsaVel.Vegas.RenderDialog {

  // Checkbox which toggles only between checked and unchecked
  class FilterGroupCheckBox : CheckBox {
    protected override void OnToggle() {
      IsChecked = IsChecked.GetValueOrDefault() ? false : true;
    }
  }
}
