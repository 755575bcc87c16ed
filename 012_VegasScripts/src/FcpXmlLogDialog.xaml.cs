/*
 * Displays a log text under a path caption, taking the window title, text and close caption from
 * the caller; a null text shows as empty, and the button closes the window.
 */
using System.Windows;

namespace VegasScripts
{
    /// <summary>
    /// Logfenster fuer FCPXML, Layout aus FcpXmlLogDialog.xaml.
    /// </summary>
    public partial class FcpXmlLogDialog : Window
    {
        internal FcpXmlLogDialog(string title, string pathLabel, string text, string closeText)
        {
            InitializeComponent();
            Title = title;
            PathText.Text = pathLabel;
            LogText.Text = text ?? string.Empty;
            CloseButton.Content = closeText;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
