/*
 * The plainest tab header: a title shown as text. Title raises PropertyChanged so the bound text
 * follows it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace CalsaVel.Vegas.VegasControls.TabTreePageContent
{
    public partial class TitleContent : UserControl, INotifyPropertyChanged
    {
        private string _title;

        public TitleContent()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => _title;
            set
            {
                // Setting the same text again raises no PropertyChanged, so bound controls are not
                // refreshed needlessly.
                if (_title != value)
                {
                    _title = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in "Title" when called from that setter, so a binding on Title
        /// sees the right name without a literal string.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
