// Strip under the pane for user messages; hidden until there is one.
using System.Windows.Controls;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    public partial class NotificationPanel : UserControl
    {
        public NotificationPanel()
        {
            InitializeComponent();
        }
    }
}
