/*
 * Shows a modal status window for an FCPXML operation: a colored severity bar, a heading, a
 * description and an optional list of issues, each colored by its own severity. The constructor
 * decides which buttons appear. Continue closes the dialog with a true result, cancel closes it
 * with false, and the log button calls a caller-supplied action.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VegasScripts
{
    public partial class FcpXmlStatusDialog : Window
    {
        /// <summary>
        /// This may be null, in which case the log button is hidden and its click does nothing.
        /// </summary>
        private readonly Action showLog;

        internal FcpXmlStatusDialog(
            string title,
            string heading,
            string description,
            string issuesHeading,
            IEnumerable<FcpXmlStatusItem> issues,
            FcpXmlStatusSeverity severity,
            bool allowContinue,
            string continueText,
            string cancelText,
            Action showLog)
        {
            InitializeComponent();
            Title = title;
            HeadingText.Text = heading;
            DescriptionText.Text = description;
            IssuesHeading.Text = issuesHeading;
            SeverityBar.Background = ResolveStatusBrush(severity);
            this.showLog = showLog;

            // The cancel button depends only on whether an issue sequence was passed, so an empty
            // sequence still shows it.
            bool hasCancelAction = issues != null;
            var statusItems = new List<FcpXmlStatusItem>();
            if (issues != null)
            {
                foreach (FcpXmlStatusItem item in issues)
                {
                    // The brush is written onto the caller's items, so each item's color follows
                    // its own severity rather than the dialog's.
                    item.StatusBrush = ResolveStatusBrush(item.Severity);
                    statusItems.Add(item);
                }
            }

            IssuesList.ItemsSource = statusItems;
            IssuesHeading.Visibility = statusItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            IssuesScroller.Visibility = statusItems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            ContinueButton.Content = continueText;
            ContinueButton.Visibility = allowContinue ? Visibility.Visible : Visibility.Collapsed;
            CancelActionButton.Content = cancelText;
            CancelActionButton.Visibility = hasCancelAction ? Visibility.Visible : Visibility.Collapsed;
            LogButton.Content = FcpXmlLocalizedText.Export("UiShowLog");
            LogButton.Visibility = showLog == null ? Visibility.Collapsed : Visibility.Visible;

            // With no issues, the window shrinks to its content height and becomes fixed-size,
            // since the hidden list leaves no reason to resize it.
            if (statusItems.Count == 0)
            {
                SizeToContent = SizeToContent.Height;
                ClearValue(FrameworkElement.HeightProperty);
                MinHeight = 0;
                ResizeMode = ResizeMode.NoResize;
            }
        }

        private Brush ResolveStatusBrush(FcpXmlStatusSeverity severity)
        {
            string resourceKey;
            switch (severity)
            {
                case FcpXmlStatusSeverity.Success: resourceKey = "IconGreen"; break;
                case FcpXmlStatusSeverity.Warning: resourceKey = "IconYellow"; break;
                case FcpXmlStatusSeverity.Error: resourceKey = "IconRed"; break;
                // Any severity other than the three listed gets the blue brush. FindResource
                // throws if a key is not defined in reachable resources.
                default: resourceKey = "IconBlue"; break;
            }
            return (Brush)FindResource(resourceKey);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window that was opened with ShowDialog and returns
            // this value to the caller.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void LogButton_Click(object sender, RoutedEventArgs e)
        {
            if (showLog != null)
            {
                showLog();
            }
        }
    }
}
