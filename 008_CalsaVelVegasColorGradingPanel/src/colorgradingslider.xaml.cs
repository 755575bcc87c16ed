/*
 * A WPF slider control whose value can be set by dragging, keys, typing in a value box, the mouse
 * wheel or a left double-click reset. Values are rounded to three decimals, clamped to
 * SliderMinimum..SliderMaximum and shown with the "0.000" format. Each of those inputs opens an
 * undo block on the Vegas project once per gesture, tracked by stillChanging. The block is closed
 * by DragCompleted or by the 500 ms timer after the last slider value change. The Vegas object is
 * only picked up when the grid loads, so no undo blocks are made before then. Every change of
 * SliderCurrentValue raises the bubbling ValueChanged routed event.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CalsaVel.Vegas;

namespace CalsaVel.Vegas.ColorGradingPanel
{
    public partial class ColorGradingSlider : UserControl
    {
        #region constructor
        public ColorGradingSlider()
        {
            InitializeComponent();

            // With leftKeyModifier at 0.1, LargeChange is 0.1, and SmallChange and TickFrequency
            // are 0.1 / 100 = 0.001, one unit of the three-decimal display.
            m_ValueSlider.LargeChange = (float)leftKeyModifier;
            m_ValueSlider.SmallChange = (float)(leftKeyModifier / 100);
            m_ValueSlider.TickFrequency = (float)(leftKeyModifier / 100);

            // The timer is not started here; it is only restarted from m_ValueSlider_ValueChanged
            // while a gesture is open, so it fires 500 ms after the last value change.
            _mouseMoveTimer = new DispatcherTimer();
            _mouseMoveTimer.Tick += mouseMoveTimer_Check;
            _mouseMoveTimer.Interval = TimeSpan.FromMilliseconds(500);
        }
        #endregion

        #region UndoBlock
        /// <summary>
        /// While the slider still holds mouse capture, the undo block is left open for
        /// DragCompleted to close. Otherwise the gesture is treated as finished and its block is
        /// closed, so the next edit starts a new undo entry.
        /// </summary>
        private void mouseMoveTimer_Check(object sender, EventArgs e)
        {
            if (m_ValueSlider.IsMouseCaptureWithin)
            {
                // A drag in progress is closed by DragCompleted.
                ((DispatcherTimer)sender).Stop();
                return;
            }
            stillChanging = false;
            ((DispatcherTimer)sender).Stop();
            EndUndoBlock();
        }
        #endregion

        #region properties accessor
        public String UndoName
        {
            get
            {
                return this.GetValue(UndoNameProperty) as String;
            }
            set { SetValue(UndoNameProperty, value); }
        }

        public Position SliderPosition
        {
            get
            {
                return (Position)GetValue(SliderPositionProperty);
            }
            set { SetValue(SliderPositionProperty, value); }
        }
        /// <summary>
        /// Top puts the mark and slider bottom-aligned in row 0, with the value text in column 0.
        /// Bottom puts them top-aligned in row 1, with the text in column 2. Center spans both
        /// rows. Because Center is the metadata default, this callback does not run for it unless
        /// the value changes away from Center and back.
        /// </summary>
        private static void OnSliderPositionValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ColorGradingSlider current = obj as ColorGradingSlider;

            if (current.SliderPosition == Position.Top)
            {
                current.m_sliderMark.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                current.m_ValueSlider.VerticalAlignment = VerticalAlignment.Bottom;
                Grid.SetRow(current.m_sliderMark, 0);
                Grid.SetRowSpan(current.m_sliderMark, 1);
                Grid.SetRow(current.m_ValueSlider, 0);
                Grid.SetRowSpan(current.m_ValueSlider, 1);
                Grid.SetColumn(current.m_sliderValue, 0);
            }
            else if (current.SliderPosition == Position.Bottom)
            {
                current.m_sliderMark.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                current.m_ValueSlider.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetRow(current.m_sliderMark, 1);
                Grid.SetRowSpan(current.m_sliderMark, 1);
                Grid.SetRow(current.m_ValueSlider, 1);
                Grid.SetRowSpan(current.m_ValueSlider, 1);
                Grid.SetColumn(current.m_sliderValue, 2);
            }
            else
            {
                current.m_sliderMark.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                current.m_ValueSlider.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(current.m_sliderMark, 0);
                Grid.SetRowSpan(current.m_sliderMark, 2);
                Grid.SetRow(current.m_ValueSlider, 0);
                Grid.SetRowSpan(current.m_ValueSlider, 2);
                Grid.SetColumn(current.m_sliderValue, 2);
            }
        }

        public SolidColorBrush SliderColorBG
        {
            get
            {
                return (SolidColorBrush)GetValue(ColorPropertyColorBG);
            }
            set { SetValue(ColorPropertyColorBG, value); }
        }

        public SolidColorBrush SliderColor
        {
            get
            {
                return (SolidColorBrush)GetValue(ColorProperty);
            }
            set { SetValue(ColorProperty, value); }
        }

        public bool SliderDisplayMark
        {
            get
            {
                return (Boolean)GetValue(DisplayMarkProperty);
            }
            set { SetValue(DisplayMarkProperty, value); }
        }

        public float SliderMinimum
        {
            get
            {
                return (float)GetValue(MinimumProperty);
            }
            set { SetValue(MinimumProperty, value); }
        }

        public float SliderMaximum
        {
            get
            {
                return (float)GetValue(MaximumProperty);
            }
            set { SetValue(MaximumProperty, value); }
        }

        public float SliderDefaultValue
        {
            get
            {
                return (float)GetValue(DefaultValueProperty);
            }
            set { SetValue(DefaultValueProperty, value); }
        }
        /// <summary>
        /// Setting a default also resets the current value to it. The mark columns then get star
        /// widths equal to the distances from the default to each end. With min 0, max 10 and
        /// default 2, MarkMinimum is 2* and MarkMaximum is 8*.
        /// </summary>
        private static void OnSliderDefaultValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ColorGradingSlider current = obj as ColorGradingSlider;
            current.SliderCurrentValue = Convert.ToSingle(e.NewValue);
            current.m_sliderValue.Text = current.SliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
            // Math.Abs keeps the star width non-negative even when the default lies outside the
            // range.
            double width = Math.Abs(current.SliderMaximum - Convert.ToSingle(e.NewValue));
            current.MarkMaximum.Width = new GridLength(width, GridUnitType.Star);

            width = Math.Abs(current.SliderMinimum - Convert.ToSingle(e.NewValue));
            current.MarkMinimum.Width = new GridLength(width, GridUnitType.Star);
        }

        public float SliderCurrentValue
        {
            get
            {
                return (float)GetValue(CurrentValueProperty);
            }
            set { SetValue(CurrentValueProperty, value); }
        }
        /// <summary>
        /// Assigning the same value back does not retrigger this callback, because WPF only calls
        /// it when the value actually differs. The text is refreshed here, so every source of
        /// change updates the display.
        /// </summary>
        private static void OnSliderCurrentValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ColorGradingSlider current = obj as ColorGradingSlider;
            current.SliderCurrentValue = Convert.ToSingle(e.NewValue);
            current.m_sliderValue.Text = current.SliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);

            current.RaiseEvent(new RoutedEventArgs(ValueChangeddEvent));
        }

        public enum Position { Top, Center, Bottom }
        #endregion

        #region routedEvent accesor
        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangeddEvent, value); }
            remove { RemoveHandler(ValueChangeddEvent, value); }
        }
        #endregion

        #region mouse event handler
        /// <summary>
        /// The timer is only restarted while a gesture's undo block is open, which keeps that block
        /// alive until the value has been still for 500 ms.
        /// </summary>
        private void m_ValueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (stillChanging)
            {
                _mouseMoveTimer.Stop();
                _mouseMoveTimer.Start();
                stillChanging = true;
            }

            float value = Convert.ToSingle(e.NewValue);
            // Rounding comes before clamping: 0.12345 becomes 0.123, and 12.5 with a maximum of 10
            // becomes 10.
            value = (float)Math.Round(value, 3); 
            value = Math.Max(value, SliderMinimum);
            value = Math.Min(value, SliderMaximum);
            SliderCurrentValue = value;
            
            m_sliderValue.Text = SliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The system mouse speed is saved before the drag so DragDelta and DragCompleted can
        /// restore it. Capturing the mouse on the thumb makes IsMouseCaptureWithin true, so the
        /// timer leaves the block open during the drag.
        /// </summary>
        private void m_ValueSlider_DragStarted(Object sender, DragStartedEventArgs e)
        {
            if (!stillChanging)
            {
                StartUndoBlock();
                stillChanging = true;
            }
            _defaultMouseSpeed = GetMouseSpeed();

            var thumb = e.OriginalSource as Thumb;
            thumb.CaptureMouse();
        }

        /// <summary>
        /// Control is checked on every delta, so pressing or releasing it mid-drag switches between
        /// the slowest system speed (1) and the saved speed.
        /// </summary>
        private void m_ValueSlider_DragDelta(Object sender, DragDeltaEventArgs e)
        {
            if (!stillChanging)
            {
                StartUndoBlock();
                stillChanging = true;
            }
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
        /// Capture is released and the saved speed restored before the undo block is closed. This
        /// ends the gesture that DragStarted opened.
        /// </summary>
        private void m_ValueSlider_DragCompleted(Object sender, DragCompletedEventArgs e)
        {
            var thumb = e.OriginalSource as Thumb;
            thumb.ReleaseMouseCapture();
            SetMouseSpeed(_defaultMouseSpeed);
            if (stillChanging)
            {
                EndUndoBlock();
                stillChanging = false;
            }
        }

        /// <summary>
        /// Only opens the undo block; it is closed later by the timer after the resulting value
        /// changes.
        /// </summary>
        private void m_ValueSlider_KeyDown(object sender, KeyEventArgs e)
        {
            if (!stillChanging)
            {
                StartUndoBlock();
                stillChanging = true;
            }
        }

        /// <summary>
        /// The typed text is committed only on Return or Tab. Invariant parsing is tried first, so
        /// "0.5" is read the same under any culture. "0,5" fails there and is then read with the
        /// current culture, for example as 0.5 under a comma-decimal culture. Unparseable text
        /// falls back to the default value.
        /// </summary>
        private void m_sliderValue_TextChanged(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (!stillChanging)
                {
                    StartUndoBlock();
                    stillChanging = true;
                }
                String userInput = m_sliderValue.Text;


                float value;
                if (Single.TryParse(userInput, NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out value) || Single.TryParse(userInput, NumberStyles.Float,
                                   CultureInfo.CurrentCulture, out value))
                {
                    value = (float)Math.Round(value, 3);
                    value = Math.Max(value, SliderMinimum);
                    value = Math.Min(value, SliderMaximum);
                    SliderCurrentValue = value;
                }
                else
                {
                    SliderCurrentValue = SliderDefaultValue;
                }
                m_sliderValue.Text = SliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The undo block is opened on any mouse button press, before the button and click count
        /// are checked. Only a left double-click actually resets the value, and setting Handled
        /// stops the event from travelling further.
        /// </summary>
        private void OnSliderReset(object sender, MouseButtonEventArgs e)
        {
            if (!stillChanging)
            {
                StartUndoBlock();
                stillChanging = true;
            }
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    SliderCurrentValue = SliderDefaultValue;
                    m_sliderValue.Text = SliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// One wheel notch (Delta 120) gives delta 1. With leftKeyModifier 0.1 the modifier is 10 /
        /// 0.1 = 100, so each notch moves the value by 0.01. Holding Control makes it 100 / 0.1 =
        /// 1000, a finer step of 0.001. Past either bound the value snaps to that bound and returns
        /// early; the text still updates through OnSliderCurrentValueChanged.
        /// </summary>
        private void UserControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!stillChanging)
            {
                StartUndoBlock();
                stillChanging = true;
            }
            e.Handled = true; //supress scrollview event so we can edit value only
            float modifier = (float)(10 / leftKeyModifier);
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                modifier = (float)(100 / leftKeyModifier);
            }

            float delta = e.Delta / 120f;


            float deltaPerValue = delta / modifier;
            if (deltaPerValue + SliderCurrentValue > SliderMaximum)
            {
                SliderCurrentValue = SliderMaximum;
                return;
            }
            else if (deltaPerValue + SliderCurrentValue < SliderMinimum)
            {
                SliderCurrentValue = SliderMinimum;
                return;
            }


            SliderCurrentValue = SliderCurrentValue + deltaPerValue;
            m_sliderValue.Text = SliderCurrentValue.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Win32 SystemParametersInfo from User32, used to read and write the system-wide mouse
        /// pointer speed.
        /// </summary>
        [DllImport("User32.dll")]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

        // Windows constants
        const uint SPI_GETMOUSESPEED = 0x0070;
        /// <summary>
        /// With fWinIni 0, the speed change is not written to the user profile, so it only lasts
        /// for the current session.
        /// </summary>
        const uint SPI_SETMOUSESPEED = 0x0071;

        /// <summary>
        /// SPI_GETMOUSESPEED writes an int (1 to 20) through pvParam, so 4 bytes of unmanaged
        /// memory are allocated, read back and freed.
        /// </summary>
        public static int GetMouseSpeed()
        {
            // Initialise some memory on the heap
            IntPtr mem = Marshal.AllocCoTaskMem(4);

            // Write the mouse speed into it using p/invoke
            SystemParametersInfo(SPI_GETMOUSESPEED, 0,
                              mem, 0);

            // Read the value from memory
            int mouseSpeed = Marshal.ReadInt32(mem);

            // Release the memory
            Marshal.FreeCoTaskMem(mem);

            return mouseSpeed;
        }

        /// <summary>
        /// For SPI_SETMOUSESPEED the speed itself is passed as the pvParam value rather than as a
        /// pointer. The setting is system-wide, so it affects every application until it is
        /// restored.
        /// </summary>
        public static void SetMouseSpeed(int speed = 10)
        {
            // Change mouse speed to "speed"...
            IntPtr ptr = new IntPtr(speed);

            bool returnBool = SystemParametersInfo(SPI_SETMOUSESPEED, 0,
                            ptr, 0);
        }

        /// <summary>
        /// The text is selected only when focus arrives via Tab, so a mouse click keeps its caret
        /// position.
        /// </summary>
        private void m_sliderValue_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.KeyboardDevice.IsKeyDown(Key.Tab))
            {
                ((TextBox)sender).SelectAll();
            }
        }

        private void m_sliderValue_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ((TextBox)sender).Select(0, 0);
        }

        /// <summary>
        /// Any previous block is closed first, so at most one block per slider is open. The undo
        /// name is UndoName with trailing colons trimmed, plus ": " and the value box's current
        /// text, for example "Exposure:" and "0.000" give "Exposure: 0.000". UndoName must be set,
        /// since TrimEnd is called on it.
        /// </summary>
        private void StartUndoBlock()
        {
            EndUndoBlock();
            if (_vegas != null)
                _undoBlock = new UndoBlock(_vegas.Project, UndoName.TrimEnd(':') + ": " + m_sliderValue.Text);
        }

        /// <summary>
        /// Setting the field to null after Dispose makes repeated calls do nothing.
        /// </summary>
        private void EndUndoBlock()
        {
            if (_undoBlock != null)
            {
                _undoBlock.Dispose();
                _undoBlock = null;
            }
        }

        /// <summary>
        /// The Vegas reference is taken from the shared ColorGrading_View instance at load time,
        /// which enables undo blocks from then on.
        /// </summary>
        private void Grid_OnLoaded(object sender, RoutedEventArgs e)
        {
            _vegas = ColorGrading_View.Instance.Vegas;
        }
        #endregion

        #region fields
        private static readonly String format = "0.000";
        /// <summary>
        /// Base step size; the slider's large, small and tick changes and the wheel step are all
        /// derived from it.
        /// </summary>
        static double leftKeyModifier = 0.1;
        private Vegas _vegas;

        /// <summary>
        /// True while an undo block for the current gesture is open. Each input handler checks it
        /// so a gesture opens only one block.
        /// </summary>
        private Boolean stillChanging = false;

        private UndoBlock _undoBlock = null;
        private readonly DispatcherTimer _mouseMoveTimer = null;

        /// <summary>
        /// Static, so every slider shares one saved speed; it holds the value read at the last drag
        /// start.
        /// </summary>
        private static int _defaultMouseSpeed = 10;
        #endregion

        #region dependency properties
        public static readonly DependencyProperty UndoNameProperty = DependencyProperty.Register("UndoName", typeof(String), typeof(ColorGradingSlider));

        public static readonly DependencyProperty SliderPositionProperty = DependencyProperty.Register("SliderPosition", typeof(ColorGradingSlider.Position), typeof(ColorGradingSlider), new PropertyMetadata(Position.Center, OnSliderPositionValueChanged));

        public static readonly DependencyProperty ColorPropertyColorBG = DependencyProperty.Register("SliderColorBG", typeof(SolidColorBrush), typeof(ColorGradingSlider));

        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("SliderColor", typeof(SolidColorBrush), typeof(ColorGradingSlider));

        public static readonly DependencyProperty DisplayMarkProperty = DependencyProperty.Register("SliderDisplayMark", typeof(Boolean), typeof(ColorGradingSlider), new UIPropertyMetadata(true));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("SliderMinimum", typeof(float), typeof(ColorGradingSlider), new PropertyMetadata(0.0f));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("SliderMaximum", typeof(float), typeof(ColorGradingSlider), new PropertyMetadata(10.0f));

        /// <summary>
        /// The 999 metadata default is shared with CurrentValueProperty.
        /// OnSliderDefaultValueChanged only runs once a different default is set.
        /// </summary>
        public static readonly DependencyProperty DefaultValueProperty = DependencyProperty.Register("SliderDefaultValue", typeof(float), typeof(ColorGradingSlider), new PropertyMetadata(999.0f, OnSliderDefaultValueChanged));

        public static readonly DependencyProperty CurrentValueProperty = DependencyProperty.Register("SliderCurrentValue", typeof(float), typeof(ColorGradingSlider), new PropertyMetadata(999.0f, OnSliderCurrentValueChanged));
        #endregion

        #region routed events
        /// <summary>
        /// Bubbles, so a parent can handle ValueChanged from many sliders with a single handler.
        /// </summary>
        public static readonly RoutedEvent ValueChangeddEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColorGradingSlider));
        #endregion
    }
}
