/*
 * Holds the export dialog's state for one project as bindable properties: the selected template,
 * the output folder, the file-name pattern and the path built from them, free space, a size
 * estimate and the list zoom. The instance listens to its own PropertyChanged and to the shared
 * RenderOptions, so one change raises notifications for every property derived from it. Validate
 * checks demo limits, the folder and overwriting. FillRenderArgs then copies the state into
 * RenderArgs and clears options the renderer or project cannot use.
 */
using CalsaVel.Vegas.RenderDialog.Localization;
using CalsaVel.Vegas.RenderDialog.ValueConverters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace CalsaVel.Vegas.RenderDialog
{
    public class RenderSettings : INotifyPropertyChanged
    {
        // Attributes
        private RenderDialogSettings _dialogSettings;
        private FilenameTokenHandler _filenameTokenHandler;
        private IRenderTemplateItem m_renderTemplateItem;
        private string _targetDirectory;
        /// <summary>
        /// Seed pattern used when no recent file name exists. It passes through
        /// FilenameTokenMigrator.Retranslate before it is used.
        /// </summary>
        private static readonly string CanonicalDefaultFileNameFormat = "%(time=yyyy-MM-dd) %(name)";
        private string _targetFileNameFormat;
        public AvailableRenderOptions RenderOptionAvailability { get; set; } = new AvailableRenderOptions();

        /// <summary>
        /// When false, Validate skips the folder and overwrite checks, and FillRenderArgs leaves
        /// OutputFile unset.
        /// </summary>
        private bool _outputFileEnabled = true;

        /// <summary>
        /// Both handlers are attached before InitializeDefaults. As a result, the first
        /// TargetDirectory and TargetFileNameFormat assignments already raise the dependent
        /// notifications for DiskSpace, ResultingFileName and ResultingFilePath.
        /// </summary>
        public RenderSettings(VegasWrapper.IVegas vegas, RenderDialogSettings settings)
        {
            Vegas = vegas;
            _dialogSettings = settings;
            _filenameTokenHandler = new FilenameTokenHandler(this);
            PropertyChanged += OnPropertyChanged;
            RenderOptions.PropertyChanged += ForwardRenderOptionsPropertyChanged;
            InitializeDefaults();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Maps each changed property to the properties derived from it. Notifications raised here
        /// re-enter this handler, so chains resolve step by step: TargetFileNameFormat notifies
        /// ResultingFileNameFormat, which notifies ResultingFileName, which notifies
        /// ResultingFilePath. No case notifies its own trigger, so the chain always ends.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(RenderTemplateItem):
                    NotifyPropertyChanged(nameof(AutoReframeButtonText));
                    NotifyPropertyChanged(nameof(ShowAutoReframeOption));
                    NotifyPropertyChanged(nameof(FileSize));
                    NotifyPropertyChanged(nameof(TargetFileExtension));
                    NotifyPropertyChanged(nameof(CanSetupChannels));
                    NotifyPropertyChanged(nameof(ResultingFileName));
                    NotifyPropertyChanged(nameof(ResultingFileNameParts));
                    break;

                case nameof(TargetDirectory):
                    NotifyPropertyChanged(nameof(DiskSpace));
                    NotifyPropertyChanged(nameof(ResultingFileName));
                    NotifyPropertyChanged(nameof(ResultingFilePath));
                    break;

                case nameof(TargetFileNameFormat):
                    NotifyPropertyChanged(nameof(ResultingFileNameFormat));
                    break;

                case nameof(ResultingFileNameFormat):
                    NotifyPropertyChanged(nameof(ResultingFileName));
                    NotifyPropertyChanged(nameof(ResultingFileNameParts));
                    NotifyPropertyChanged(nameof(HasValidFileNameCommands));
                    break;

                case nameof(TargetFileExtension):
                    NotifyPropertyChanged(nameof(ResultingFileName));
                    NotifyPropertyChanged(nameof(ResultingFilePath));
                    break;

                case nameof(ResultingFileName):
                    NotifyPropertyChanged(nameof(ResultingFilePath));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// RenderOptions lives in the shared dialog settings. Only the two options that feed
        /// FileSize and CanSetupChannels are forwarded.
        /// </summary>
        private void ForwardRenderOptionsPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(RenderOptions.UseLoopRegion):
                    NotifyPropertyChanged(nameof(FileSize));
                    break;

                case nameof(RenderOptions.UseChannelMapping):
                    NotifyPropertyChanged(nameof(CanSetupChannels));
                    break;

                default:
                    break;
            }
        }

        private void InitializeDefaults()
        {
            ResetTargetDirectory();
            InitializeFileNameFormat();
        }

        /// <summary>
        /// Adds the canonical default to the persisted list when it is empty, so First() always has
        /// an entry. It then uses that first entry, retranslated and with every "__" collapsed to
        /// "_".
        /// </summary>
        private void InitializeFileNameFormat()
        {
            if (_dialogSettings.RecentFilenames.Count == 0)
            {
                _dialogSettings.RecentFilenames.Add(CanonicalDefaultFileNameFormat);
            }
            var compat = FilenameTokenMigrator.Retranslate(_dialogSettings.RecentFilenames.First());
            TargetFileNameFormat = compat.Replace("__", "_");
        }

        // Helpers
        public VegasWrapper.IVegas Vegas { get; }
        public VegasWrapper.IProject Project => Vegas.Project;

        public IRenderTemplateItem RenderTemplateItem
        {
            get => m_renderTemplateItem;
            set
            {
                if (m_renderTemplateItem != value)
                {
                    m_renderTemplateItem = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool CanSetupChannels =>
            RenderTemplateItem?.Renderer.SupportsMultichannel == true && RenderOptions.UseChannelMapping;

        /// <summary>
        /// Shown only when three things hold: the option is available, the template's PropertyMatch
        /// reports a ratio mismatch (a null template or match gives false), and
        /// Vegas.HasAutoReframeFx returns false.
        /// </summary>
        public bool ShowAutoReframeOption =>
            RenderOptionAvailability.UseAutoReframe
            && (RenderTemplateItem?.PropertyMatch?.Ratio == false)
            && !Vegas.HasAutoReframeFx();



        /// <summary>
        /// Passes the project's frame size with its pixel aspect, and the template's Ratio, through
        /// AspectRatioStringConverter into the localized label. With no template, the converter
        /// receives null.
        /// </summary>
        public string AutoReframeButtonText
        {
            get
            {
                var ratioConverter = new AspectRatioStringConverter();
                var projectRatio = new AspectRatio(Project.Video.Width, Project.Video.Height, Project.Video.PixelAspectRatio);
                var projectRatioText = ratioConverter.Convert(projectRatio, typeof(string), null, System.Globalization.CultureInfo.CurrentUICulture);
                var templateRatioText = ratioConverter.Convert(RenderTemplateItem?.Ratio, typeof(string), null, System.Globalization.CultureInfo.CurrentUICulture);

                return string.Format(Localization.RenderOptions.UseAutoReframe, projectRatioText, templateRatioText);
            }
        }

        // Target directory
        public string TargetDirectory
        {
            get => _targetDirectory;
            set
            {
                // Trailing slashes are stripped because ResultingFilePath adds its own backslash:
                // "C:\Renders\" becomes "C:\Renders", and null becomes an empty string.
                value = (value ?? "").TrimEnd('\\', '/');
                if (_targetDirectory != value)
                {
                    _targetDirectory = value;
                    NotifyPropertyChanged();
                }
            }
        }
        /// <summary>
        /// Accepts a pasted path with surrounding spaces or quotes. On failure it shows the
        /// invalid-folder dialog itself, so callers only need the returned flag.
        /// </summary>
        public bool ValidateDirectory(string directory)
        {
            directory = (directory ?? "").Trim().Trim('"');
            var directoryValid = Directory.Exists(directory);
            if (!directoryValid)
            {
                Vegas.OpenInfoDialog(ErrorDialog.InvalidFolder.Caption,
                      string.Format(ErrorDialog.InvalidFolder.Message, directory),
                      false, false);
            }
            return directoryValid;
        }

        public void ResetTargetDirectory()
        {
            string additionalDirectory;
            // Reading Project.RenderPath can throw. Any exception falls back to the user's
            // Personal (Documents) folder.
            try { additionalDirectory = Project.RenderPath; }
            catch { additionalDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
            TargetDirectory = additionalDirectory;
        }

        public RenderOptions RenderOptions => _dialogSettings.RenderOptions;

        public bool OutputFileEnabled
        {
            get => _outputFileEnabled;
            set
            {
                if (_outputFileEnabled != value)
                {
                    _outputFileEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        // File name format
        public string DefaultFileNameFormat =>
            FilenameTokenMigrator.Retranslate(CanonicalDefaultFileNameFormat);

        public string TargetFileNameFormat
        {
            get => _targetFileNameFormat;
            set
            {
                if (_targetFileNameFormat != value)
                {
                    // Invalid file-name characters are removed by splitting on them and joining
                    // the pieces, so "a:b?c" becomes "abc". Backslash and slash are among them, so
                    // the pattern cannot name a subfolder.
                    var invalid = Path.GetInvalidFileNameChars();
                    value = string.Join("", value.Split(invalid));
                    _targetFileNameFormat = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string TargetFileExtension => "." + RenderTemplateItem?.Container;

        /// <summary>
        /// An empty pattern falls back to the retranslated default.
        /// </summary>
        public string ResultingFileNameFormat
        {
            get
            {
                if (!string.IsNullOrEmpty(TargetFileNameFormat))
                {
                    return TargetFileNameFormat;
                }
                return DefaultFileNameFormat;
            }
        }

        public string ResultingFileName =>
            _filenameTokenHandler.Process(ResultingFileNameFormat);

        public bool HasValidFileNameCommands =>
            !string.IsNullOrEmpty(ResultingFileNameFormat) && _filenameTokenHandler.HasValidCommand(ResultingFileNameFormat);

        public IList<FilenameRunPart> ResultingFileNameParts =>
            _filenameTokenHandler.ProcessWithHighlighting(ResultingFileNameFormat);
        public string ResultingFilePath =>
            TargetDirectory + "\\" + ResultingFileName + TargetFileExtension;

        public void ResetTargetFileNameFormat()
        {
            TargetFileNameFormat = this.DefaultFileNameFormat;
        }

        // size math stuff
        public double DiskSpace
        {
            get
            {
                // DriveInfo takes the drive of the folder path. An empty or unusable path throws,
                // and any exception reports 0 bytes free.
                try
                {
                    DriveInfo info = new DriveInfo(TargetDirectory);
                    return info.AvailableFreeSpace;
                }
                catch { }
                return 0;
            }
        }

        public double FileSize
        {
            get
            {
                // A missing template or bitrate counts as zero. The loop region length is used
                // only when the option is on and a loop region exists. Example: 7,000,000 +
                // 1,000,000 bps over a length of 60000 gives 8,000,000 × 60000 × 0.001 / 8 =
                // 60,000,000.
                double bitsPerSecond = (RenderTemplateItem?.Videobps ?? 0) + (RenderTemplateItem?.Audiobps ?? 0);
                double length = RenderOptions.UseLoopRegion && Vegas.HasLoopRegion
                     ? Vegas.LoopRegionLength : Project.Length;

                return (bitsPerSecond * length) * 0.001 / 8;
            }
        }

        // Zoom
        public int ZoomLevel
        {
            get => _dialogSettings.ZoomLevel;
            set
            {
                // Clamped to 0–10, so 15 stores 10 and -3 stores 0. ListViewStyle is notified too
                // because it is derived from the level.
                value = Math.Max(0, Math.Min(value, 10));
                if (ZoomLevel != value)
                {
                    _dialogSettings.ZoomLevel = value;
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(ListViewStyle));
                }
            }
        }

        /// <summary>
        /// Level 0 is List, 1 is Detail, and anything from 2 up is Thumbnail. The setter changes
        /// the level only when the style differs, so choosing Thumbnail at level 7 keeps 7.
        /// </summary>
        public RenderDialogTemplates.ListViewStyle ListViewStyle
        {
            get
            {
                switch (ZoomLevel)
                {
                    case 0: return RenderDialogTemplates.ListViewStyle.List;
                    case 1: return RenderDialogTemplates.ListViewStyle.Detail;
                    default: break;
                }
                return RenderDialogTemplates.ListViewStyle.Thumbnail;
            }
            set
            {
                if (ListViewStyle != value)
                {
                    switch (value)
                    {
                        case RenderDialogTemplates.ListViewStyle.List: ZoomLevel = 0; break;
                        case RenderDialogTemplates.ListViewStyle.Detail: ZoomLevel = 1; break;
                        case RenderDialogTemplates.ListViewStyle.Thumbnail: ZoomLevel = 2; break;
                        default: break;
                    }
                }
            }
        }


        //Misc

        public bool Validate()
        {
            // Checks run in order and stop at the first failure: the demo-mode template
            // restriction, then the folder, then an existing output file. When that file exists
            // and the overwrite prompt returns false, the export is cancelled. Each failing check
            // has already shown its own dialog.
            if (Vegas.IsDemoMode && !UsecaseFilters.FilterForDemo(RenderTemplateItem))
            {
                Vegas.OpenInfoDialog(ErrorDialog.DemoRestriction.Caption, ErrorDialog.DemoRestriction.Message, false, false);
                return false;
            }

            if (OutputFileEnabled && !ValidateDirectory(TargetDirectory))
            {
                return false;
            }

            if (OutputFileEnabled && File.Exists(ResultingFilePath))
            {
                if (!Vegas.OpenInfoDialog(ErrorDialog.FileExists.Caption,
                   string.Format(ErrorDialog.FileExists.Message, ResultingFilePath),
                   true, true))
                {
                    return false;
                }
            }
            return true;
        }

        public void FillRenderArgs(RenderArgs renderArgs)
        {
            if (OutputFileEnabled)
                renderArgs.OutputFile = ResultingFilePath;

            renderArgs.RenderTemplate = RenderTemplateItem.RenderTemplate;
            renderArgs.WaitForIdle = false;
            renderArgs.ShowOpenButtonsOnComplete = true;
            renderArgs.CancelRender = false;
            RenderOptions.FillRenderArgs(renderArgs);
            // Must run after RenderOptions.FillRenderArgs, so the capability masks apply to the
            // user's choices instead of being overwritten by them.
            AdjustRenderArgs(renderArgs);
        }

        /// <summary>
        /// Each flag is ANDed with a project or renderer capability, so it can only be cleared,
        /// never set. For example, a requested selection render with no loop region becomes false.
        /// </summary>
        private void AdjustRenderArgs(RenderArgs renderArgs)
        {
            renderArgs.UseSelection &= Vegas.HasLoopRegion;
            renderArgs.UseProjectRotation &= Project.Video.HasOutputRotation;
            renderArgs.UseChannelMapping &= RenderTemplateItem.Renderer.SupportsMultichannel;
            renderArgs.SaveProjectPathLink &= RenderTemplateItem.Renderer.SupportsLinkedProject;
            renderArgs.IncludeMarkers &= RenderTemplateItem.Renderer.SupportsMarkers;
        }
    }
}
