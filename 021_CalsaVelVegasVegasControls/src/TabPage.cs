/*
 * Describes one tab: a title, an icon template, a page element and a selection flag, each raising
 * PropertyChanged only on a real change. Because ContentPage is the ContentProperty, child content
 * written in XAML fills it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Markup;

namespace CalsaVel.Vegas.VegasControls
{
	[DefaultProperty(nameof(ContentPage))]
	[ContentProperty(nameof(ContentPage))]
	public class TabPage : DependencyObject, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private string m_title;
		public string Title {
			get { return m_title; }
			set {
				if(m_title != value) {
					m_title = value;
					NotifyPropertyChanged();
				}
			}
		}

		private DataTemplate m_icon;
		public DataTemplate Icon {
			get { return m_icon; }
			set {
				if(m_icon != value) {
					m_icon = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Only code inside this assembly can change the selection.
		/// </summary>
		private bool m_isSelected = default(bool);
		public bool IsSelected {
			get { return m_isSelected; }
			internal set {
				if(m_isSelected != value) {
					m_isSelected = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Joins the page element's automation id with a "TabButton" suffix. It is computed on
		/// every read and raises no change notification of its own.
		/// </summary>
		public string AutomationId {
			get { return AutomationProperties.GetAutomationId(ContentPage) + "TabButton"; }
		}

		private FrameworkElement m_contentPage;
		public FrameworkElement ContentPage {
			get { return m_contentPage; }
			set {
				if(m_contentPage != value) {
					m_contentPage = value;
					NotifyPropertyChanged();
				}
			}
		}
	}
}
