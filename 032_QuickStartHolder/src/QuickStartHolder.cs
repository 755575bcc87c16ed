/*
 * Adds a View command that shows a dockable pane hosting a WPF control. InitializeModule must
 * store the host object before the command handlers run, because both handlers use it. Invoking
 * the command focuses an existing "QuickStartPane" or creates and loads a new view. Opening the
 * menu checks the command while that pane exists. The view switches its child to condensed mode
 * when its height falls below a scaled threshold.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CalsaVel.Vegas;
using CalsaVel.Vegas.QuickStartLibrary;

namespace QuickStartHolder
{
    public class QuickStartHolderModule : ICustomCommandModule
    {
        protected Vegas myVegas;

        public void InitializeModule(Vegas vegas)
        {
            myVegas = vegas;
        }

        CustomCommand myViewCommand = new CustomCommand(CommandCategory.View, "QuickStartPaneCommand");

        public System.Collections.ICollection GetCustomCommands()
        {
            myViewCommand.DisplayName = @"QuickStartPane";
            myViewCommand.Invoked += new EventHandler(HandleInvoked);
            myViewCommand.MenuPopup += new EventHandler(HandleMenuPopup);
            myViewCommand.CanAddToToolbar = false;
            myViewCommand.CanAddToMenu = false;
            myViewCommand.CanAddToKeybindings = false;

            return new CustomCommand[] { myViewCommand };
        }

        void HandleInvoked(object sender, EventArgs args)
        {
            // A new view is built only when activation fails, so a second invocation focuses the
            // existing pane instead of adding another.
            if (false == myVegas.ActivateDockView(@"QuickStartPane"))
            {
                QuickStartHolderView view = new QuickStartHolderView();

                myVegas.LoadDockView(view);
            }
        }

        void HandleMenuPopup(object sender, EventArgs args)
        {
            myViewCommand.Checked = myVegas.FindDockView(@"QuickStartPane");
        }
    }

    [System.ComponentModel.DesignerCategory(@"Code")]
    public class QuickStartHolderView : DockableControlWPF
    {
        private const int MIN_QUICKSTART_FULL_SIZE = 510;
        private UserControl1 m_userControl;

        protected const uint IDW_Quickstart = 27;

        public QuickStartHolderView()
            : base(LRZ(@"QuickstartTitle"))
        {
            DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(300), myVegas.UIScale(500));

            m_userControl = new UserControl1(myVegas);
            m_userControl.InitializeComponent();
            SetWPFChild(m_userControl);
            SizeChanged += OnSizeChanged;
        }

        public static String LRZ(String id)
        {
            // For example, "QuickstartTitle" is looked up as "QuickStart.QuickstartTitle".
            return Vegas.LRZ(String.Format(@"QuickStart.{0}", id));
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            // Both sides are scaled. At scale 1, a height of 500 is below 510, so condensed mode
            // is on. At 510 or more, it is off.
            m_userControl.SetCondensedMode(Size.Height < myVegas.UIScale(MIN_QUICKSTART_FULL_SIZE));
        }

        public override uint DockWindowID
        {
            get { return IDW_Quickstart; }
            set { throw new NotSupportedException(); }
        }
    }
}
