/*
 * Builds the export options window. It fills the workflow list from the caller's modes and the
 * version list from the registered versions, then preselects the caller's default mode. The chosen
 * mode drives the description text and the preferred version. When a default output path is given,
 * a path row appears; its text decides whether the version options or a hint are shown, and
 * whether Accept is enabled. Accept packs the mode, version and path into Selection and closes
 * with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using VegasScripts.FcpX;

namespace VegasScripts
{
    /// <summary>
    /// Save dialog with native WPF controls and an explanatory workflow list.
    /// </summary>
    public partial class FcpXmlExportDialog : Window
    {
        /// <summary>
        /// Filter for the browse dialog; a null or empty value falls back to the localized default
        /// filter.
        /// </summary>
        private readonly string fileFilter;
        /// <summary>
        /// Fixed at construction. It is true when the caller passed a non-empty default path, which
        /// decides whether the path row exists, how Accept is labelled and whether a path is
        /// required.
        /// </summary>
        private readonly bool hasPath;

        /// <summary>
        /// Stays null unless Accept succeeds, so callers should read it only after ShowDialog
        /// returns true.
        /// </summary>
        internal FcpXmlExportSelection Selection { get; private set; }

        internal FcpXmlExportDialog(string defaultOutputPath,
                                  string filter,
                                  string title,
                                  FcpXmlCompatibilityMode defaultMode,
                                  IEnumerable<FcpXmlModeItem> modes)
        {
            // Must run before anything else so the named controls exist before they are filled.
            InitializeComponent();

            fileFilter = filter;
            hasPath = !string.IsNullOrEmpty(defaultOutputPath);

            Title = string.IsNullOrEmpty(title)
                ? FcpXmlLocalizedText.Export("UiExportTitle")
                : title;
            PathLabel.Text = FcpXmlLocalizedText.Export("UiOutputFile");
            BrowseButton.Content = FcpXmlLocalizedText.Export("UiBrowse");
            ModeLabel.Text = FcpXmlLocalizedText.Export("UiTargetWorkflow");
            VersionLabel.Text = FcpXmlLocalizedText.Export("UiVersion");
            OptionsHint.Text = FcpXmlLocalizedText.Export("UiOptionsHint");
            // Reads as Export when a file will be written, and as OK when only mode and version
            // are chosen.
            AcceptButton.Content = hasPath
                ? FcpXmlLocalizedText.Export("UiExport")
                : FcpXmlLocalizedText.Export("UiOk");
            CancelActionButton.Content = FcpXmlLocalizedText.Export("UiCancel");

            PathArea.Visibility = hasPath ? Visibility.Visible : Visibility.Collapsed;
            // A null path becomes empty, so later checks and the browse dialog always see a
            // string.
            PathBox.Text = defaultOutputPath ?? string.Empty;

            foreach (FcpXmlModeItem item in modes)
            {
                ModeCombo.Items.Add(item);
            }

            foreach (string version in FcpxmlVersionProfile.RegisteredVersions())
            {
                VersionCombo.Items.Add(version);
            }

            // UpdateSelectedMode is called explicitly afterwards, so the description and version
            // match the initial mode whether or not a selection event fires here.
            ModeCombo.SelectedIndex = GetDefaultIndex(defaultMode);
            UpdateSelectedMode();
            UpdateOptionsVisibility();
        }

        /// <summary>
        /// Returns the index of the first item whose Mode matches, else 0, or -1 when the list is
        /// empty. For example, with modes [A, B], a default of B gives 1 and a default of C gives
        /// 0.
        /// </summary>
        private int GetDefaultIndex(FcpXmlCompatibilityMode mode)
        {
            for (int i = 0; i < ModeCombo.Items.Count; i++)
            {
                FcpXmlModeItem item = ModeCombo.Items[i] as FcpXmlModeItem;
                if (item != null && item.Mode == mode)
                {
                    return i;
                }
            }

            return ModeCombo.Items.Count > 0 ? 0 : -1;
        }

        private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedMode();
        }

        private void UpdateSelectedMode()
        {
            FcpXmlModeItem item = ModeCombo.SelectedItem as FcpXmlModeItem;
            if (item == null)
            {
                return;
            }

            DescriptionText.Text = item.Description;

            // If the mode's preferred version is not among the registered versions, the current
            // version choice is left as it is.
            string preferred = FcpXmlModeSelector.GetDefaultExportVersion(item.Mode);
            int index = VersionCombo.Items.IndexOf(preferred);
            if (index >= 0)
            {
                VersionCombo.SelectedIndex = index;
            }
        }

        private void PathBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateOptionsVisibility();
        }

        private void UpdateOptionsVisibility()
        {
            // Without a path row, the options always show; with one, the selector decides from the
            // current path text.
            bool showOptions = !hasPath || FcpXmlModeSelector.ShouldShowFcpXmlOptions(PathBox.Text);
            OptionsArea.Visibility = showOptions ? Visibility.Visible : Visibility.Collapsed;
            OptionsHint.Visibility = showOptions ? Visibility.Collapsed : Visibility.Visible;
            // With a path row, an empty or whitespace-only path disables Accept.
            AcceptButton.IsEnabled = !hasPath || !string.IsNullOrWhiteSpace(PathBox.Text);
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = string.IsNullOrEmpty(fileFilter) ? FcpXmlLocalizedText.Export("UiFileFilter") : fileFilter;
            dialog.AddExtension = true;
            dialog.DefaultExt = ".fcpxml";
            dialog.CheckPathExists = true;

            // Pre-fills the file name from the current text, and uses its folder only when that
            // folder exists.
            if (!string.IsNullOrEmpty(PathBox.Text))
            {
                dialog.FileName = Path.GetFileName(PathBox.Text);
                string directory = Path.GetDirectoryName(PathBox.Text);
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    dialog.InitialDirectory = directory;
                }
            }

            // ShowDialog returns a nullable bool; cancelling or closing leaves the path text
            // unchanged.
            if (dialog.ShowDialog(this) == true)
            {
                PathBox.Text = dialog.FileName;
            }
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // With no mode selected, the click does nothing and the dialog stays open.
            FcpXmlModeItem item = ModeCombo.SelectedItem as FcpXmlModeItem;
            if (item == null)
            {
                return;
            }

            string outputPath = null;
            if (hasPath)
            {
                // Repeats the enabled-state rule, so a blank path never produces a selection.
                if (string.IsNullOrWhiteSpace(PathBox.Text))
                {
                    return;
                }

                // Without a path row, outputPath stays null in the resulting selection.
                outputPath = FcpXmlModeSelector.EnsureFcpXmlExtension(PathBox.Text);
            }

            string version = VersionCombo.SelectedItem as string;
            // Falls back to the mode's default version when no version is selected.
            if (version == null)
            {
                version = FcpXmlModeSelector.GetDefaultExportVersion(item.Mode);
            }

            Selection = new FcpXmlExportSelection(item.Mode, version, outputPath);
            // Setting DialogResult on a modal window closes it and makes ShowDialog return this
            // value.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
