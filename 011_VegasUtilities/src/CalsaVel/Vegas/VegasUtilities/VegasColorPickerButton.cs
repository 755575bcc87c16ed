/*
 * Provides a WPF button whose checkered swatch shows SelectedColor and that, when clicked, opens
 * the editor's own Windows Forms colour popup, driven entirely through reflection.
 * ShowVegasColorPicker finds the video-effects UI assembly, creates and styles the popup, seeds it
 * with the current colour as 0 to 1 channel values, and hooks a private handler to its
 * ValueChanged event, so each change in the popup is written back to SelectedColor. The change
 * callback for SelectedColor repaints the swatch and raises SelectedColorChanged. Only one popup
 * is kept at a time. Its Disposed event clears the stored popup, handler and event info, and a
 * click while it is visible only brings it forward. Failures while opening go to OpenFailed and,
 * if no subscriber handles them and ShowOpenErrors is set, to a message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WinFormsForm = System.Windows.Forms.Form;

namespace CalsaVel.Vegas.VegasUtilities
{
    /// <summary>
    /// Carries the exception from a failed open; a subscriber sets Handled to suppress the message
    /// box.
    /// </summary>
    public class VegasColorPickerOpenFailedEventArgs : EventArgs
    {
        public VegasColorPickerOpenFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }

    public class VegasColorPickerButton : Button
    {
        /// <summary>
        /// Simple name matched against loaded assemblies and passed to Assembly.Load; the fallback
        /// file name is this name plus .dll.
        /// </summary>
        private const string VideoEffectsUiAssemblyName = "CalsaVel.RaldaVo.VideoEffectsUI";
        private const string PopupColorTypeName = "CalsaVel.RaldaVo.VideoEffectsUI.PopupColor";
        private const string ColorValueTypeName = "CalsaVel.RaldaVo.VideoEffectsUI.ColorValue";
        private const string ColorSpaceTypeName = "CalsaVel.RaldaVo.VideoEffectsUI.ColorSpace";
        private const string StyleManagerTypeName = "CalsaVel.RaldaVo.VideoEffectsUI.StyleManager";
        /// <summary>
        /// Embedded resource name handed to the style manager; if it cannot be read, the popup
        /// keeps its default look.
        /// </summary>
        private const string StyleResourceName = "CalsaVel.RaldaVo.VideoEffectsUI.Dave_Style.txt";

        /// <summary>
        /// Binds two-way by default, so a colour picked in the popup flows back to a bound source;
        /// the default Transparent lets the checkerboard show through the swatch.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(
                "SelectedColor",
                typeof(Color),
                typeof(VegasColorPickerButton),
                new FrameworkPropertyMetadata(
                    Colors.Transparent,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedColorChanged));

        /// <summary>
        /// Copied to the popup only when it is created, so a change while a popup is open applies
        /// from the next open.
        /// </summary>
        public static readonly DependencyProperty ShowAlphaProperty =
            DependencyProperty.Register(
                "ShowAlpha",
                typeof(bool),
                typeof(VegasColorPickerButton),
                new PropertyMetadata(true));

        /// <summary>
        /// The default of 18 is applied in the constructor; later changes go through
        /// UpdateSwatchSize, which keeps the size at least 1.
        /// </summary>
        public static readonly DependencyProperty SwatchSizeProperty =
            DependencyProperty.Register(
                "SwatchSize",
                typeof(double),
                typeof(VegasColorPickerButton),
                new PropertyMetadata(18d, OnSwatchSizeChanged));

        /// <summary>
        /// Off by default, so with no OpenFailed subscriber a failed open is silent.
        /// </summary>
        public static readonly DependencyProperty ShowOpenErrorsProperty =
            DependencyProperty.Register(
                "ShowOpenErrors",
                typeof(bool),
                typeof(VegasColorPickerButton),
                new PropertyMetadata(false));

        private readonly Rectangle _colorRectangle;
        private readonly Grid _swatch;
        private WinFormsForm _activePopup;
        /// <summary>
        /// The delegate and event info are kept so that DisposeActivePopup can remove the very same
        /// handler instance it added.
        /// </summary>
        private Delegate _activeValueChangedHandler;
        private EventInfo _activeValueChangedEvent;

        public VegasColorPickerButton()
        {
            Padding = new Thickness(0);
            BorderThickness = new Thickness(1);
            Background = Brushes.Transparent;

            // The checker brush sits behind the colour rectangle, so transparent and partly
            // transparent colours show a checkerboard.
            _swatch = new Grid
            {
                Width = SwatchSize,
                Height = SwatchSize,
                Background = CreateCheckerBrush()
            };

            _colorRectangle = new Rectangle
            {
                Width = SwatchSize,
                Height = SwatchSize,
                Fill = new SolidColorBrush(SelectedColor)
            };

            _swatch.Children.Add(_colorRectangle);
            Content = _swatch;
        }

        public event RoutedPropertyChangedEventHandler<Color> SelectedColorChanged;

        public event EventHandler<VegasColorPickerOpenFailedEventArgs> OpenFailed;

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public bool ShowAlpha
        {
            get { return (bool)GetValue(ShowAlphaProperty); }
            set { SetValue(ShowAlphaProperty, value); }
        }

        public double SwatchSize
        {
            get { return (double)GetValue(SwatchSizeProperty); }
            set { SetValue(SwatchSizeProperty, value); }
        }

        public bool ShowOpenErrors
        {
            get { return (bool)GetValue(ShowOpenErrorsProperty); }
            set { SetValue(ShowOpenErrorsProperty, value); }
        }

        protected override void OnClick()
        {
            // Click and any command run first, then the popup opens; any exception from opening
            // goes to HandleOpenFailed instead of escaping the click.
            base.OnClick();

            try
            {
                ShowVegasColorPicker();
            }
            catch (Exception ex)
            {
                HandleOpenFailed(ex);
            }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VegasColorPickerButton button = (VegasColorPickerButton)d;
            Color oldColor = (Color)e.OldValue;
            Color newColor = (Color)e.NewValue;

            // The swatch is repainted before SelectedColorChanged is raised, so handlers see it
            // already updated.
            button._colorRectangle.Fill = new SolidColorBrush(newColor);

            if (button.SelectedColorChanged != null)
            {
                button.SelectedColorChanged(button, new RoutedPropertyChangedEventArgs<Color>(oldColor, newColor));
            }
        }

        private static void OnSwatchSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            VegasColorPickerButton button = (VegasColorPickerButton)d;
            button.UpdateSwatchSize();
        }

        private void UpdateSwatchSize()
        {
            // Sizes below 1 are raised to 1: a SwatchSize of 0 or -5 gives a 1-unit swatch.
            double size = Math.Max(1, SwatchSize);
            _swatch.Width = size;
            _swatch.Height = size;
            _colorRectangle.Width = size;
            _colorRectangle.Height = size;
        }

        private void ShowVegasColorPicker()
        {
            // A live popup is reused: when it is visible it is raised and nothing else happens;
            // when it is hidden but not disposed it is torn down and a fresh one is built.
            if (_activePopup != null && !_activePopup.IsDisposed)
            {
                if (_activePopup.Visible)
                {
                    _activePopup.Activate();
                    _activePopup.BringToFront();
                    return;
                }

                DisposeActivePopup();
            }

            // GetType with throwOnError true throws when a type is missing, and OnClick passes
            // that exception to HandleOpenFailed.
            Assembly assembly = LoadVideoEffectsUiAssembly();
            Type popupType = assembly.GetType(PopupColorTypeName, true);
            Type colorValueType = assembly.GetType(ColorValueTypeName, true);
            // Needs a public parameterless constructor, and the cast requires the type to derive
            // from the Windows Forms Form class.
            object popupObject = Activator.CreateInstance(popupType);
            _activePopup = (WinFormsForm)popupObject;
            // Subscribed before any other setup, so disposal from anywhere clears the stored
            // references.
            _activePopup.Disposed += ActivePopup_Disposed;

            TryApplyVegasStyle(assembly, popupObject, popupType);
            // The ?. skips properties the popup does not expose; Value receives the current colour
            // converted by CreateColorValue.
            popupType.GetProperty("ShowAlpha")?.SetValue(popupObject, ShowAlpha, null);
            SetColorSpaceToRgba(assembly, popupObject, popupType);
            popupType.GetProperty("Value")?.SetValue(popupObject, CreateColorValue(colorValueType, SelectedColor), null);

            // Unlike the optional properties, ValueChanged is required, because without it the
            // popup could never report a choice.
            EventInfo valueChangedEvent = popupType.GetEvent("ValueChanged");
            if (valueChangedEvent == null)
            {
                throw new MissingMemberException(PopupColorTypeName, "ValueChanged");
            }

            // The handler is bound by reflection because the event's delegate type is known only
            // at run time; CreateDelegate fails unless OnPopupColorValueChanged's signature is
            // compatible with that type.
            MethodInfo handlerMethod = GetType().GetMethod(
                "OnPopupColorValueChanged",
                BindingFlags.Instance | BindingFlags.NonPublic);
            _activeValueChangedEvent = valueChangedEvent;
            _activeValueChangedHandler = Delegate.CreateDelegate(valueChangedEvent.EventHandlerType, this, handlerMethod);
            valueChangedEvent.AddEventHandler(popupObject, _activeValueChangedHandler);

            // The button's bottom-left corner in screen pixels, so the popup opens just below the
            // button; at 100% scale a 24-unit-high button at screen (100, 200) gives (100, 224),
            // and fractions are truncated to ints.
            Point location = PointToScreen(new Point(0, ActualHeight));
            MethodInfo showMethod = popupType.GetMethod(
                "Show",
                new Type[] { typeof(System.Windows.Forms.Control), typeof(System.Drawing.Point) });
            if (showMethod == null)
            {
                throw new MissingMethodException(PopupColorTypeName, "Show(Control, Point)");
            }

            // Calls the Show(Control, Point) overload with no owner control and the computed
            // location.
            showMethod.Invoke(popupObject, new object[] { null, new System.Drawing.Point((int)location.X, (int)location.Y) });
        }

        private void OnPopupColorValueChanged(object from, object colorValue)
        {
            // Runs on every change the popup reports, and each change also raises
            // SelectedColorChanged.
            SelectedColor = ReadColorValue(colorValue);
        }

        private void ActivePopup_Disposed(object sender, EventArgs e)
        {
            // DisposeActivePopup unhooks this handler before disposing, so it runs only when the
            // popup is disposed by other means, such as the form being closed.
            DisposeActivePopup();
        }

        private void DisposeActivePopup()
        {
            if (_activePopup != null)
            {
                // Unsubscribing first keeps the Dispose below from re-entering through
                // ActivePopup_Disposed.
                _activePopup.Disposed -= ActivePopup_Disposed;
                if (_activeValueChangedEvent != null && _activeValueChangedHandler != null)
                {
                    _activeValueChangedEvent.RemoveEventHandler(_activePopup, _activeValueChangedHandler);
                }

                if (!_activePopup.IsDisposed)
                {
                    _activePopup.Dispose();
                }
            }

            // The fields are cleared even when there was no popup, so the method can be called any
            // number of times.
            _activePopup = null;
            _activeValueChangedEvent = null;
            _activeValueChangedHandler = null;
        }

        private void HandleOpenFailed(Exception exception)
        {
            VegasColorPickerOpenFailedEventArgs args = new VegasColorPickerOpenFailedEventArgs(exception);
            if (OpenFailed != null)
            {
                OpenFailed(this, args);
            }

            // The message box appears only when no subscriber set Handled and ShowOpenErrors is
            // true.
            if (!args.Handled && ShowOpenErrors)
            {
                System.Windows.MessageBox.Show(
                    exception.Message,
                    "Color Picker",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
            }
        }

        private static Assembly LoadVideoEffectsUiAssembly()
        {
            // An assembly already in the domain is returned first, matched by simple name ignoring
            // case, so no second copy with mismatched types is loaded.
            Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < loadedAssemblies.Length; index++)
            {
                Assembly assembly = loadedAssemblies[index];
                if (string.Equals(assembly.GetName().Name, VideoEffectsUiAssemblyName, StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }

            try
            {
                // Loading by name uses normal probing; only FileNotFoundException falls back to
                // the application base directory, and other load errors reach the caller.
                return Assembly.Load(VideoEffectsUiAssemblyName);
            }
            catch (FileNotFoundException)
            {
                string assemblyPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalsaVel.RaldaVo.VideoEffectsUI.dll");
                if (!File.Exists(assemblyPath))
                {
                    throw new FileNotFoundException("The VEGAS color picker assembly could not be found.", assemblyPath);
                }

                return Assembly.LoadFrom(assemblyPath);
            }
        }

        private static object CreateColorValue(Type colorValueType, Color color)
        {
            // Each byte channel becomes a fraction from 0 to 1, so R 255 gives 1.0 and 128 gives
            // about 0.502; the constructor is chosen to take four doubles, passed in R, G, B, A
            // order.
            return Activator.CreateInstance(
                colorValueType,
                color.R / 255.0,
                color.G / 255.0,
                color.B / 255.0,
                color.A / 255.0);
        }

        private static Color ReadColorValue(object colorValue)
        {
            Type valueType = colorValue.GetType();
            // Channels are read as public double fields named R, G, B and A; a missing field or a
            // different type throws.
            double red = (double)valueType.GetField("R").GetValue(colorValue);
            double green = (double)valueType.GetField("G").GetValue(colorValue);
            double blue = (double)valueType.GetField("B").GetValue(colorValue);
            double alpha = (double)valueType.GetField("A").GetValue(colorValue);
            return Color.FromArgb(ToByte(alpha), ToByte(red), ToByte(green), ToByte(blue));
        }

        private static byte ToByte(double value)
        {
            // Clamps to the 0 to 1 range and rounds to nearest: 0.5 gives 128 (127.5 + 0.5), 0.502
            // gives 128 (128.01 + 0.5 truncated), negatives give 0 and 1 or more gives 255.
            if (value <= 0)
            {
                return 0;
            }

            if (value >= 1)
            {
                return 255;
            }

            return (byte)(value * 255 + 0.5);
        }

        private static void TryApplyVegasStyle(Assembly assembly, object popup, Type popupType)
        {
            try
            {
                // Every step is optional: ?. skips missing methods, and a missing type or a
                // failing call ends in the catch.
                Type styleManagerType = assembly.GetType(StyleManagerTypeName, true);
                object styleManager = Activator.CreateInstance(styleManagerType);
                styleManagerType
                    .GetMethod("ReadStylesFromResource", new Type[] { typeof(string) })
                    ?.Invoke(styleManager, new object[] { StyleResourceName });
                popupType.GetMethod("UpdateStyle")?.Invoke(popup, new object[] { styleManager });
            }
            catch
            {
                // The picker can still run with the default UI style if this optional resource is unavailable.
            }
        }

        private static void SetColorSpaceToRgba(Assembly assembly, object popup, Type popupType)
        {
            // With throwOnError false, a missing ColorSpace type leaves the popup's colour space
            // unchanged.
            Type colorSpaceType = assembly.GetType(ColorSpaceTypeName, false);
            if (colorSpaceType == null)
            {
                return;
            }

            // Enum.Parse throws if the enum has no RGBA member; that exception is not caught here,
            // and the open ends through HandleOpenFailed.
            object rgba = Enum.Parse(colorSpaceType, "RGBA");
            popupType.GetProperty("ColorSpace")?.SetValue(popup, rgba, null);
        }

        private static Brush CreateCheckerBrush()
        {
            // An 8 by 8 tile: a white square with light gray 4 by 4 squares at top-left and
            // bottom-right, which forms a checkerboard of 4-unit cells.
            DrawingGroup checker = new DrawingGroup();
            checker.Children.Add(new GeometryDrawing(
                Brushes.White,
                null,
                new RectangleGeometry(new Rect(0, 0, 8, 8))));
            checker.Children.Add(new GeometryDrawing(
                Brushes.LightGray,
                null,
                new RectangleGeometry(new Rect(0, 0, 4, 4))));
            checker.Children.Add(new GeometryDrawing(
                Brushes.LightGray,
                null,
                new RectangleGeometry(new Rect(4, 4, 4, 4))));

            // The absolute 8 by 8 viewport repeats the tile at a fixed size, so the checks stay 4
            // units at any SwatchSize.
            DrawingBrush brush = new DrawingBrush(checker)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 8, 8),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            // Freezing makes the brush immutable and usable from any thread; each button still
            // builds its own.
            brush.Freeze();
            return brush;
        }
    }
}
