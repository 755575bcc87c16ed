/*
 * Draws a 24×24 control split on its diagonal into two clickable triangles, each with a small
 * checkerboard-backed swatch showing ForegroundColor or BackgroundColor, and opens a WinForms
 * color popup from an external assembly that it loads and drives entirely through reflection. A
 * press and release inside a triangle calls OpenPicker, with true for the upper-left half and
 * false for the lower-right. ShowVegasColorPicker builds the popup, seeds it with the current
 * color and routes the popup's ValueChanged back into the matching dependency property. That
 * property's change callback repaints the swatch and raises the matching CLR event. Popup, event
 * and handler references are held per channel in instance fields.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalsaVel.Vegas.VegasUtilities
{
	/// <summary>
	/// 24×24 custom-drawn button that shows two color swatches split along the diagonal:
	/// a <strong>foreground</strong> swatch in the upper-left corner and a
	/// <strong>background</strong> swatch in the lower-right corner, similar to the
	/// fore/back color indicator in pixel-art editors.
	///
	/// Geometry details (all dimensions in device-independent pixels):
	///   • Background triangle – lower-right half: corners at (24,0), (0,24), (24,24).
	///   • Foreground triangle – upper-left half: corners at (24,0), (0,24), (0,0).
	///
	/// Clicking the lower-right triangle opens the picker for the background color.
	/// Clicking the upper-left triangle opens the picker for the foreground color.
	/// </summary>
	public partial class VegasDoubleColorPickerButton : ContentControl
	{
		// Reflection constants — keep in sync with class name changes in the external assembly
		private const string VideoEffectsUiAssemblyName = "CalsaVel.RaldaVo.VideoEffectsUI";
		/// <summary>
		/// Each type and resource name is the assembly name plus a suffix; the methods below
		/// resolve them with Assembly.GetType against whatever LoadVideoEffectsUiAssembly returns.
		/// </summary>
		private const string PopupColorTypeName = VideoEffectsUiAssemblyName + ".PopupColor";
		private const string ColorValueTypeName = VideoEffectsUiAssemblyName + ".ColorValue";
		private const string ColorSpaceTypeName = VideoEffectsUiAssemblyName + ".ColorSpace";
		private const string StyleManagerTypeName = VideoEffectsUiAssemblyName + ".StyleManager";
		private const string StyleResourceName = VideoEffectsUiAssemblyName + ".Dave_Style.txt";

		/// <summary>
		/// Created in BuildVisualTree and given a fresh SolidColorBrush by the change callbacks;
		/// they are null until the constructor has built the visual tree, which is why the
		/// callbacks check them.
		/// </summary>
		private Rectangle _foregroundSwatchRect;
		private Rectangle _backgroundSwatchRect;

		#region Swatch dependency properties

		/// <summary>Foreground swatch color.</summary>
		public static readonly DependencyProperty ForegroundColorProperty =
			DependencyProperty.Register(
				nameof(ForegroundColor),
				typeof(Color),
				typeof(VegasDoubleColorPickerButton),
				new FrameworkPropertyMetadata(
					Colors.White,
					FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
					OnForegroundColorChanged));

		/// <summary>Background swatch color.</summary>
		public static readonly DependencyProperty BackgroundColorProperty =
			DependencyProperty.Register(
				nameof(BackgroundColor),
				typeof(Color),
				typeof(VegasDoubleColorPickerButton),
				new FrameworkPropertyMetadata(
					Colors.Transparent,
					FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
					OnBackgroundColorChanged));

		/// <summary>
		/// Defaults to true; ShowVegasColorPicker copies it to the popup's property of the same
		/// name when that property exists, and otherwise it has no effect.
		/// </summary>
		public static readonly DependencyProperty ShowAlphaProperty =
			DependencyProperty.Register(
				nameof(ShowAlpha),
				typeof(bool),
				typeof(VegasDoubleColorPickerButton),
				new PropertyMetadata(true));

		public Color ForegroundColor
		{
			get => (Color)GetValue(ForegroundColorProperty);
			set => SetValue(ForegroundColorProperty, value);
		}

		public Color BackgroundColor
		{
			get => (Color)GetValue(BackgroundColorProperty);
			set => SetValue(BackgroundColorProperty, value);
		}

		public bool ShowAlpha
		{
			get => (bool)GetValue(ShowAlphaProperty);
			set => SetValue(ShowAlphaProperty, value);
		}

		#endregion

		#region Routed events

		/// <summary>
		/// Raised from the property-change callbacks by invoking the delegate directly rather than
		/// through RaiseEvent, so it does not route through the element tree and fires for every
		/// change, whether from the popup, a binding or code.
		/// </summary>
		public event RoutedPropertyChangedEventHandler<Color> ForegroundColorChanged;
		public event RoutedPropertyChangedEventHandler<Color> BackgroundColorChanged;

		#endregion

		public VegasDoubleColorPickerButton()
		{
			// The inner grid and the polygon coordinates are also fixed at 24, so changing this
			// size alone would not rescale the drawing.
			Width = 24;
			Height = 24;
			// Transparent background so WPF always fires MouseLeftButtonDown even in transparent parent areas
			Background = Brushes.Transparent;
			BorderThickness = new Thickness(0);
			// The control never takes keyboard focus, so clicking it leaves focus where it was.
			Focusable = false;

			Content = BuildVisualTree();
		}

		#region Visual tree construction

		private UIElement BuildVisualTree()
		{
			Grid rootGrid = new Grid
			{
				Width = 24,
				Height = 24,
				UseLayoutRounding = true
			};

			// Background triangle: lower-right half ◢
			Polygon bgTri = CreateTrianglePolygon("24,0 0,24,24,24", () => OpenPicker(false));

			// Foreground triangle: upper-left half ◤  (same diagonal)
			Polygon fgTri = CreateTrianglePolygon("24,0 0,24,0,0", () => OpenPicker(true));

			// Swatch indicator: small rect anchored in the outer corner of each triangle
			Border bgSwatchBorder = CreateSwatchBorder(HorizontalAlignment.Right, VerticalAlignment.Bottom);
			// The rectangle has no explicit size, so it stretches over the 13×13 area inside the
			// border's 1-unit outline; its first brush reflects the property value at construction
			// time.
			_backgroundSwatchRect = new Rectangle { RadiusX = 2, RadiusY = 2 };
			_backgroundSwatchRect.Fill = new SolidColorBrush(BackgroundColor);
			((Grid)bgSwatchBorder.Child).Children.Add(_backgroundSwatchRect);

			Border fgSwatchBorder = CreateSwatchBorder(HorizontalAlignment.Left, VerticalAlignment.Top);
			_foregroundSwatchRect = new Rectangle { RadiusX = 2, RadiusY = 2 };
			_foregroundSwatchRect.Fill = new SolidColorBrush(ForegroundColor);
			((Grid)fgSwatchBorder.Child).Children.Add(_foregroundSwatchRect);

			// Triangles first, swatches on top
			rootGrid.Children.Add(bgTri);
			// Later children sit above earlier ones, so on the shared diagonal the foreground
			// triangle receives the hit; the swatch borders are added last but are not
			// hit-testable, so clicks on them fall through to the triangle beneath.
			rootGrid.Children.Add(fgTri);
			rootGrid.Children.Add(bgSwatchBorder);
			rootGrid.Children.Add(fgSwatchBorder);

			return rootGrid;
		}

		/// <summary>
		/// Creates an isosceles right-triangle <see cref="Polygon"/> defined by the
		/// given points string (e.g. "24,0 0,24,24,24").  Wires up hover / click events.
		/// </summary>
		private Polygon CreateTrianglePolygon(string points, Action onClick)
		{
			// A Transparent fill rather than none keeps the whole interior hit-testable, so clicks
			// anywhere inside the triangle register.
			Polygon polygon = new Polygon
			{
				Points = PointCollection.Parse(points),
				Fill = Brushes.Transparent,
				Cursor = Cursors.Hand
			};

			polygon.MouseLeftButtonDown += (_, e) =>
			{
				// Capturing the mouse makes the release arrive here even if the pointer has left
				// the triangle; marking the event handled stops it bubbling to the control.
				polygon.Fill = TryGetBrush(polygon, ActiveColorResourceKey);
				polygon.CaptureMouse();
				e.Handled = true;
			};

			polygon.MouseLeftButtonUp += (_, e) =>
			{
				polygon.ReleaseMouseCapture();
				Point pos = e.GetPosition(polygon);
				// Only a release inside the filled geometry counts as a click, so dragging off
				// before releasing cancels it; a null RenderedGeometry counts as outside.
				if (polygon.RenderedGeometry?.FillContains(pos) == true)
				{
					polygon.Fill = TryGetBrush(polygon, HoverColorResourceKey);
					onClick();
				}
				else
				{
					polygon.Fill = Brushes.Transparent;
				}
				e.Handled = true;
			};

			polygon.MouseEnter += (s, e) =>
			{
				// While the mouse is captured the pressed brush is left in place, so crossing the
				// edge during a drag does not overwrite the active highlight.
				if (!polygon.IsMouseCaptured)
				{
					polygon.Fill = TryGetBrush(polygon, HoverColorResourceKey);
				}
			};

			polygon.MouseLeave += (s, e) =>
			{
				if (!polygon.IsMouseCaptured)
				{
					polygon.Fill = Brushes.Transparent;
				}
			};

			return polygon;
		}

		/// <summary>
		/// Tries to find a theme brush from the element's resource lookup; falls back to Transparent.
		/// </summary>
		private static Brush TryGetBrush(FrameworkElement element, string resourceKey)
		{
			// TryFindResource walks the element's resource lookup and returns null for a missing
			// key; a missing key or a non-Brush result both yield Transparent, so without a theme
			// the triangle shows no highlight.
			object resource = element.TryFindResource(resourceKey);
			return resource as Brush ?? Brushes.Transparent;
		}

		/// <summary>
		/// Creates a 15×15 bordered + checkerboard container aligned in the specified triangle corner.
		/// </summary>
		private static Border CreateSwatchBorder(HorizontalAlignment h, VerticalAlignment v)
		{
			// An 8×8 white tile with light-gray 4×4 squares at its top-left and bottom-right
			// corners; tiled at an absolute 8-unit size, it forms a checkerboard that shows
			// through transparent or semi-transparent swatch colors.
			DrawingGroup checkerboardDrawingModel = new DrawingGroup();
			checkerboardDrawingModel.Children.Add(
				new GeometryDrawing(Brushes.White, null,
					new RectangleGeometry(new Rect(0, 0, 8, 8))));
			checkerboardDrawingModel.Children.Add(
				new GeometryDrawing(Brushes.LightGray, null,
					new RectangleGeometry(new Rect(0, 0, 4, 4))));
			checkerboardDrawingModel.Children.Add(
				new GeometryDrawing(Brushes.LightGray, null,
					new RectangleGeometry(new Rect(4, 4, 4, 4))));

			DrawingBrush checkerboardBrush = new DrawingBrush(checkerboardDrawingModel)
			{
				TileMode = TileMode.Tile,
				Viewport = new Rect(0, 0, 8, 8),
				ViewportUnits = BrushMappingMode.Absolute,
				Stretch = Stretch.None
			};

			Grid innerGrid = new Grid();

			// The 2-unit margin and 15-unit size place each swatch from 2 to 17 units out from its
			// corner of the 24-unit grid; IsHitTestVisible false lets clicks reach the triangle
			// underneath.
			Border border = new Border
			{
				Width = 15,
				Height = 15,
				Margin = new Thickness(2),
				HorizontalAlignment = h,
				VerticalAlignment = v,
				CornerRadius = new CornerRadius(2.5),
				BorderThickness = new Thickness(1),
				IsHitTestVisible = false,
				Background = checkerboardBrush,
				Child = innerGrid
			};

			// A resource reference, so the outline follows changes to the IconOutline resource; if
			// no such resource is found, the border brush stays unset and no outline is drawn.
			border.SetResourceReference(Border.BorderBrushProperty, IconOutlineResourceKey);

			return border;
		}

		#endregion

		#region Colour swatch updates  (dependency property change callbacks)

		/// <summary>
		/// Theme keys used by TryGetBrush for the pressed and hover fills and by CreateSwatchBorder
		/// for the swatch outline.
		/// </summary>
		private const string ActiveColorResourceKey = "ActiveColor";
		private const string HoverColorResourceKey = "HoverColor";
		private const string IconOutlineResourceKey = "IconOutline";
		private static void OnForegroundColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			VegasDoubleColorPickerButton control = (VegasDoubleColorPickerButton)d;
			Color newColor = (Color)e.NewValue;
			// The callback may run before BuildVisualTree has created the rectangle; the event
			// below is raised either way.
			if (control._foregroundSwatchRect != null)
			{
				control._foregroundSwatchRect.Fill = new SolidColorBrush(newColor);
			}
			control.ForegroundColorChanged?.Invoke(
				control,
				new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, newColor));
		}

		private static void OnBackgroundColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			VegasDoubleColorPickerButton control = (VegasDoubleColorPickerButton)d;
			Color newColor = (Color)e.NewValue;
			if (control._backgroundSwatchRect != null)
			{
				control._backgroundSwatchRect.Fill = new SolidColorBrush(newColor);
			}
			control.BackgroundColorChanged?.Invoke(
				control,
				new RoutedPropertyChangedEventArgs<Color>((Color)e.OldValue, newColor));
		}

		#endregion

		#region Colour picker launch

		/// <summary>
		/// One active WinForms popup per channel, together with its ValueChanged subscription.
		/// </summary>
		private System.Windows.Forms.Form _activeForegroundPopup;
		private EventInfo _activeForegroundValueChangedEvent;
		private Delegate _activeForegroundValueChangedHandler;

		private System.Windows.Forms.Form _activeBackgroundPopup;
		private EventInfo _activeBackgroundValueChangedEvent;
		private Delegate _activeBackgroundValueChangedHandler;

		/// <summary>
		/// Steps run in a fixed order: load the assembly, create the form, style it, set ShowAlpha,
		/// color space and initial value, hook ValueChanged, then show it.
		/// </summary>
		private void ShowVegasColorPicker(bool isForeground)
		{
			// PopupColor is a WinForms Form in the external assembly.
			Assembly assembly = LoadVideoEffectsUiAssembly();
			// With throwOnError true, a missing PopupColor or ColorValue type throws
			// TypeLoadException instead of returning null.
			Type popupType = assembly.GetType(PopupColorTypeName, throwOnError: true);
			Type colorValueType = assembly.GetType(ColorValueTypeName, throwOnError: true);

			object popup = Activator.CreateInstance(popupType);
			System.Windows.Forms.Form popupForm = (System.Windows.Forms.Form)popup;
			// The lambda captures the channel flag, so disposing the form calls DisposePopup for
			// the same channel it was opened for.
			popupForm.Disposed += (s, e) => DisposePopup(isForeground);

			TryApplyVegasStyle(assembly, popup, popupType);

			PropertyInfo showAlphaProperty = popupType.GetProperty(nameof(ShowAlpha));
			showAlphaProperty?.SetValue(popup, ShowAlpha);

			SetColorSpaceToRgba(assembly, popup, popupType);

			// popup.Value = new ColorValue(...)
			Color initialColor = isForeground ? ForegroundColor : BackgroundColor;
			PropertyInfo valueProperty = popupType.GetProperty("Value");
			// The popup starts at the channel's current color, converted to 0..1 components by
			// CreateColorValue.
			valueProperty?.SetValue(popup, CreateColorValue(colorValueType, initialColor));

			// popup.ValueChanged += (from, colorValue) => Back/Fore = ...
			EventInfo valueChangedEvent = popupType.GetEvent("ValueChanged")
				?? throw new MissingMemberException(PopupColorTypeName, "ValueChanged");
			string handlerName = isForeground
				? nameof(OnForegroundPickerValueChanged)
				: nameof(OnBackgroundPickerValueChanged);
			// The handler is one of the two private methods below, chosen by name so that it
			// writes to the matching property.
			MethodInfo handlerMethod = GetType().GetMethod(
				handlerName,
				BindingFlags.Instance | BindingFlags.NonPublic);

			// The delegate is built against the event's own handler type; CreateDelegate throws
			// ArgumentException if the private method's signature cannot bind to it.
			Delegate handler = Delegate.CreateDelegate(
				valueChangedEvent.EventHandlerType,
				this,
				handlerMethod);
			valueChangedEvent.AddEventHandler(popup, handler);
			// Opening the same channel again overwrites these three references with the new
			// popup's.
			if (isForeground)
			{
				_activeForegroundPopup = popupForm;
				_activeForegroundValueChangedEvent = valueChangedEvent;
				_activeForegroundValueChangedHandler = handler;
			}
			else
			{
				_activeBackgroundPopup = popupForm;
				_activeBackgroundValueChangedEvent = valueChangedEvent;
				_activeBackgroundValueChangedHandler = handler;
			}

			// popup.Show(null, loc)
			System.Windows.Point screenLoc = PointToScreen(new System.Windows.Point(0, ActualHeight));

			MethodInfo showMethod = popupType.GetMethod(
					"Show",
					new[] { typeof(System.Windows.Forms.Control), typeof(System.Drawing.Point) })
				?? throw new MissingMethodException(PopupColorTypeName, "Show(Control, Point)");

			// Shows the popup with a null owner at the button's bottom-left corner; PointToScreen
			// maps (0, ActualHeight) to screen pixels and the casts truncate, so (100.7, 240.3)
			// becomes (100, 240).
			showMethod.Invoke(popup, new object[] { null, new System.Drawing.Point((int)screenLoc.X, (int)screenLoc.Y) });
		}

		#endregion

		#region Reflection helpers

		/// <summary>
		/// Setting the property runs OnForegroundColorChanged, which repaints the swatch and raises
		/// the event; since the property binds two-way by default, the value also flows back to a
		/// bound source.
		/// </summary>
		private void OnForegroundPickerValueChanged(object from, object colorValue)
		{
			ForegroundColor = ReadColorValue(colorValue);
		}

		private void OnBackgroundPickerValueChanged(object from, object colorValue)
		{
			BackgroundColor = ReadColorValue(colorValue);
		}

		private static Assembly LoadVideoEffectsUiAssembly()
		{
			// An assembly already loaded under the same simple name, compared without regard to
			// case, is reused so that its types are not loaded a second time.
			foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
			{
				AssemblyName name = candidate.GetName();
				if (string.Equals(name.Name, VideoEffectsUiAssemblyName, StringComparison.OrdinalIgnoreCase))
				{
					return candidate;
				}
			}

			// Not loaded yet: prefer the copy in the install directory.
			string localPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalsaVel.RaldaVo.VideoEffectsUI.dll");
			
			// A DLL in the application's base directory is preferred; otherwise Assembly.Load
			// resolves by simple name and throws FileNotFoundException when it cannot.
			return System.IO.File.Exists(localPath)
				? Assembly.LoadFrom(localPath)
				: Assembly.Load(VideoEffectsUiAssemblyName);
		}

		/// <summary>
		/// Maps each 0..255 channel to 0..1, so R=128 becomes about 0.502; Activator picks the
		/// constructor from four double arguments and throws MissingMethodException when none
		/// matches.
		/// </summary>
		private static object CreateColorValue(Type colorValueType, Color color)
		{
			// ColorValue(double R, double G, double B, double A)
			return Activator.CreateInstance(
				colorValueType,
				color.R / 255.0,
				color.G / 255.0,
				color.B / 255.0,
				color.A / 255.0);
		}

		private static Color ReadColorValue(object colorValue)
		{
			Type t = colorValue.GetType();
			// These are public fields, not properties, named R, G, B and A; the unboxing casts
			// require each to be exactly a double.
			double r = (double)t.GetField("R").GetValue(colorValue);
			double g = (double)t.GetField("G").GetValue(colorValue);
			double b = (double)t.GetField("B").GetValue(colorValue);
			double a = (double)t.GetField("A").GetValue(colorValue);

			// FromArgb takes alpha first, the reverse of the R, G, B, A order read above.
			return Color.FromArgb(
				ToByte(a),
				ToByte(r),
				ToByte(g),
				ToByte(b));
		}

		/// <summary>
		/// Clamps to the 0..1 range, then rounds half up: 0.502 gives 128.51, which becomes 128;
		/// 0.5 gives 128; 1.2 gives 255; -0.1 gives 0.
		/// </summary>
		private static byte ToByte(double v)
		{
			if (v <= 0) return 0;
			if (v >= 1) return 255;
			return (byte)(v * 255.0 + 0.5);
		}

		private static void TryApplyVegasStyle(Assembly assembly, object popup, Type popupType)
		{
			// Every failure here is swallowed and the picker opens unstyled; that includes a
			// missing StyleManager type (throwOnError true), a failed ReadStylesFromResource, or
			// an ambiguous UpdateStyle overload.
			try
			{
				// Optional: best-effort theme application (won't fail the picker if not found)
				Type styleManagerType = assembly.GetType(StyleManagerTypeName, throwOnError: true);
				object styleManager = Activator.CreateInstance(styleManagerType);
				MethodInfo readResource = styleManagerType.GetMethod("ReadStylesFromResource", new[] { typeof(string) });
				readResource?.Invoke(styleManager, new object[] { StyleResourceName });

				// popup.UpdateStyle(styleManager)
				var updateStyle = popupType.GetMethod("UpdateStyle");
				updateStyle?.Invoke(popup, new object[] { styleManager });
			}
			catch
			{
				// ignore styling errors (host may not have the resource, etc.)
			}
		}

		private static void SetColorSpaceToRgba(Assembly assembly, object popup, Type popupType)
		{
			Type colorSpaceType = assembly.GetType(ColorSpaceTypeName, throwOnError: false);
			if (colorSpaceType is null)
				return;

			// When ColorSpace has no RGBA member, Enum.Parse throws ArgumentException, which is
			// not caught; a popup without a ColorSpace property is simply left unchanged.
			object rgbaValue = Enum.Parse(colorSpaceType, "RGBA");
			PropertyInfo colorSpaceProperty = popupType.GetProperty("ColorSpace");
			colorSpaceProperty?.SetValue(popup, rgbaValue);
		}

		#endregion
	}
}
