/*
 * Adapts a ProgressDialog to IProgressDisplay so callers on any thread can report archive
 * progress. Every update is queued onto the dialog's dispatcher with BeginInvoke and returns
 * without waiting. The dialog's Cancel event is forwarded as Cancelled.
 */
using System;
using System.Windows.Threading;
using CalsaVel.RaldaVo.Archive;

namespace CalsaVel.Vegas.HubExplorer
{
    public class ArchiveProgressDelegate : IProgressDisplay
    {
        private ProgressDialog dialog;

        public ArchiveProgressDelegate(ProgressDialog dialog)
        {
            this.dialog = dialog;

            dialog.Cancel += () =>
            {
                // Subscribers are read when Cancel fires, so handlers added after construction are
                // still called.
                if (Cancelled != null)
                {
                    Cancelled();
                }
            };
        }

        public void Dispatch(Action action)
        {
            dialog.Dispatcher.BeginInvoke(action);
        }

        public event CancelledHandler Cancelled;

        public void SetProgress(int overallPercent, int currentPercent, string currentLabel)
        {
            dialog.Dispatcher.BeginInvoke((Action)delegate ()
            {
                dialog.CurrentLabel = currentLabel;
                dialog.CurrentProgress = currentPercent;
                dialog.OverallProgress = overallPercent;
            });
        }

        public void Finish()
        {
            dialog.Dispatcher.BeginInvoke((Action)delegate ()
            {
                // true marks success. Abort passes false.
                dialog.MarkFinished(true);
            });
        }

        public void Abort()
        {
            dialog.Dispatcher.BeginInvoke((Action)delegate ()
            {
                dialog.MarkFinished(false);
            });
        }
    }
}
