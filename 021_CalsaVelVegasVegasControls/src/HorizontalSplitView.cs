/*
 * Shows two arbitrary views side by side and keeps one SplitterPosition dependency property in
 * step with two GridLength widths, LeftViewWidth and RightViewWidth, which raise PropertyChanged.
 * Setting SplitterPosition pushes new widths, and changing either width recomputes
 * SplitterPosition, either as a pixel length or as the left pane's share of the star total. The
 * look comes from a named style in a packed XAML resource, loaded once and shared by all
 * instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Vegas.VegasControls
{
	public class HorizontalSplitView : Control, INotifyPropertyChanged
	{
		/// <summary>
		/// Static, so it is created once when the type initialises; the constructor takes its style
		/// from here.
		/// </summary>
		private static readonly ResourceDictionary ResourceDictionary = new ResourceDictionary()
		{
			Source = new Uri("pack://application:,,,/VegasControls;component/HorizontalSplitViewStyle.xaml")
		};

		private static readonly GridLength DEFAULT_LEFT_VIEW_WIDTH = new GridLength(256);

		public static readonly DependencyProperty LeftViewProperty = DependencyProperty.Register(
			"LeftView",
			typeof(object),
			typeof(HorizontalSplitView),
			new FrameworkPropertyMetadata(null));

		public static readonly DependencyProperty RightViewProperty = DependencyProperty.Register(
			"RightView",
			typeof(object),
			typeof(HorizontalSplitView),
			new FrameworkPropertyMetadata(null));

		public static readonly DependencyProperty SplitterPositionProperty = DependencyProperty.Register(
			"SplitterPosition",
			typeof(GridLength),
			typeof(HorizontalSplitView),
			new FrameworkPropertyMetadata(DEFAULT_LEFT_VIEW_WIDTH, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSplitterPositionChanged), IsValidSplitterPosition);

		/// <summary>
		/// A star position is read as the left pane's fraction, so star values outside 0 to 1 are
		/// rejected; pixel and Auto values are not checked.
		/// </summary>
		private static bool IsValidSplitterPosition(object value)
		{
			var position = (GridLength)value;
			return !position.IsStar || (position.Value >= 0 && position.Value <= 1);
		}

		/// <summary>
		/// The defaults match SplitterPosition's default: 256 pixels on the left and the rest (1*)
		/// on the right.
		/// </summary>
		private GridLength _leftViewWidth = DEFAULT_LEFT_VIEW_WIDTH;
		private GridLength _rightViewWidth = new GridLength(1, GridUnitType.Star);

		public HorizontalSplitView()
		{
			PropertyChanged += OnPropertyChanged;

			Style = ResourceDictionary["HorizontalSplitViewStyle"] as Style;
		}

		/// <summary>
		/// Turns widths back into a position. For example, left 1* and right 3* give 1/(1+3) =
		/// 0.25*, while a pixel left width is copied unchanged. The position callback then sets
		/// LeftViewWidth to the same value, which SetAndNotifyProperty ignores, so the two handlers
		/// do not loop.
		/// </summary>
		private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(LeftViewWidth):
				case nameof(RightViewWidth):
					if (LeftViewWidth.IsStar)
					{
						SplitterPosition = new GridLength(LeftShare, GridUnitType.Star);
					}
					else
					{
						SplitterPosition = LeftViewWidth;
					}
					break;
			}
		}

		public object LeftView
		{
			get => GetValue(LeftViewProperty);
			set => SetValue(LeftViewProperty, value);
		}

		public object RightView
		{
			get => GetValue(RightViewProperty);
			set => SetValue(RightViewProperty, value);
		}

		public GridLength SplitterPosition
		{
			get => (GridLength)GetValue(SplitterPositionProperty);
			set => SetValue(SplitterPositionProperty, value);
		}

		public GridLength LeftViewWidth
		{
			get => _leftViewWidth;
			set => SetAndNotifyProperty(ref _leftViewWidth, value);
		}

		public GridLength RightViewWidth
		{
			get => _rightViewWidth;
			set => SetAndNotifyProperty(ref _rightViewWidth, value);
		}

		/// <summary>The left pane's share of the two star widths, as SplitterPosition holds it.</summary>
		private double LeftShare => LeftViewWidth.Value / (LeftViewWidth.Value + RightViewWidth.Value);

		private static void OnSplitterPositionChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			(obj as HorizontalSplitView).OnSplitterPositionChanged(args);
		}

		/// <summary>
		/// A pixel position always becomes the left width. A star position resizes the panes when
		/// the unit flips between pixels and stars, or when the widths do not already give it.
		/// Going to stars sets left to p* and right to (1-p)*, so 0.3* gives 0.3* and 0.7*. Going
		/// to pixels resets the right pane to 1*. A star position that the widths already give,
		/// as when it was just computed from them, leaves both widths untouched.
		/// </summary>
		private void OnSplitterPositionChanged(DependencyPropertyChangedEventArgs args)
		{
			var oldPosition = (GridLength)args.OldValue;
			var position = (GridLength)args.NewValue;

			if (position.IsAbsolute)
			{
				LeftViewWidth = position;
			}

			if (position.IsStar ^ oldPosition.IsStar || position.IsStar && position.Value != LeftShare)
			{
				LeftViewWidth = position;
				if (position.IsStar)
				{
					RightViewWidth = new GridLength(1 - position.Value, GridUnitType.Star);
				}
				else
				{
					RightViewWidth = new GridLength(1, GridUnitType.Star);
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged([CallerMemberName] String propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// PropertyChanged is raised only when the value really differs, and this is what ends the
		/// round trip between the widths and SplitterPosition.
		/// </summary>
		private void SetAndNotifyProperty<T>(ref T prop, T value, [CallerMemberName] String propertyName = "")
		{
			if (!EqualityComparer<T>.Default.Equals(prop, value))
			{
				prop = value;
				NotifyPropertyChanged(propertyName);
			}
		}
	}
}
