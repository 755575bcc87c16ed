/*
 * Keeps the toolbar in step with a RenderDialogController handed in through InjectController. The
 * project label and the three view menu items mirror the controller's RenderSettings, and the sort
 * commands replace its SortSettings. A subscription to RenderSettings.PropertyChanged makes any
 * ListViewStyle change re-run OnListViewChanged, while menu clicks write ListViewStyle back into
 * the same settings.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using CalsaVel.Vegas.VegasControls;
using RenderDialogTemplates;

namespace CalsaVel.Vegas.RenderDialog
{
	/// <summary>
	/// Interaction logic for RenderDialogToolbar.xaml
	/// </summary>
	public partial class RenderDialogToolbar : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RenderDialogToolbar" /> class.
		/// </summary>
		public RenderDialogToolbar()
		{
			// Set before InitializeComponent so the {Binding Project} in the XAML resolves against
			// this control itself.
			DataContext = this;

			SortByCmd = new GenericCommand(SortByCmdExecuted);
			SortDirectionCmd = new GenericCommand(SortDirectionCmdExecuted);

			InitializeComponent();
		}

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Called when [property changed].
		/// </summary>
		/// <param name="propertyName">Name of the property.</param>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Gets the Controller.
		/// </summary>
		/// <value>
		/// The Controller.
		/// </value>
		public RenderDialogController Controller
		{
			get;
			private set;
		}

		/// <summary>
		/// Passes through to the injected controller's settings; it is null until InjectController
		/// runs, and every reader below goes through it.
		/// </summary>
		public RenderSettings RenderSettings
		{
			get
			{
				return Controller?.RenderSettings;
			}
		}

		/// <summary>
		/// Gets the <see cref="RenderProject" /> for the title bar.
		/// </summary>
		/// <value>
		/// The project.
		/// </value>
		public String Project
		{
			get
			{
				// Has no setter and raises nothing of its own, so OnControllerChanged announces it
				// by name to make the bound label re-read it.
				return RenderSettings?.Project?.Name;
			}
		}

		/// <summary>
		/// Sorts the by.
		/// </summary>
		/// <value>
		/// The sort by.
		/// </value>
		public ICommand SortByCmd {
			get;
		}

		/// <summary>
		/// Sets the sort direction.
		/// </summary>
		/// <value>
		/// The sort direction command.
		/// </value>
		public ICommand SortDirectionCmd {
			get;
		}

		/// <summary>
		/// Handles the SortByCmd command execution.
		/// </summary>
		/// <param name="parameter">The sort member parameter.</param>
		/// <exception cref="ArgumentException">SortByCmd executed without a valid parameter.</exception>
		private void SortByCmdExecuted(object parameter)
		{
			// Only a string parameter naming the member to sort by is accepted; any other
			// parameter, including none, throws.
			if (parameter != null && parameter is String)
			{
				String member = parameter as String;
				SortBy(member);
			} else {
				throw new ArgumentException("SortByCmd executed without a valid parameter.");
			}
		}

		/// <summary>
		/// Handles the SortDirectionCmd command execution.
		/// </summary>
		/// <param name="parameter">The sort direction parameter.</param>
		/// <exception cref="ArgumentException">SortDirectionCmd executed without a valid parameter.</exception>
		private void SortDirectionCmdExecuted(object parameter)
		{
			// The parameter must be a boxed ListSortDirection; anything else throws.
			if (parameter != null && parameter is ListSortDirection)
			{
				ListSortDirection direction = (ListSortDirection)parameter;
				SortDirection(direction);
			} else {
				throw new ArgumentException("SortDirectionCmd executed without a valid parameter.");
			}
		}

		/// <summary>
		/// Sorts the list.
		/// </summary>
		/// <param name="member">The member.</param>
		private void SortBy(String member)
		{
			// A fresh SortSettings replaces the old one, changing only the member and keeping the
			// current direction; both sort helpers dereference Controller, so they rely on
			// InjectController having run.
			Controller.SortSettings = new SortSettings(member, Controller.SortSettings.Direction);
		}

		/// <summary>
		/// Sorts the direction.
		/// </summary>
		/// <param name="direction">The direction.</param>
		private void SortDirection(ListSortDirection direction)
		{
			Controller.SortSettings = new SortSettings(Controller.SortSettings.PropertyName, direction);
		}

		/// <summary>
		/// Can run again with a new controller: the handler is removed from the previous
		/// controller's settings so they stop driving this toolbar, and Controller is assigned
		/// before RenderSettings is read because that property reads through it.
		/// </summary>
		public void InjectController(RenderDialogController controller)
		{
			if (Controller != null)
			{
				Controller.RenderSettings.PropertyChanged -= RenderSettingsPropertyChanged;
			}
			Controller = controller;
			RenderSettings.PropertyChanged += RenderSettingsPropertyChanged;
			OnPropertyChanged(nameof(Controller));
			// Refreshes the project label and the check marks at once, so the toolbar matches the
			// new controller without waiting for a change event.
			OnControllerChanged();
		}

		private void ControllerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			OnControllerChanged();
		}

		private void RenderSettingsPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			// Only a ListViewStyle change touches the menu; other settings changes are ignored.
			if (args.PropertyName == nameof(RenderSettings.ListViewStyle))
			{
				OnListViewChanged();
			}
		}

		private void OnControllerChanged()
		{
			OnPropertyChanged("Project");
			OnListViewChanged();
		}

		private void OnListViewChanged()
		{
			// Exactly one item ends up checked for each of the three known styles; any other value
			// leaves all three unchecked.
			ListView.IsChecked = RenderSettings.ListViewStyle == RenderDialogTemplates.ListViewStyle.List;
			DetailsView.IsChecked = RenderSettings.ListViewStyle == RenderDialogTemplates.ListViewStyle.Detail;
			ThumbnailView.IsChecked = RenderSettings.ListViewStyle == RenderDialogTemplates.ListViewStyle.Thumbnail;
		}

		private void ListViewMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			var item = sender as MenuItem;
			if (item != null)
			{
				// One handler serves all three items and tells them apart by x:Name; a name
				// outside the switch leaves ListViewStyle unchanged.
				switch (item.Name)
				{
					case "ListView":
						RenderSettings.ListViewStyle = RenderDialogTemplates.ListViewStyle.List;
						break;
					case "DetailsView":
						RenderSettings.ListViewStyle = RenderDialogTemplates.ListViewStyle.Detail;
						break;
					case "ThumbnailView":
						RenderSettings.ListViewStyle = RenderDialogTemplates.ListViewStyle.Thumbnail;
						break;
				}
				// The clicked item is checked directly; clearing the other two relies on the
				// settings notification reaching OnListViewChanged.
				item.IsChecked = true;
			}
		}
	}
}
