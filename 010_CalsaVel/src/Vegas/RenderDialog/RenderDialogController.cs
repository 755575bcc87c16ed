/*
 * The state behind one render dialog: the host wrapper, the settings of this dialog kind, the
 * RenderSettings being edited, the global filter (kept in step with the saved FilterData), the
 * template item cache, and the list, tab filter and sort order the template view shows. Render
 * validates the settings, records the template and file name as recently used and raises
 * RenderTriggered, then Finished.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CalsaVel.Vegas.RenderDialog.Filters;
using CalsaVel.Vegas.RenderDialog.VegasWrapper;

namespace CalsaVel.Vegas.RenderDialog
{
    /// <summary>Which filter groups the dialog offers.</summary>
    public class FilterAvailability
    {
        public bool Video { get; set; } = true;
        public bool Audio { get; set; } = true;
    }

    public class RenderDialogController : INotifyPropertyChanged
    {
        private ObservableCollection<IRenderTemplateItem> _renderTemplateList = new ObservableCollection<IRenderTemplateItem>();
        private IFilter<IRenderTemplateItem> _renderTemplateTabFilter = new Filter<IRenderTemplateItem>(item => true);
        private bool _showViewMenu = true;

        public RenderDialogController(IVegas vegas, RenderDialogSettings dialogSettings)
        {
            Vegas = vegas;
            DialogSettings = dialogSettings;
            RenderSettings = new RenderSettings(vegas, dialogSettings);
            RenderTemplateItemCache = new RenderTemplateItemCache(vegas.Project);
            GlobalFilter = new RenderTemplateItemFilter();
            GlobalFilter.Restore(dialogSettings.GlobalFilter);
            // Every change of a filter switch is kept in the settings, so the next dialog starts with it.
            GlobalFilter.FilterChanged += () => GlobalFilter.Store(DialogSettings.GlobalFilter);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<RenderSettings> RenderTriggered;
        public event Action<Renderer> RendererTemplatesChanged;
        public event Action Finished;

        public IVegas Vegas { get; }
        public RenderDialogSettings DialogSettings { get; }
        public RenderSettings RenderSettings { get; }
        public RenderTemplateItemFilter GlobalFilter { get; }
        public RenderTemplateItemCache RenderTemplateItemCache { get; }
        public FilterAvailability FilterAvailability { get; } = new FilterAvailability();
        public Func<SessionDialogState> GetSessionState { get; set; }

        public Resolution ProjectResolution => new Resolution(Vegas.Project.Video.Width, Vegas.Project.Video.Height);

        public ObservableCollection<IRenderTemplateItem> RenderTemplateList
        {
            get => _renderTemplateList;
            set { _renderTemplateList = value; NotifyPropertyChanged(); }
        }

        public IFilter<IRenderTemplateItem> RenderTemplateTabFilter
        {
            get => _renderTemplateTabFilter;
            set { _renderTemplateTabFilter = value; NotifyPropertyChanged(); }
        }

        public SortSettings SortSettings
        {
            get => DialogSettings.SortSettings;
            set
            {
                if (DialogSettings.SortSettings != value)
                {
                    DialogSettings.SortSettings = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool ShowViewMenu
        {
            get => _showViewMenu;
            set
            {
                if (_showViewMenu != value)
                {
                    _showViewMenu = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Nothing happens without a template or when validation fails (each failed check has shown
        /// its own dialog). Otherwise the template goes to the front of the recent list, an unsaved
        /// template keeps its data so the recent tab can rebuild it, and the file-name pattern goes
        /// to the front of the recent names in its canonical form.
        /// </summary>
        public void Render()
        {
            var item = RenderSettings.RenderTemplateItem;
            if (item == null || !RenderSettings.Validate())
                return;

            CollectionHelper.AddToLimitedCollection(DialogSettings.RecentlyUsedRenderTemplates, item.ID, Vegas.MaxNumberOfRecentRenderTemplates);
            DialogSettings.UnsavedRecentlyUsedRenderTemplates.RemoveAll(entry => entry.name == item.ID);
            if (!item.IsSaved)
            {
                DialogSettings.UnsavedRecentlyUsedRenderTemplates.Add((item.ID, item.Data));
            }
            DialogSettings.UnsavedRecentlyUsedRenderTemplates.RemoveAll(entry => !DialogSettings.RecentlyUsedRenderTemplates.Contains(entry.name));
            if (!string.IsNullOrEmpty(RenderSettings.TargetFileNameFormat))
            {
                CollectionHelper.AddToLimitedCollection(DialogSettings.RecentFilenames,
                    FilenameTokenMigrator.ToCanonical(RenderSettings.TargetFileNameFormat), Math.Max(1, Vegas.MaxNumberOfRecentDirectories));
            }

            RenderTriggered?.Invoke(RenderSettings);
            TriggerFinished();
        }

        /// <summary>
        /// Picks the preset of a use case: among the listed
        /// templates that pass the global filter and the use case's list filter, the narrower
        /// selection filter if it leaves any, then the closest property match, then the lowest
        /// hardware acceleration type; no match clears the choice.
        /// </summary>
        public void SelectTemplateFor(UsecaseFilter filter)
        {
            var all = RenderTemplateList
                                  .Where(GlobalFilter.Evaluate);

            var primaryTabFilterMatches = all.Where(filter.ListFilter.Evaluate);

            var secondaryTabFilterMatches = primaryTabFilterMatches.Where(filter.AdditionalSelectionFilter.Evaluate);

            // Use secondary tab filter (if exists)
            if (! secondaryTabFilterMatches.Any())
            {
              secondaryTabFilterMatches = primaryTabFilterMatches;
            }

            // Select match with matching properties (shortest difference list)
            if (secondaryTabFilterMatches.Any())
            {
              // Keeps the templates with the lowest MatchDifferenceValue, then among them the lowest
              // HardwareAccelerationType: matches (1, 3) and (1, 1) and (2, 0) give (1, 1).
              uint bestMatchDifferenceValue = secondaryTabFilterMatches.Min(item => item.PropertyMatch.MatchDifferenceValue);

              var minMatchDifferenceFiltered = secondaryTabFilterMatches.
                                    Where(item => item.PropertyMatch.MatchDifferenceValue == bestMatchDifferenceValue);

              HardwareAccelerationType bestHWAccelTypeValue = minMatchDifferenceFiltered.Min(item => item.HardwareAccelerationType);

              var hwCodecFiltered = minMatchDifferenceFiltered.
                                    Where(item => item.HardwareAccelerationType == bestHWAccelTypeValue);

              RenderSettings.RenderTemplateItem = hwCodecFiltered.FirstOrDefault();
            }
            else
            {
              // No template matches, so the current selection is cleared.
              RenderSettings.RenderTemplateItem = null;
            }
        }

        public void TriggerFinished()
        {
            Finished?.Invoke();
        }

        /// <summary>
        /// Takes the template, folder and name kept for this dialog in the session; without a
        /// session template, the most recently used template that is in the cache.
        /// </summary>
        public void RestoreLastUsedRenderTemplate()
        {
            var sessionState = GetSessionState?.Invoke();
            if (sessionState?.Template != null)
            {
                RenderSettings.RenderTemplateItem = RenderTemplateItemCache.CachedItems().FirstOrDefault(item => item.ID == sessionState.Template.ID) ?? sessionState.Template;
            }
            else
            {
                var recentId = DialogSettings.RecentlyUsedRenderTemplates.FirstOrDefault(id => RenderTemplateItemCache.CachedItems().Any(item => item.ID == id));
                RenderSettings.RenderTemplateItem = RenderTemplateItemCache.CachedItems().FirstOrDefault(item => item.ID == recentId);
            }
            if (!string.IsNullOrEmpty(sessionState?.TargetDirectory))
                RenderSettings.TargetDirectory = sessionState.TargetDirectory;
            if (!string.IsNullOrEmpty(sessionState?.TargetFileNameFormat))
                RenderSettings.TargetFileNameFormat = FilenameTokenMigrator.Retranslate(sessionState.TargetFileNameFormat);
        }

        /// <summary>
        /// Opens the host's template editor for the chosen template. An edited template replaces
        /// the choice, and the renderer's lists are rebuilt.
        /// </summary>
        public void CustomizeTemplate(System.Windows.Window owner)
        {
            var item = RenderSettings.RenderTemplateItem;
            if (item == null)
                return;
            var result = Vegas.ShowRenderTemplateEditDialog(OwnerOf(owner), item.Renderer, false,
                RenderSettings.RenderOptions.UseChannelMapping, item.RenderTemplate, out RenderTemplate editedTemplate);
            if (result != DialogResult.OK || editedTemplate == null)
                return;
            RendererTemplatesChanged?.Invoke(item.Renderer);
            RenderSettings.RenderTemplateItem = RenderTemplateItemCache.RequestFor(item.Renderer, editedTemplate);
        }

        public void SetupChannels(System.Windows.Window owner)
        {
            Vegas.Project.ShowMultichannelMappingDialog(OwnerOf(owner));
        }

        private static IWin32Window OwnerOf(System.Windows.Window owner)
        {
            return new NativeWindowHandle(new System.Windows.Interop.WindowInteropHelper(owner).Handle);
        }

        private class NativeWindowHandle : IWin32Window
        {
            public NativeWindowHandle(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; }
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
