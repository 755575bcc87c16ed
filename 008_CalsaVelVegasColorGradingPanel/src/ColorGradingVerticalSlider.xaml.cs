/*
 * A vertical slider user control for color grading. It exposes minimum, maximum, default and
 * current values as float dependency properties and shows the current value in a text box with
 * three decimals. Every change of the current value raises a bubbling ValueChanged routed event.
 * The value can be changed by dragging, by typing and pressing Return or Tab, by a double click
 * that resets it to the default, or by the mouse wheel. Edits are rounded and clamped to the range
 * and grouped into UndoBlocks on the Vegas project fetched when the grid loads. While dragging,
 * Ctrl lowers the Windows pointer speed for fine adjustment, and the speed saved at drag start is
 * restored afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Globalization;

namespace CalsaVel.Vegas.ColorGradingPanel
{
    /// <summary>
    /// Logique d'interaction pour ColorGradingVerticalSlider.xaml
    /// </summary>
    public partial class ColorGradingVerticalSlider : UserControl
    {
        /// <summary>
        /// Applied with the invariant culture everywhere the value is shown, so the text always has
        /// three decimals and a period, e.g. 1.5f becomes "1.500".
        /// </summary>
        private static readonly string format = "0.000";

        /// <summary>
        /// Base step for the slider and the wheel. With 0.1, LargeChange is 0.1 and SmallChange and
        /// TickFrequency are 0.001. One wheel notch moves the value by 0.01, or 0.001 with Ctrl.
        /// </summary>
        private static double leftKeyModifier = 0.1;

        private CalsaVel.Vegas.Vegas _vegas;

        public enum Position
        {
            Left,
            Center,
            Right
        }

      /// <summary>
      /// Undo block currently open on the Vegas project, or null when none is open. At most one is
      /// held at a time, because StartUndoBlock closes any previous block first.
      /// </summary>
      private UndoBlock _undoBlock;

      private bool IsWithinUndoBlock => _undoBlock != null;

      /// <summary>
      /// Debounce for wheel edits. It is restarted on each notch and closes the undo block once 500
      /// ms pass with no notch, so a burst of scrolling becomes a single undo step.
      /// </summary>
      private readonly System.Windows.Threading.DispatcherTimer _mouseWheelTimer;
                /// <summary>
                /// Pointer speed read from Windows when a drag starts and restored after Ctrl fine
                /// dragging. It is static, so all slider instances share it, and 10 is used until
                /// the first drag.
                /// </summary>
                private static int _defaultMouseSpeed = 10;


        public ColorGradingVerticalSlider()
        {
            InitializeComponent();
            m_ValueSlider.LargeChange = (float)leftKeyModifier;
            m_ValueSlider.SmallChange = (float)(leftKeyModifier / 100.0);
            m_ValueSlider.TickFrequency = (float)(leftKeyModifier / 100.0);

            _mouseWheelTimer = new System.Windows.Threading.DispatcherTimer();
            _mouseWheelTimer.Tick += mouseWheelTimer_Check;
            _mouseWheelTimer.Interval = TimeSpan.FromMilliseconds(500);
        }

      /// <summary>
      /// The timer stops itself on its first tick, so it fires once per wheel burst, and then
      /// closes the wheel's undo block.
      /// </summary>
      private void mouseWheelTimer_Check(object sender, EventArgs e)
      {
        ((System.Windows.Threading.DispatcherTimer)sender).Stop();

        EndUndoBlock();
      }

      /// <summary>
      /// Label used in the undo entry name. A trailing colon is trimmed before ": " and the value
      /// text are appended.
      /// </summary>
      public string UndoName
        {
            get => GetValue(UndoNameProperty) as string;
            set => SetValue(UndoNameProperty, value);
        }

        public static readonly DependencyProperty UndoNameProperty = DependencyProperty.Register(
            "UndoName", typeof(string), typeof(ColorGradingVerticalSlider));

        public Position VerticalSliderPosition
        {
            get { return (Position)GetValue(VerticalSliderPositionProperty); }
            set { SetValue(VerticalSliderPositionProperty, value); }
        }

        public static readonly DependencyProperty VerticalSliderPositionProperty =
              DependencyProperty.Register("VerticalSliderPosition", typeof(Position), typeof(ColorGradingVerticalSlider),
                 new PropertyMetadata(Position.Center, OnSliderPositionValueChanged));
        /// <summary>
        /// Left puts the mark and the slider in column 0 aligned right, with the value text in row
        /// 0. Right puts them in column 1 aligned left, with the text in row 2. Center, the
        /// default, spans both columns centered, with the text in row 2.
        /// </summary>
        private static void OnSliderPositionValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ColorGradingVerticalSlider vSlider = obj as ColorGradingVerticalSlider;
            if (vSlider.VerticalSliderPosition == ColorGradingVerticalSlider.Position.Left)
            {
                vSlider.m_sliderMark.HorizontalAlignment = HorizontalAlignment.Right;
                vSlider.m_ValueSlider.HorizontalAlignment = HorizontalAlignment.Right;

                Grid.SetColumn(vSlider.m_sliderMark, 0);
                Grid.SetColumnSpan(vSlider.m_sliderMark, 1);

                Grid.SetColumn(vSlider.m_ValueSlider, 0);
                Grid.SetColumnSpan(vSlider.m_ValueSlider, 1);

                Grid.SetRow(vSlider.m_sliderValue, 0);


            }
            else if (vSlider.VerticalSliderPosition == ColorGradingVerticalSlider.Position.Right)
            {
                vSlider.m_sliderMark.HorizontalAlignment = HorizontalAlignment.Left;
                vSlider.m_ValueSlider.HorizontalAlignment = HorizontalAlignment.Left;

                Grid.SetColumn(vSlider.m_sliderMark, 1);
                Grid.SetColumnSpan(vSlider.m_sliderMark, 1);

                Grid.SetColumn(vSlider.m_ValueSlider, 1);
                Grid.SetColumnSpan(vSlider.m_ValueSlider, 1);

                Grid.SetRow(vSlider.m_sliderValue, 2);
            }
            else
            {
                vSlider.m_sliderMark.HorizontalAlignment = HorizontalAlignment.Center;
                vSlider.m_ValueSlider.HorizontalAlignment = HorizontalAlignment.Center;

                Grid.SetColumn(vSlider.m_sliderMark, 0);
                Grid.SetColumnSpan(vSlider.m_sliderMark, 2);

                Grid.SetColumn(vSlider.m_ValueSlider, 0);
                Grid.SetColumnSpan(vSlider.m_ValueSlider, 2);

                Grid.SetRow(vSlider.m_sliderValue, 2);
            }
        }

        public SolidColorBrush VerticalSliderColorBG
        {
            get { return (SolidColorBrush)GetValue(VerticalColorPropertyColorBG); }
            set { SetValue(VerticalColorPropertyColorBG, value); }
        }

        public static readonly DependencyProperty VerticalColorPropertyColorBG =
             DependencyProperty.Register("VerticalSliderColorBG", typeof(SolidColorBrush), typeof(ColorGradingVerticalSlider));


        public SolidColorBrush VerticalSliderColor
        {
            get { return (SolidColorBrush)GetValue(VerticalColorProperty); }
            set { SetValue(VerticalColorProperty, value); }
        }

        public static readonly DependencyProperty VerticalColorProperty =
             DependencyProperty.Register("VerticalSliderColor", typeof(SolidColorBrush), typeof(ColorGradingVerticalSlider));


        public bool VerticalSliderDisplayMark
        {
            get { return (bool)GetValue(VerticalDisplayMarkProperty); }
            set { SetValue(VerticalDisplayMarkProperty, value); }
        }

        public static readonly DependencyProperty VerticalDisplayMarkProperty =
              DependencyProperty.Register("VerticalSliderDisplayMark", typeof(bool), typeof(ColorGradingVerticalSlider),
                 new UIPropertyMetadata(true));


        public float VerticalSliderMinimum
        {
            get { return (float)GetValue(VerticalMinimumProperty); }
            set { SetValue(VerticalMinimumProperty, value); }
        }


        public static readonly DependencyProperty VerticalMinimumProperty =
              DependencyProperty.Register("VerticalSliderMinimum", typeof(float), typeof(ColorGradingVerticalSlider),
                 new PropertyMetadata(0f));


        public float VerticalSliderMaximum
        {
            get { return (float)GetValue(VerticalMaximumProperty); }
            set { SetValue(VerticalMaximumProperty, value); }
        }


        public static readonly DependencyProperty VerticalMaximumProperty =
              DependencyProperty.Register("VerticalSliderMaximum", typeof(float), typeof(ColorGradingVerticalSlider),
                 new PropertyMetadata(10f));


        public float VerticalSliderDefaultValue
        {
            get { return (float)GetValue(VerticalDefaultValueProperty); }
            set { SetValue(VerticalDefaultValueProperty, value); }
        }


        /// <summary>
        /// The change callback runs only when a value differing from the effective one is set, so
        /// assigning exactly 999 while the default is still 999 would not update the value or the
        /// mark.
        /// </summary>
        public static readonly DependencyProperty VerticalDefaultValueProperty =
             DependencyProperty.Register("VerticalSliderDefaultValue", typeof(float), typeof(ColorGradingVerticalSlider),
                new PropertyMetadata(999f, OnSliderDefaultValueChanged));

        /// <summary>
        /// Setting a default also moves the current value to it and refreshes the text. It then
        /// sizes the mark's two rows as star lengths equal to the distance to each bound. Example:
        /// minimum 0, maximum 10 and default 2 give MarkMaximum 8* and MarkMinimum 2*. It uses the
        /// bounds at call time, so changing them later does not move the mark.
        /// </summary>
        private static void OnSliderDefaultValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ColorGradingVerticalSlider vSlider = obj as ColorGradingVerticalSlider;


            vSlider.VerticalSliderCurrentValue = Convert.ToSingle(e.NewValue);
            vSlider.m_sliderValue.Text = vSlider.VerticalSliderCurrentValue.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

            double maximumValue = Math.Abs(vSlider.VerticalSliderMaximum - Convert.ToSingle(e.NewValue));
            vSlider.MarkMaximum.Height = new GridLength(maximumValue, GridUnitType.Star);

            double minimumValue = Math.Abs(vSlider.VerticalSliderMinimum - Convert.ToSingle(e.NewValue));
            vSlider.MarkMinimum.Height = new GridLength(minimumValue, GridUnitType.Star);
        }


        public float VerticalSliderCurrentValue
        {
            get { return (float)GetValue(VerticalCurrentValueProperty); }
            set { SetValue(VerticalCurrentValueProperty, value); }
        }


        public static readonly DependencyProperty VerticalCurrentValueProperty =
             DependencyProperty.Register("VerticalSliderCurrentValue", typeof(float), typeof(ColorGradingVerticalSlider),
                new PropertyMetadata(999f, OnSliderCurrentValueChanged));

        /// <summary>
        /// Runs on every effective change of the current value, whatever set it: it refreshes the
        /// text and raises ValueChanged. Reassigning the same value on the next line does not
        /// re-enter, because WPF calls this only when the value actually changes.
        /// </summary>
        private static void OnSliderCurrentValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ColorGradingVerticalSlider vSlider = obj as ColorGradingVerticalSlider;

            vSlider.VerticalSliderCurrentValue = Convert.ToSingle(e.NewValue);
            vSlider.m_sliderValue.Text = vSlider.VerticalSliderCurrentValue.ToString(format, System.Globalization.CultureInfo.InvariantCulture);


            // The event bubbles, so one handler on a parent can receive changes from all of its
            // sliders.
            vSlider.RaiseEvent(new RoutedEventArgs(ValueChangeddEvent));


        }

        public static readonly RoutedEvent ValueChangeddEvent =
            EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColorGradingVerticalSlider));

        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangeddEvent, value); }
            remove { RemoveHandler(ValueChangeddEvent, value); }
        }

        /// <summary>
        /// Converts the slider's double to float, rounds to three decimals and clamps it into
        /// [minimum, maximum]. For example, 1.23456 becomes 1.235, and 12 with maximum 10 becomes
        /// 10. The assignment triggers OnSliderCurrentValueChanged and thus ValueChanged.
        /// </summary>
        private void m_ValueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
      float newVal = Convert.ToSingle(e.NewValue);
      newVal = (float)Math.Round(newVal, 3);
      newVal = Math.Max(newVal, VerticalSliderMinimum);
      newVal = Math.Min(newVal, VerticalSliderMaximum);
      VerticalSliderCurrentValue = newVal;
      m_sliderValue.Text = VerticalSliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Saves the pointer speed so it can be restored later. If a wheel burst is still pending, its
    /// timer is stopped and its block closed first, so the drag gets an undo block of its own.
    /// </summary>
    private void m_ValueSlider_DragStarted(object sender, DragStartedEventArgs e)
    {
      _defaultMouseSpeed = GetMouseSpeed();
      if (_mouseWheelTimer.IsEnabled)
      {
        _mouseWheelTimer.Stop();
        EndUndoBlock();
      }

      if (!IsWithinUndoBlock)
      {
        StartUndoBlock();
      }

      // Capturing the thumb keeps drag events reaching it when the pointer leaves the control.
      // e.OriginalSource is expected to be a Thumb.
      var thumb = e.OriginalSource as Thumb;
      thumb.CaptureMouse();
    }


    /// <summary>
    /// Checked on every drag step. Holding Ctrl drops the pointer speed to 1, and releasing Ctrl
    /// mid-drag restores the speed saved at drag start.
    /// </summary>
    private void m_ValueSlider_DragDelta(object sender, DragDeltaEventArgs e)
    {
      if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
        SetMouseSpeed(1);
      }
      else
      {
        SetMouseSpeed(_defaultMouseSpeed);
      }
    }

    /// <summary>
    /// Closes the drag's undo block and releases the capture taken in DragStarted. It also restores
    /// the saved speed in case Ctrl was still held.
    /// </summary>
    private void m_ValueSlider_DragCompleted(object sender, DragCompletedEventArgs e)
    {
      if (IsWithinUndoBlock)
      {
        EndUndoBlock();
      }

      var thumb = e.OriginalSource as Thumb;
      thumb.ReleaseMouseCapture();
      SetMouseSpeed(_defaultMouseSpeed);
    }
        /// <summary>
        /// Typed text is committed only on Return or Tab; other keys just edit the text. The undo
        /// block is opened first, so its name uses the text as typed before parsing.
        /// </summary>
        private void m_sliderValue_TextChanged(object sender, KeyEventArgs e)
        {

      if (e.Key == Key.Return || e.Key == Key.Tab)
      {
        if (!IsWithinUndoBlock)
        {
          StartUndoBlock();
        }

                var test = m_sliderValue.Text;
                // Tries the invariant culture, then the current one. With a French culture, "1,5"
                // fails the first parse, since NumberStyles.Float allows no thousands separator,
                // and the second parse reads it as 1.5.
                if (float.TryParse(test, NumberStyles.Float, CultureInfo.InvariantCulture, out float newVal) || float.TryParse(test, NumberStyles.Float, CultureInfo.CurrentCulture, out newVal))
                {
                    newVal = (float)Math.Round(newVal, 3);
                    newVal = Math.Max(newVal, VerticalSliderMinimum);
                    newVal = Math.Min(newVal, VerticalSliderMaximum);
                    VerticalSliderCurrentValue = newVal;

                }
                else
                {
                    // Text that fails both parses resets the value to the default.
                    VerticalSliderCurrentValue = VerticalSliderDefaultValue;
                }
                // Update string to show clean value
                m_sliderValue.Text = VerticalSliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
                // Each commit is one undo step, closed right after the value is set.
                EndUndoBlock();
            }
        }

        /// <summary>
        /// Only a left double click acts. It resets the value to the default, and marking it
        /// handled keeps the slider from also acting on the click.
        /// </summary>
        private void m_Slider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (e.ClickCount == 2)
            {
                VerticalSliderCurrentValue = VerticalSliderDefaultValue;
                m_sliderValue.Text = VerticalSliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);

                e.Handled = true;
            }
        }


        /// <summary>
        /// The first notch opens a block and starts the debounce timer, and each later notch
        /// restarts the timer. If a block is open with the timer stopped, as during a drag, the
        /// wheel change joins that block. Marking the event handled stops an enclosing scroll
        /// viewer from scrolling.
        /// </summary>
        private void UserControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!IsWithinUndoBlock)
            {
                StartUndoBlock();
                _mouseWheelTimer.Start();
            }
            else if (_mouseWheelTimer.IsEnabled)
            {
                _mouseWheelTimer.Stop();
                _mouseWheelTimer.Start();
            }
            e.Handled = true;

            // Wheel step divisor: 10 / 0.1 = 100 normally, or 100 / 0.1 = 1000 with Ctrl. One
            // notch (Delta 120) gives tickWheel 1 and a step of 0.01 or 0.001; scrolling the other
            // way gives a negative Delta and a negative step.
            float leftKey = (float)(10.0 / leftKeyModifier);
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                leftKey = (float)(100.0 / leftKeyModifier);
            }
            float tickWheel = e.Delta / 120.0f;
            float deltaValue = tickWheel / leftKey;
            // A step past a bound snaps to that bound; e.g. 9.995 + 0.01 with maximum 10 gives 10.
            if (deltaValue + VerticalSliderCurrentValue > VerticalSliderMaximum)
            {
                VerticalSliderCurrentValue = VerticalSliderMaximum;
            }
            else if (deltaValue + VerticalSliderCurrentValue < VerticalSliderMinimum)
            {
                VerticalSliderCurrentValue = VerticalSliderMinimum;
            }
            else
            {
                VerticalSliderCurrentValue += deltaValue;
                m_sliderValue.Text = VerticalSliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Blocks never nest, because an open block is closed before a new one opens. No block is
        /// created until Grid_OnLoaded has set the Vegas object. The name combines the control
        /// name, UndoName and the current text; e.g. Name "_Gain_", UndoName "Red:" and text
        /// "1.000" give "Gain Red: 1.000".
        /// </summary>
        private void StartUndoBlock()
        {

            if (IsWithinUndoBlock)
            {
                EndUndoBlock();
            }
            string underscoreFreeName = ExtractCoreName(this.Name);


            if (!(_vegas is null))
            {
        _undoBlock = new UndoBlock(_vegas.Project, underscoreFreeName + " " + UndoName.TrimEnd(':') + ": " + m_sliderValue.Text);
      }
    }

        /// <summary>
        /// Strips one leading and one trailing underscore only when both are present and something
        /// lies between them. "_Gain_" gives "Gain", while "__" and "_Gain" come back unchanged.
        /// Null or empty gives "Control".
        /// </summary>
        public static string ExtractCoreName(string originalName)
        {
            if (string.IsNullOrEmpty(originalName))
                return "Control"; // Valeur par défaut si vide

            if (originalName.StartsWith("_") && originalName.EndsWith("_") && originalName.Length > 2)
            {
                return originalName.Substring(1, originalName.Length - 2);
            }

            return originalName;
        }

        /// <summary>
        /// Disposing closes the block on the project, and clearing the field makes
        /// IsWithinUndoBlock false. With no block open it does nothing.
        /// </summary>
        private void EndUndoBlock()
        {
            if (IsWithinUndoBlock)
            {
                _undoBlock.Dispose();
                _undoBlock = null;
            }
        }

        /// <summary>
        /// Win32 call that reads or writes system-wide settings; here it is used only for the
        /// pointer speed.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern Boolean SystemParametersInfo(
                        UInt32 uiAction,
                        UInt32 uiParam,
                        IntPtr pvParam,
                        UInt32 fWinIni);

        private const UInt32 SPI_SETMOUSESPEED = 113;
        private const UInt32 SPI_GETMOUSESPEED = 112;

        /// <summary>
        /// SPI_GETMOUSESPEED writes an int into the buffer passed, so a 4-byte block is allocated,
        /// read and then freed.
        /// </summary>
        public static int GetMouseSpeed()
        {
            IntPtr ptrSpeed = Marshal.AllocCoTaskMem(4);
            SystemParametersInfo(SPI_GETMOUSESPEED, 0, ptrSpeed, 0);

            int speed = Marshal.ReadInt32(ptrSpeed);
            Marshal.FreeCoTaskMem(ptrSpeed);

            return speed;
        }

        /// <summary>
        /// For SPI_SETMOUSESPEED the speed is passed as the pointer value itself rather than
        /// through memory, hence new IntPtr(speed). An fWinIni of 0 leaves the user profile
        /// unwritten.
        /// </summary>
        public static void SetMouseSpeed(int speed = 10)
        {
            IntPtr ptrSpeed = new IntPtr(speed);

            Boolean worked = SystemParametersInfo(SPI_SETMOUSESPEED, 0, ptrSpeed, 0);
        }

        /// <summary>
        /// Selects all the text only when focus arrives with Tab held, so a new value can be typed
        /// over the old one. A click still just places the caret.
        /// </summary>
        private void m_sliderValue_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.KeyboardDevice.IsKeyDown(Key.Tab))
            {
        ((TextBox)sender).SelectAll();
      }
    }

        /// <summary>
        /// Clears the selection when focus leaves, so a stale selection is not shown later.
        /// </summary>
        private void m_sliderValue_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ((TextBox)sender).Select(0, 0);
        }

        /// <summary>
        /// Fetches the Vegas object from the shared view once the grid loads; until then
        /// StartUndoBlock creates no block.
        /// </summary>
        private void Grid_OnLoaded(object sender, RoutedEventArgs e)
        {
            _vegas = ColorGrading_View.Instance.Vegas;
        }
    }
}
