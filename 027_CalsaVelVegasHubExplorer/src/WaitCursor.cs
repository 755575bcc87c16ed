/*
 * Shows a wait cursor on a control for the life of a using block. A static counter shared by all
 * instances makes nested scopes set the cursor only on the first and restore DefaultCursor when
 * the last is disposed.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace CalsaVel.Vegas.HubExplorer
{
    public class WaitCursor : System.IDisposable
    {
        #region Attributes

        private UserControl ctrl;

        private static int usageCount;

        #endregion

        public static Cursor DefaultCursor { get; set; }


        #region C'tor

        public WaitCursor(UserControl ctrl, bool bDoWait = true)
        {
            if (DefaultCursor == null)
                DefaultCursor = Cursors.Arrow;

            this.ctrl = ctrl;

            usageCount++;

            if (usageCount > 1)
                return;

            if (bDoWait)
                this.ctrl.Cursor = Cursors.Wait;
            else
                this.ctrl.Cursor = DefaultCursor;
        }

        #endregion

        #region Methods

        public void ShowDefaultCursor()
        {
            // Forcing the count to 1 makes the following Dispose restore the default cursor at
            // once, however deep the nesting.
            usageCount = 1;
            Dispose();
        }

        #region IDisposable Members

        public void Dispose()
        {
            usageCount--;

            if (usageCount <= 0)
            {
                ctrl.Cursor = DefaultCursor;
                usageCount = 0;
            }
        }

        #endregion

        #endregion
    }
}
