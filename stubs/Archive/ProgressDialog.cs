// Stand-in for the maker's archive library CalsaVel.RaldaVo.Archive (not here): its WPF progress window
// (overall and current progress with a label, a cancel button, finished state). WPF: it does not run on Mono here.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.RaldaVo.Archive
{
    public class ProgressDialog : Window
    {
        readonly TextBlock label = new TextBlock();
        readonly ProgressBar overall = new ProgressBar { Height = 16, Margin = new Thickness(0, 4, 0, 4) };
        readonly ProgressBar current = new ProgressBar { Height = 16, Margin = new Thickness(0, 4, 0, 4) };
        readonly Button cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 75 };

        /// <summary>Raised when the user presses Cancel before the work is finished.</summary>
        public event Action Cancel;

        public ProgressDialog()
        {
            Width = 400;
            SizeToContent = SizeToContent.Height;
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(overall);
            panel.Children.Add(label);
            panel.Children.Add(current);
            panel.Children.Add(cancel);
            Content = panel;
            cancel.Click += (s, e) => { if (IsFinished) Close(); else Cancel?.Invoke(); };
        }

        public string CurrentLabel { get => label.Text; set => label.Text = value; }
        public int CurrentProgress { get => (int)current.Value; set => current.Value = value; }
        public int OverallProgress { get => (int)overall.Value; set => overall.Value = value; }
        public bool IsFinished { get; private set; }
        public bool Succeeded { get; private set; }

        /// <summary>Ends the work: the cancel button becomes a close button.</summary>
        public void MarkFinished(bool success)
        {
            IsFinished = true;
            Succeeded = success;
            if (success) OverallProgress = 100;
            cancel.Content = "Close";
        }
    }
}
