/*
 * Code-behind for the render window. The window binds to itself, forwards Render, Cancel and
 * Escape to the RenderDialogController, and ties its own lifetime to the controller's Finished
 * event. Closing the window and finishing the controller each unhook the other's handler before
 * acting, so neither path re-enters the other. Tab selection is saved to the controller's
 * DialogSettings only after InitializePersistence is called.
 */
using CalsaVel.Vegas.RenderDialog.Filters;
using CalsaVel.Vegas.RenderDialog.Localization;
using CalsaVel.Vegas.VegasControls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CalsaVel.Vegas.RenderDialog
{
    public partial class RenderDialog : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the TabTreeView's own collection, so pages added here appear in the view.
        /// </summary>
        public ObservableCollection<TabTreePage> Tabs { get { return TabView.Tabs; } }
        public RenderDialogController Controller { get; }
        string _renderButtonText = "";
        public string RenderButtonText
        {
            get { return _renderButtonText; }
            set
            {
                // Raises PropertyChanged only on a real change; the Render button's Content binds
                // to this property.
                if (_renderButtonText != value)
                {
                    _renderButtonText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RenderButtonText)));
                }
            }
        }

        public RenderDialog(RenderDialogController controller)
        {
            Controller = controller;
            // DataContext is set before InitializeComponent so that the XAML bindings resolve
            // against this window. Toolbar exists only after InitializeComponent has run.
            DataContext = this;
            InitializeComponent();
            Controller.Finished += HandleFinished;
            Closed += HandleClosed;
            Toolbar.InjectController(Controller);
        }

        public void InitializePersistence()
        {
            // The handler is attached before the stored tab is selected. It writes every later
            // selection back to DialogSettings.SelectedTab.
            TabView.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                if (args.PropertyName == nameof(TabView.SelectedTab))
                {
                    Controller.DialogSettings.SelectedTab = TabView.SelectedTab.Path;
                }
            };
            TabView.SelectTabByPath(Controller.DialogSettings.SelectedTab);
        }

        void HandleClosed(object sender, EventArgs e)
        {
            // Unhooking Finished first keeps HandleFinished from calling Close on a window that is
            // already closed.
            Controller.Finished -= HandleFinished;
            Controller.TriggerFinished();
        }

        void HandleFinished()
        {
            // Unhooking Closed first stops the Close below from calling TriggerFinished again.
            Closed -= HandleClosed;
            Close();
        }

        public void TriggerFinished(object sender, RoutedEventArgs e) => Controller.TriggerFinished();

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape takes the same path as the Cancel button.
                Controller.TriggerFinished();
            }
        }

        private void RenderButton_Click(object sender, RoutedEventArgs e)
        {
            Controller.Render();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => TriggerFinished(sender, e);
    }
}
