/*
 * Hosts the WPF Text2Speech control inside a VEGAS dockable pane. The constructor logs any
 * unhandled exception in the app domain, sets a UI-scaled default floating size, creates the child
 * control and hooks Closed. Close unhooks the logger and closes the child. The browser visibility
 * and refresh calls return at once on a disposed pane; otherwise they queue work on the child's
 * dispatcher without waiting.
 */
using CalsaVel.Vegas;
using CalsaVel.Vegas.Text2Speech;
using System;
using System.Drawing;
using System.Threading;

namespace Text2SpeechHolder
{
    /// <summary>
    /// This is the main component of the VEGAS Pro "Text2Speech" module.
    /// It hosts the WPF user control of the module in a dockable pane.
    /// </summary>
	[System.ComponentModel.DesignerCategory("Code")]
    public class Text2SpeechHolderView : DockableControlWPF
    {
        //variables ***

        Text2Speech m_userControl;
        
        protected const uint IDW_Text2Speech = 38;

        private void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            myVegas.LogEvent("Text2SpeechHolderView Caught: " + e.Message);
        }
        /// <summary>
        /// The title key expands to "Text2Speech.Text2SpeechTitle", the same key as the module's
        /// view command title.
        /// </summary>
        public Text2SpeechHolderView(bool isLoadingDockview) : base(LRZ("Text2SpeechTitle"))
        {
            try
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);

                // The 780 by 520 base size is scaled by VEGAS's UI scale.
                DefaultFloatingSize = new Size(myVegas.UIScale(780), myVegas.UIScale(520));

                m_userControl = new Text2Speech(myVegas, isLoadingDockview);
                SetWPFChild(m_userControl);
                Closed += new EventHandler(Close);
            }
            catch(Exception e)
            {
                // A failure is only logged and the constructor still returns, so m_userControl can
                // remain null.
                myVegas.LogEvent("Text2SpeechHolderView Init Failed: " + e.Message);
            }
        }

        /// <summary>
        /// Close the dockable pane
        /// </summary>
        protected void Close(object sender, EventArgs args)
        {
            // A new delegate on the same target and method compares equal to the subscribed one,
            // so this removes the handler.
            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(MyHandler);
            if(m_userControl != null)
                m_userControl.Close();
        }
        /// <summary>
        /// Toggle visibility of the browser in the application
        /// </summary>
        public void SetBrowserVisibility(bool newState)
        {
            if (IsDisposed)
            {
                return;
            }
            // BeginInvoke queues the call on the control's UI thread and returns without waiting.
            m_userControl.Dispatcher.BeginInvoke(new Action(delegate
            {
                m_userControl.SetBrowserVisible(newState);
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Refresh the content in the "Text2Speech" browser
        /// </summary>
        public void RefreshContent(bool isLoginAction)
        {
            if(IsDisposed)
            {
                return;
            }
            m_userControl.Dispatcher.BeginInvoke(new Action(delegate
            {
                if (!isLoginAction)
                {
                    // When the user is logged out, the refresh first blocks the dispatcher thread
                    // for 500 ms.
                    Thread.Sleep(500);
                }
                m_userControl.RefreshBrowser(isLoginAction);
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// For example, "Text2SpeechTitle" becomes "Text2Speech.Text2SpeechTitle" before
        /// localization.
        /// </summary>
        public static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("Text2Speech.{0}", id));
        }

        /// <summary>
        /// The DockWindowID property.
        /// </summary>
        public override uint DockWindowID
        {
            get
            {
                // The pane always reports ID 38.
                return IDW_Text2Speech;
            }
            set
            {
                // The ID cannot be assigned; any attempt throws.
                throw new NotSupportedException();
            }
        }
    }
}
