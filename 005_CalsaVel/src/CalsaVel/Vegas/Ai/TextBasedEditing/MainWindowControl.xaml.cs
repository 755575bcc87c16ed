// Root of the text-based editing pane: holds the arrangers (Script, Editing and Subtitles tabs).
using System.Windows.Controls;

namespace CalsaVel.Vegas.Ai.TextBasedEditing
{
    public partial class MainWindowControl : UserControl
    {
        readonly Vegas vegas;

        public MainWindowControl(Vegas vegas)
        {
            this.vegas = vegas;
        }
    }
}
