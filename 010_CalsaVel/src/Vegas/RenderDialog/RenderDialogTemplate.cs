/*
 * Drives the template panel of the render dialog: once a controller is injected, it relays the
 * shared RenderSettings' change events into this control's own bindable properties. On each
 * template change it rebuilds which rows are shown and colours mismatching values red, and it
 * records each new target directory in the recent list. The file-name box pushes its text to the
 * settings only after a 300 ms pause in typing, while token ranges are redrawn as chips on a
 * canvas behind the box on every edit and scroll. The folder and name menus, the browse dialog and
 * clipboard paste all write back into RenderSettings, whose change events then update the view.
 * InjectController has to run before any handler that dereferences RenderSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using CalsaVel.Vegas.RenderDialog.Localization;
using CalsaVel.Vegas.RenderDialog.ValueConverters;
using Path = System.IO.Path;

namespace CalsaVel.Vegas.RenderDialog
{
    /// <summary>
    /// Interaction logic for RenderDialogTemplate.xaml.
    /// </summary>
    public partial class RenderDialogTemplate : UserControl, INotifyPropertyChanged
    {
        // Frozen highlight brushes used for token chips inside the filename box.
        private static readonly Brush s_tokenFill = MakeFrozenBrush(0x50, 0x00, 0x78, 0xD7);
        /// <summary>
        /// Both brushes are static and shared by every chip; freezing them makes them read-only, so
        /// one instance can be reused by many Rectangles.
        /// </summary>
        private static readonly Brush s_tokenStroke = MakeFrozenBrush(0xC8, 0x00, 0x78, 0xD7);

        /// <summary>
        /// Created on first use by FilenameDebounceTimer and reused for every keystroke afterwards.
        /// </summary>
        private DispatcherTimer? _filenameDebounceTimer;

        // Shared dialog controller, set by InjectController.
        private RenderDialogController? _controller;

        /// <summary>
        /// Returns 0 until a controller is injected; RenderSettingsPropertyChanged re-raises the
        /// DiskSpace change so the binding refreshes.
        /// </summary>
        public double DiskSpace
        {
            get
            {
                if (RenderSettings == null)
                    return 0;
                return RenderSettings.DiskSpace;
            }
        }

        public double FileSize
        {
            get
            {
                if (RenderSettings == null)
                    return 0;
                return RenderSettings.FileSize;
            }
        }
        /// <summary>
        /// Default constructor loads resources from XAML file.
        /// </summary>
        public RenderDialogTemplate()
        {
            // Set before InitializeComponent so the XAML bindings resolve against this control;
            // they see a null RenderSettings until InjectController runs.
            DataContext = this;
            InitializeComponent();
            // Listening to its own notifications lets a "RenderSettings" change trigger a full
            // refresh in OnPropertyChanged.
            this.PropertyChanged += OnPropertyChanged;
        }

        // Creates a frozen SolidColorBrush from the raw ARGB bytes.
        private static Brush MakeFrozenBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Horizontal scrolling moves every character rectangle, so the chips are recomputed
            // whenever the TextBox's inner ScrollViewer scrolls.
            m_FileName.AddHandler(ScrollViewer.ScrollChangedEvent,
                new ScrollChangedEventHandler((s, ev) => UpdateFileNameHighlights()));
            UpdateFileNameHighlights();
        }

        // Positions token-chip rectangles over the filename TextBox.
        private void UpdateFileNameHighlights()
        {
            // Old chips are cleared first; otherwise each edit or scroll would stack new
            // rectangles on top of stale ones.
            m_FileNameHighlightCanvas.Children.Clear();
            var text = m_FileName?.Text;
            if (string.IsNullOrEmpty(text))
                return;

            // Each range is a start index and length into the current text, as computed by
            // FilenameTokenHandler.
            foreach (var (start, length) in FilenameTokenHandler.GetTokenRanges(text!))
            {
                var startRect = m_FileName.GetRectFromCharacterIndex(start);
                var endRect = m_FileName.GetRectFromCharacterIndex(start + length);
                // Width is measured from the token's first character edge to the edge just past
                // its last character. For example, Left 10 and Left 40 give a width of 30.
                double width = endRect.Left - startRect.Left;
                // Tokens with no measurable width, or with an empty character rectangle, get no
                // chip.
                if (width <= 0 || startRect.IsEmpty || endRect.IsEmpty)
                    continue;

                // The chip is 2 wider than the token and 2 shorter than the line. Continuing the
                // example, with a line height of 18 it spans Left 9 to 41 and is 16 tall, so it
                // overhangs the text by 1 on each side.
                var chip = new Rectangle
                {
                    Width = width + 2,
                    Height = Math.Max(0, startRect.Height - 2),
                    Fill = s_tokenFill,
                    Stroke = s_tokenStroke,
                    StrokeThickness = 1,
                    RadiusX = 3,
                    RadiusY = 3
                };
                // Offsets of -1 and +1 centre the enlarged, shortened chip over the token's
                // glyphs.
                Canvas.SetLeft(chip, startRect.Left - 1);
                Canvas.SetTop(chip, startRect.Top + 1);
                m_FileNameHighlightCanvas.Children.Add(chip);
            }
        }

        private DispatcherTimer FilenameDebounceTimer
        {
            get
            {
                // A DispatcherTimer raises Tick on the UI thread, so the handler can touch
                // m_FileName directly.
                if (_filenameDebounceTimer == null)
                {
                    _filenameDebounceTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(300)
                    };
                    // Stopping in Tick makes the timer one-shot. Every restart in
                    // m_FileName_TextChanged pushes the deadline back 300 ms, so typing five
                    // characters 100 ms apart causes a single source update.
                    _filenameDebounceTimer.Tick += (s, e) =>
                    {
                        _filenameDebounceTimer.Stop();
                        // The XAML binding uses UpdateSourceTrigger=Explicit, so
                        // RenderSettings.TargetFileNameFormat changes only here.
                        m_FileName?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                    };
                }
                return _filenameDebounceTimer;
            }
        }

        // Token menu entry click: insert at caret.
        private void TokenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Token menu items take their DataContext from the entries in their menu's item
            // source.
            if (sender is FrameworkElement fe &&
                fe.DataContext is FilenameTokenMenuModel.TokenMenuEntry entry)
            {
                InsertTokenAtCursor(entry.Token);
            }
        }

        private void InsertTokenAtCursor(string token)
        {
            if (m_FileName == null) return;
            int caret = m_FileName.CaretIndex;
            string current = m_FileName.Text ?? string.Empty;
            string updated = current.Insert(caret, token);

            // Assigning Text raises TextChanged, which restarts the debounce, so the inserted
            // token reaches RenderSettings 300 ms later like typed text.
            m_FileName.Text = updated;
            // Assigning Text moves the caret, so it is put back just past the token. For example,
            // caret 4 and a 3-character token leave the caret at 7.
            m_FileName.CaretIndex = caret + token.Length;
            m_FileName.Focus();
        }

        
        #region FilePath
        //Method to notify if a property is changed
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Callers in this class always pass the property name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public void InjectController(RenderDialogController controller)
        {
            // Detaches from the previous controller's settings so repeated injection doesn't leave
            // duplicate handlers firing into this control.
            if (_controller != null)
            {
                _controller.RenderSettings.PropertyChanged -= RenderSettingsPropertyChanged;
            }
            _controller = controller;
            // Subscribes before notifying, so any settings change raised during the refresh below
            // is already observed.
            _controller.RenderSettings.PropertyChanged += RenderSettingsPropertyChanged;
            // The "RenderSettings" notification synchronously runs OnPropertyChanged, which
            // performs the initial template refresh.
            NotifyControllerProperties();
        }

        private void RenderSettingsPropertyChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Maps settings property names onto this control's own bindable names, since the XAML
            // binds to DiskSpace, FileSize and ResolutionText on this control.
            switch (args.PropertyName)
            {
                // ResolutionText is computed and not stored, so a template change must re-raise it
                // explicitly.
                case "RenderTemplateItem":
                    RefreshTemplate();
                    NotifyPropertyChanged("ResolutionText");
                    break;
                // Every new target directory, wherever it was set, lands in the recent-directories
                // menu.
                case "TargetDirectory":
                    AddRecentDirectory(RenderSettings.TargetDirectory);
                    break;
                case "DiskSpace":
                    NotifyPropertyChanged("DiskSpace");
                    break;
                case "FileSize":
                    NotifyPropertyChanged("FileSize");
                    break;
                default:
                    break;
            }
        }

        public RenderSettings? RenderSettings
        {
            get
            {
                return _controller?.RenderSettings;
            }
        }

        private void NotifyControllerProperties()
        {
            // The recent lists are raised before RenderSettings because the RenderSettings
            // notification immediately triggers the refresh that reads them.
            NotifyPropertyChanged("RecentDirectories");
            NotifyPropertyChanged("RecentFilenames");
            NotifyPropertyChanged("RenderSettings");
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Runs only once per injection; per-property settings changes go through
            // RenderSettingsPropertyChanged instead.
            if (args.PropertyName == "RenderSettings")
            {
                RefreshTemplate();
                AddRecentDirectory(RenderSettings.TargetDirectory);
                NotifyPropertyChanged("DiskSpace");
                NotifyPropertyChanged("FileSize");
                NotifyPropertyChanged("ResolutionText");
                // Queued at Background priority so the chips are measured after the bindings have
                // pushed the new file-name text and layout has run.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateFileNameHighlights));
            }

        }

        public string ResolutionText
        {
            get
            {
                var converter = new ResolutionStringConverter();
                Resolution resolution = RenderSettings?.RenderTemplateItem?.Resolution ?? Resolution.Invalid;
                // The template's own resolution uses this format; the localized project format
                // replaces it only on the fallback path.
                string culture_format = "{0}x{1}";
                
                // With no template, no template item, or an invalid template resolution, the
                // project's resolution is shown instead.
                if(!resolution.IsValid)
                {
                    resolution = _controller?.ProjectResolution ?? Resolution.Invalid;
                    culture_format = Localization.RenderDialog.ProjectResolutionFormat;
                }
                // The converter always receives the chosen format with a trailing ";" appended.
                culture_format += ";";
                return converter.Convert(resolution, typeof(string), culture_format, CultureInfo.CurrentCulture) as string;
            }
        }

        public ObservableCollection<string>? RecentDirectories
        {
            get
            {
                return _controller?.DialogSettings?.RecentDirectories;
            }
        }

        public ObservableCollection<string>? RecentFilenames
        {
            get
            {
                return _controller?.DialogSettings?.RecentFilenames;
            }
        }

        private void AddRecentDirectory(String directory)
        {
            // A single "_" in a MenuItem header marks an access key and is not displayed, so
            // underscores are doubled. For example, "my_renders" is stored as "my__renders";
            // MenuItem_Click reverses this.
            directory = directory.Replace("_", "__");
            // The list is capped at the host's MaxNumberOfRecentDirectories.
            CollectionHelper.AddToLimitedCollection(RecentDirectories,
                directory, RenderSettings.Vegas.MaxNumberOfRecentDirectories);
        }
        
        public void RefreshTemplate()
        {
            // The whole panel collapses when there is no template; every row is hidden first so
            // nothing from the previous template survives.
            this.Visibility = RenderSettings.RenderTemplateItem != null ? Visibility.Visible : Visibility.Collapsed;
            m_NotesLabel.Visibility = Visibility.Collapsed;
            m_VideoLabel.Visibility = Visibility.Collapsed;
            m_AudioLabel.Visibility = Visibility.Collapsed;
            m_NotesText.Visibility = Visibility.Collapsed;
            m_VideoText.Visibility = Visibility.Collapsed;
            m_AudioText.Visibility = Visibility.Collapsed;
            m_FileSizeLabel.Visibility = Visibility.Collapsed;
            m_FileSize.Visibility = Visibility.Collapsed;
            if (RenderSettings.RenderTemplateItem == null)
                return;
            m_FileSizeLabel.Visibility = Visibility.Visible;
            m_FileSize.Visibility = Visibility.Visible;
            // The type is compared against the localized tab titles, so only these two exact
            // strings enable the video or audio rows.
            if(RenderSettings.RenderTemplateItem.Type == Localization.RenderDialog.VideoTabTitle)
            {
                // A null channel count counts as 0, which hides the audio row for a video
                // template.
                bool hasAudio = RenderSettings.RenderTemplateItem.Channels.GetValueOrDefault() != 0;
                m_VideoLabel.Visibility = Visibility.Visible;
                m_VideoText.Visibility = Visibility.Visible;
                if(hasAudio)
                {
                    m_AudioLabel.Visibility = Visibility.Visible;
                    m_AudioText.Visibility = Visibility.Visible;
                }
                RefreshVideoTextColors();
                RefreshAudioTextColors();
            }
            // Audio-only templates show just the audio row and its colours.
            if (RenderSettings.RenderTemplateItem.Type == Localization.RenderDialog.AudioTabTitle)
            {
                m_AudioLabel.Visibility = Visibility.Visible;
                m_AudioText.Visibility = Visibility.Visible;
                RefreshAudioTextColors();
            }
            // Notes are shown only when they contain non-whitespace text.
            if (!string.IsNullOrWhiteSpace(RenderSettings.RenderTemplateItem.Notes))
            {
                m_NotesLabel.Visibility = Visibility.Visible;
                m_NotesText.Visibility = Visibility.Visible;
            }
        }

        private void RefreshAudioTextColors()
        {
            var textBrush = (SolidColorBrush)Resources["TextColor"];
            var redBrush = (SolidColorBrush)Resources["IconRed"];
            // Each run is reset to the normal brush before the check, because runs keep the
            // previous template's colour otherwise.
            m_SampleRateRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.SampleRate)
                m_SampleRateRun.Foreground = redBrush;
            m_AudioBitDepthRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.AudioBitDepth)
                m_AudioBitDepthRun.Foreground = redBrush;
            m_ChannelsRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.Channels)
                m_ChannelsRun.Foreground = redBrush;
        }
        private void RefreshVideoTextColors()
        {
            var textBrush = (SolidColorBrush)Resources["TextColor"];
            var redBrush = (SolidColorBrush)Resources["IconRed"];
            // Marks a video value red when PropertyMatch reports it differs from the project.
            m_ResolutionRun.Foreground = textBrush;
            if(!RenderSettings.RenderTemplateItem.PropertyMatch.Resolution)
                m_ResolutionRun.Foreground = redBrush;
            m_FrameRateRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.FrameRate)
                m_FrameRateRun.Foreground = redBrush;
            m_RatioRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.Ratio)
                m_RatioRun.Foreground = redBrush;
            m_FiledOrderRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.FieldOrder)
                m_FiledOrderRun.Foreground = redBrush;
            m_PixelAspectRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.PixelRatio)
                m_PixelAspectRun.Foreground = redBrush;
            m_ColorDepthRun.Foreground = textBrush;
            if (!RenderSettings.RenderTemplateItem.PropertyMatch.ColorDepth)
                m_ColorDepthRun.Foreground = redBrush;
        }

        private void m_ResetFileName_Click(object sender, RoutedEventArgs e)
        {
            RenderSettings.ResetTargetFileNameFormat();
        }
        private void m_FileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Stop then Start restarts the 300 ms interval from this keystroke.
            FilenameDebounceTimer.Stop();
            FilenameDebounceTimer.Start();

            UpdateFileNameHighlights();
            // The Reset button appears only while the text differs from the default format,
            // including when the text was set by the binding.
            if (m_FileName.Text == RenderSettings?.DefaultFileNameFormat)
            {
                m_ResetFileName.Visibility = Visibility.Collapsed;
                return;
            }
            m_ResetFileName.Visibility = Visibility.Visible;
        }
        private void PickFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog();
            dialog.InitialDirectory = RenderSettings.TargetDirectory;
            // The resolved file name, not the token format, pre-fills the save dialog.
            dialog.FileName = RenderSettings.ResultingFileNameFormat + RenderSettings.TargetFileExtension;
            string fileTypes = RenderSettings.TargetFileExtension;
            // For an extension of ".mp4" this yields ".MP4 files (*.mp4)|*.mp4|All files
            // (*.*)|*.*".
            dialog.Filter = fileTypes.ToUpperInvariant() + " files (*" + fileTypes + ")|*" + fileTypes + "|All files (*.*)|*.*";
            if(dialog.ShowDialog().GetValueOrDefault())
            {
                // The chosen name replaces the token format without its extension; the extension
                // stays in TargetFileExtension.
                RenderSettings.TargetDirectory = Path.GetDirectoryName(dialog.FileName);
                RenderSettings.TargetFileNameFormat = Path.GetFileNameWithoutExtension(dialog.FileName);
            }
        }
        private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                //Sometimes the clipboard throws ComError from remote. You cannot paste text from it then.
                string text = Clipboard.ContainsText() ? Clipboard.GetText().Trim().Trim('"') : string.Empty;
                // The text is trimmed of whitespace and then of quotes, so a quoted copied path
                // such as "\"C:\\Renders\" " becomes C:\Renders. The directory changes only if it
                // validates.
                if (RenderSettings.ValidateDirectory(text))
                {
                    RenderSettings.TargetDirectory = text;
                }
            }
            catch (ExternalException)
            {
                //Sometimes the clipboard throws ComError from remote. You cannot paste text from it then.
            }
            finally
            {
                // Marking the command handled in every case keeps the read-only path box from
                // running its default paste.
                e.Handled = true;
            }
        }
        private void PasteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                // COMException derives from ExternalException, so clipboard access failures
                // disable paste instead of throwing.
                e.CanExecute = Clipboard.ContainsText();
            }
            catch (ExternalException)
            {
                //Sometimes the clipboard throws ComError from remote. You cannot paste text from it then.
                e.CanExecute = false;
            }
            finally
            {
                e.Handled = true;
            }
        }

        private void m_ProjectFolder_Click(object sender, RoutedEventArgs e)
        {
            // The directory changes only when the project reports a location.
            if(RenderSettings.Project.Location != null)
            {
                RenderSettings.TargetDirectory = RenderSettings.Project.Location;
            }
        }
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            // The header is the underscore-doubled directory string from RecentDirectories.
            string file_path = item!.Header.ToString()!;
            RenderSettings.TargetDirectory = file_path.Replace("__", "_");
        }
        private void About_Click(object sender, RoutedEventArgs e)
        {
            // The owning window's native handle is passed so the renderer's about box belongs to
            // this dialog.
            RenderSettings.RenderTemplateItem.Renderer.ShowAboutBox(new WindowInteropHelper(Window.GetWindow(this)).Handle);
        }
        private void Customize_Click(object sender, RoutedEventArgs e)
        {
            // The hosting window is passed as owner for the customization UI.
            _controller.CustomizeTemplate(Window.GetWindow(this));
        }
        private void Channels_Click(object sender, RoutedEventArgs e)
        {
            _controller.SetupChannels(Window.GetWindow(this));
        }

        private void FilenameMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem? item = sender as MenuItem;
            // Undoes underscore doubling in the header before the name becomes the format.
            string file_name = item!.Header.ToString()!.Replace("__", "_");
            RenderSettings.TargetFileNameFormat = file_name;
        }

        private void m_FileName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input is rejected whole if any character is invalid in a file name, which includes
            // path separators, so folders can't be typed into the name.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                if (e.Text.Contains(c))
                {
                    e.Handled = true;
                    return;
                }
            }
        }
        #endregion
    }
}
