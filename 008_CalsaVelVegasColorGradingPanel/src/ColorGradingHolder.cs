/*
 * Registers one View-category command that opens a dockable WPF colour-grading panel, and keeps
 * the panel's display settings as static state that packs into and out of a single int.
 * InitializeModule stores the Vegas object, and GetCustomCommands returns the command with its
 * handlers attached. Invoking the command builds a ColorGradingView and loads it as a dock view
 * unless ActivateDockView already succeeds. Preferences holds sixteen flags in bits 0–15 and a
 * view index in bits 16–23 of the packed value.
 */
using CalsaVel.Vegas;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CalsaVel.Vegas.ColorGradingPanel
{
    public class ColorGradingHolder : ICustomCommandModule
    {
        public Vegas _vegas;             // REQUIRED - Used as conduit to all other SFX
        /// <summary>
        /// Holds the view most recently built by HandleInvoked; it stays null until the first
        /// invocation that actually creates a panel.
        /// </summary>
        internal ColorGradingView _colorGradingView = null;
        /// <summary>
        /// Both handlers dereference _vegas, so this must run before the command is invoked or its
        /// menu opens.
        /// </summary>
        public void InitializeModule(Vegas vegas)
        {
            _vegas = vegas;

        }

        ~ColorGradingHolder()
        {
            //cleans up the dock view at exit
            if (_colorGradingView != null && !_colorGradingView.InvokeRequired)
                _colorGradingView.Dispose();
        }

        /// <summary>
        /// Created with the instance, so GetCustomCommands always hands out this same object, whose
        /// Invoked and MenuPopup events drive the panel.
        /// </summary>
        private CustomCommand mOpenColorGradingGuiCommand = new CustomCommand(CommandCategory.View, "ColorGradingGuiCommand");

        public ICollection GetCustomCommands()
        {
            mOpenColorGradingGuiCommand.DisplayName = Vegas.LRZ("ColorGradingTools.Title", null);
            mOpenColorGradingGuiCommand.Invoked += HandleInvoked;
            mOpenColorGradingGuiCommand.MenuPopup += HandleMenuPopup;

            mOpenColorGradingGuiCommand.CanAddToToolbar = false;
            mOpenColorGradingGuiCommand.CanAddToMenu = false;
            mOpenColorGradingGuiCommand.CanAddToKeybindings = false;
            // The command is returned as the module's only entry.
            return new CustomCommand[] { mOpenColorGradingGuiCommand };
        }

        private void HandleInvoked(object sender, EventArgs args)
        {
            // A new view is built and loaded only when ActivateDockView returns false for this
            // name.
            if (!_vegas.ActivateDockView("ColorGradingGui"))
            {
                // Any failure while building or loading is caught here, so the handler never lets
                // an exception escape.
                try
                {
                    // Create a new dockable control.
                    _colorGradingView = new ColorGradingView();

                    // Load the color grading view.
                    _vegas.LoadDockView(_colorGradingView);
                }
                catch (Exception e)
                {
                    // The full exception text, including the stack, goes to the event log.
                    _vegas.LogEvent("ColorGradingView Init Failed: " + e.ToString());
                }
            }
        }

        private void HandleMenuPopup(object sender, EventArgs args)
        {
            // Recomputed each time the menu pops up, so the check mark follows whether the dock
            // view currently exists.
            mOpenColorGradingGuiCommand.Checked = _vegas.FindDockView("ColorGradingGui");
        }
    }

    [System.ComponentModel.DesignerCategory("Code")]
    public class ColorGradingView : DockableControlWPF
    {
        private ColorGrading_View mUserControl;

        /// <summary>
        /// Fixed at 44 and returned by DockWindowID.
        /// </summary>
        protected const uint IDW_ColorGradingPanel = 44;

        public ColorGradingView()
         : base(Vegas.LRZ("ColorGradingTools.Title", null))
        {
            // If the WPF control throws during construction, the early return below skips both the
            // floating size and SetWPFChild, leaving the dockable control without a child.
            try
            {
                // Create the WPF user control.
                mUserControl = new ColorGrading_View(myVegas);
                mUserControl.InitializeComponent();
            }
            catch (Exception exc)
            {
                // Only the exception message is logged here, unlike the full text logged by the
                // holder.
                myVegas.LogEvent("ColorGrading Init Failed: " + exc.Message);
                return;
            }

            // Set the default size for the dockable control.
            DefaultFloatingSize = new System.Drawing.Size(myVegas.UIScale(800), myVegas.UIScale(400));

            // Set the new user control to the DockableControlWPF.
            SetWPFChild(mUserControl);
        }

        // Return an ID unique to this dockable control.  This value is stored to the user's preferences.
        public override uint DockWindowID
        {
            get { return IDW_ColorGradingPanel; }
            // The ID is read-only in practice: any assignment throws.
            set { throw new NotSupportedException(); }
        }
    }


    /// <summary>
    /// All members are static auto-properties, so flags start false and the index starts at 0 until
    /// FromBitMask runs.
    /// </summary>
    public static class Preferences
    {
        //BIT_0
        public static bool ShowLiftSliders
        {
            get;
            set;
        }
        //BIT_1
        public static bool ShowGammaSliders
        {
            get;
            set;
        }
        //BIT_2
        public static bool ShowGainSliders
        {
            get;
            set;
        }
        //BIT_3
        public static bool ShowOffsetSliders
        {
            get;
            set;
        }
        //BIT_4
        public static bool ShowShadowsSliders
        {
            get;
            set;
        }
        //BIT_5
        public static bool ShowMidtonesSliders
        {
            get;
            set;
        }
        //BIT_6
        public static bool ShowHighlightsSliders
        {
            get;
            set;
        }
        //BIT_7
        public static bool ShowLogOffsetSliders
        {
            get;
            set;
        }
        //BIT_8
        public static bool PinRgbCurves
        {
            get;
            set;
        }
        //BIT_9
        public static bool PinHSLCurves
        {
            get;
            set;
        }
        //BIT_10
        public static bool ShowThresholdLines
        {
            get;
            set;
        }
        //BIT_11
        public static bool ExpandLuts
        {
            get;
            set;
        }
        //BIT_12
        public static bool ExpandColorWheels
        {
            get;
            set;
        }
        //BIT_13
        public static bool ExpandRLColorWheels
        {
            get;
            set;
        }
        //BIT_14
        public static bool ExpandUtilities
        {
            get;
            set;
        }
        //BIT_15
        public static bool ExpandCurves
        {
            get;
            set;
        }


        /// <summary>
        /// Byte-backed, with values running from 0 for LUTs to 20 for HSLCurves, so each fits in a
        /// byte such as SelectedViewIndex.
        /// </summary>
        public enum ShowIndexEnum : byte
        {
            LUTs,
            InputLUT,
            OutputLUT,
            ColorWheels,
            Lift,
            Gamma,
            Gain,
            Offset,
            RLColorWheels,
            Shadows,
            Midtones,
            Highlights,
            RLOffset,
            Utilities,
            Levels,
            Tone,
            WhiteBalance,
            HSL,
            Curves,
            ColorCurves,
            HSLCurves
        }

        public static byte SelectedViewIndex
        {
            get;
            set;
        }

        /// <summary>
        /// Each flag sets its own bit in the low sixteen bits. For example, ShowLiftSliders and
        /// ExpandCurves true with SelectedViewIndex 3 give 1 | 32768 | 196608 = 229377.
        /// </summary>
        public static int ToBitMask()
        {
            int value = 0;

            if (ShowLiftSliders)
                value |= 1;

            if (ShowGammaSliders)
                value |= 2;

            if (ShowGainSliders)
                value |= 4;

            if (ShowOffsetSliders)
                value |= 8;

            if (ShowShadowsSliders)
                value |= 16;

            if (ShowMidtonesSliders)
                value |= 32;

            if (ShowHighlightsSliders)
                value |= 64;

            if (ShowLogOffsetSliders)
                value |= 128;

            if (PinRgbCurves)
                value |= 256;

            if (PinHSLCurves)
                value |= 512;

            if (ShowThresholdLines)
                value |= 1024;

            if (ExpandLuts)
                value |= 2048;

            if (ExpandColorWheels)
                value |= 4096;

            if (ExpandRLColorWheels)
                value |= 8192;

            if (ExpandUtilities)
                value |= 16384;

            if (ExpandCurves)
                value |= 32768;

            // The byte is widened to int before shifting, so it lands in bits 16–23. The largest
            // index, 255, gives 16711680, which leaves the top byte zero and the result
            // non-negative.
            value |= SelectedViewIndex << 16;

            return value;
        }

        public static void FromBitMask(int value)
        {
            // Every property is assigned, so this replaces all preference state rather than
            // merging it with the current values.
            ShowLiftSliders = (value & 1) != 0;
            ShowGammaSliders = (value & 2) != 0;
            ShowGainSliders = (value & 4) != 0;
            ShowOffsetSliders = (value & 8) != 0;
            ShowShadowsSliders = (value & 16) != 0;
            ShowMidtonesSliders = (value & 32) != 0;
            ShowHighlightsSliders = (value & 64) != 0;
            ShowLogOffsetSliders = (value & 128) != 0;
            PinRgbCurves = (value & 256) != 0;
            PinHSLCurves = (value & 512) != 0;
            ShowThresholdLines = (value & 1024) != 0;
            ExpandLuts = (value & 2048) != 0;
            ExpandColorWheels = (value & 4096) != 0;
            ExpandRLColorWheels = (value & 8192) != 0;
            ExpandUtilities = (value & 16384) != 0;
            ExpandCurves = (value & 32768) != 0;

            // The 0xff mask keeps only bits 16–23, so any bits above 23 are ignored. A round trip
            // with ToBitMask returns the same index: (229377 >> 16) & 0xff = 3.
            SelectedViewIndex = (byte)((value >> 16) & 0xff);
        }
    }
}
