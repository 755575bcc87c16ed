// The quick-start pane's content (library CalsaVel.Vegas.QuickStartLibrary),
// in its plainest working form: the host's quick-start title and text; condensed mode hides the text.
using System;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas;

namespace CalsaVel.Vegas.QuickStartLibrary
{
    public partial class UserControl1 : UserControl
    {
        Vegas myVegas;

        public UserControl1(Vegas vegas)
        {
            myVegas = vegas;
            InitializeComponent();
            m_title.Text = Vegas.LRZ("QuickStart.QuickstartTitle");
            m_text.Text = Vegas.LRZ("QuickStart.QuickstartText");
        }

        public void SetCondensedMode(bool condensed)
        {
            m_text.Visibility = condensed ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
