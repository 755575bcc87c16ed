/*
 * Refresh blocks until the dispatcher has run queued work at Render priority or higher, so pending
 * layout and drawing happen before it returns.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CalsaVel.Vegas.TransitionWPF
{
    public static class ExtensionMethods
    {
        public static void Refresh(this UIElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            element.Dispatcher.Invoke(NoOp, DispatcherPriority.Render);
        }

        private static readonly Action NoOp = delegate () { };
    }
}
