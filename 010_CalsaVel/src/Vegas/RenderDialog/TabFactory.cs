/*
 * Builds the dialog's top-level tab pages and their child tabs, and wires each one to a
 * TabRenderTemplateCollector that provides its template list. The constructor makes one renderer
 * query, filtered and sorted by name, that the video, audio, image, search, favourites and use
 * case tabs all draw from. Most tabs share one RenderDialogContent page, turn the controller's
 * view menu on or off when they are selected, and hide themselves when nothing passes the
 * controller's GlobalFilter. Renderer and use case child tabs that cannot be used are disabled,
 * given a tooltip and moved behind the enabled ones. The recent tab first adds unsaved recently
 * used templates back to the cache, because it only shows items that are already cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CalsaVel.Vegas.RenderDialog.Filters;
using CalsaVel.Vegas.RenderDialog.Localization;
using CalsaVel.Vegas.RenderDialog.RenderTemplateItemFilters;
using CalsaVel.Vegas.VegasControls;
using CalsaVel.Vegas.VegasControls.TabTreePageContent;

namespace CalsaVel.Vegas.RenderDialog
{
    public class TabFactory
    {
        /// <summary>
        /// One icon set is shared by all tabs this factory creates.
        /// </summary>
        private TabIcons TabIcons { get; } = new TabIcons();
        
        private RenderDialogContent _renderDialogContent;
        private RenderDialogController _controller;
        /// <summary>
        /// This holds a deferred LINQ query, not a list, so each enumeration reads
        /// controller.Vegas.Renderers again and applies the filters and sort at that moment.
        /// </summary>
        private IEnumerable<Renderer> _prefilteredRenderers;
        
        /// <summary>
        /// rendererFilter is applied on top of RendererFilterFunctions.IsActiveRenderer; a renderer
        /// must pass both to appear in any tab built from _prefilteredRenderers.
        /// </summary>
        public TabFactory(
            RenderDialogController controller,
            Predicate<Renderer> rendererFilter)
        {
            _controller = controller;
            _prefilteredRenderers = controller.Vegas.Renderers
                .Where((r) => RendererFilterFunctions.IsActiveRenderer(r) && rendererFilter(r));
            // Sorting on the lowercased name makes the order case-insensitive; for example "avi"
            // comes before "MP4" even though the name is written in lower case.
            _prefilteredRenderers = _prefilteredRenderers.OrderBy((r) => r.Name.ToLower());
            
            // This single content page is reused as ContentPage by every tab except the use case
            // parent tab.
            _renderDialogContent = new RenderDialogContent(_controller);
        }

        private FrameworkElement CreateTitleTabContent(string title)
        {
            return new TitleContent()
            {
                Title = title,
            };
        }
        
        /// <summary>
        /// The handler is added to Selected and never removed, so the menu is shown each time this
        /// tab is selected.
        /// </summary>
        private void EnableViewMenuFor(TabTreePage tab)
        {
            tab.Selected += () => { _controller.ShowViewMenu = true; };
        }
        
        /// <summary>
        /// This is the counterpart of EnableViewMenuFor; it hides the view menu when the tab is
        /// selected.
        /// </summary>
        private void DisableViewMenuFor(TabTreePage tab)
        {
            tab.Selected += () => { _controller.ShowViewMenu = false; };
        }

        /// <summary>
        /// Disabling also sets the tooltip, so a disabled renderer or use case tab always shows why
        /// it cannot be used.
        /// </summary>
        private void Disable(TabTreePage tab)
        {
            tab.IsEnabled = false;
            tab.ToolTip = Localization.RenderDialog.DisabledRendererToolTip;
        }

        /// <summary>
        /// Builds the child tab for a single renderer; its collector covers only that renderer and
        /// uses no tab filter, so visibility depends on the GlobalFilter alone.
        /// </summary>
        private TabTreePage CreateRendererTabPage(Renderer renderer)
        {
            // The renderer's ClassID string is used as the tab's identifier, while its display
            // name is shown as the title.
            var tab = new TabTreePage(renderer.ClassID.ToString())
            {
                Icon = TabIcons.Video,
                Content = CreateTitleTabContent(renderer.Name),
                ContentPage = _renderDialogContent
            };

            // In demo mode, renderers not allowed in demo are disabled, but their templates are
            // still collected.
            if (_controller.Vegas.IsDemoMode && !RendererFilterFunctions.IsAllowedInDemo(renderer))
            {
                Disable(tab); 
            }

            // The collector starts with a one-element renderer list, so RendererTemplatesChanged
            // events for other renderers are ignored.
            var tabRenderTemplateCollector = new TabRenderTemplateCollector(_controller.RenderTemplateItemCache, tab,
                new List<Renderer> {renderer} );
            tabRenderTemplateCollector.ConnectTo(_controller);
            
            EnableViewMenuFor(tab);
            // Visibility is checked right away and again whenever the global filter, the tab's
            // selection or the template list changes.
            tabRenderTemplateCollector.EnableHideIfEmpty(_controller.GlobalFilter);
            return tab;
        }
        
        // This tab shows the search result of the globally applied filters.
        
        public TabTreePage CreateSearchFilterTab()
        {
            // The search filter is this tab's own filter, separate from the GlobalFilter; it
            // starts from the search text saved in DialogSettings.
            var filter = new SearchTextFilter() { IsActive = true };
            filter.SearchText = _controller.DialogSettings.SearchText;
            // Every change of the search text is written back to DialogSettings, so the text is
            // kept for later.
            filter.FilterChanged += () =>
            {
                _controller.DialogSettings.SearchText = filter.SearchText;
            };
            var content = new TextBoxContent()
            {
                Placeholder = Localization.RenderDialog.SearchTabPlaceholder,
                Text = filter.SearchText
            };
            // Typing updates the filter; the filter's FilterChanged then stores the text and, once
            // the collector is connected, the tab filter passed to the controller takes effect.
            content.TextChanged += (string text) => filter.SearchText = text;
            
            // The search tab never calls EnableHideIfEmpty, so it stays visible even when no
            // template matches.
            var tab = new TabTreePage("SEARCH")
            {
                Icon = TabIcons.Search,
                Content = content,
                ContextMenu = content.ContextMenu,
                ContentPage = _renderDialogContent
            };

            EnableViewMenuFor(tab);
            
            // The collector runs over all prefiltered renderers and applies the search filter as
            // the tab filter.
            var tabRenderTemplateCollector = new TabRenderTemplateCollector(_controller.RenderTemplateItemCache, tab, _prefilteredRenderers, filter);
            tabRenderTemplateCollector.ConnectTo(_controller);

            return tab;
        }
        
        // This Tab shows an overview of cached render templates, which are enabled with the GlobalFilters.

        public bool HasRecentTemplates()
        {
            // Callers can use this to skip CreateRecentTab when no template has been used yet.
            return _controller.DialogSettings.RecentlyUsedRenderTemplates.Count > 0;
        }
        
        /// <summary>
        /// The recent tab shows only items already in RenderTemplateItemCache whose ID is listed in
        /// RecentlyUsedRenderTemplates.
        /// </summary>
        public TabTreePage CreateRecentTab()
        {
            // This has to run before the cache is read below, or recently used templates that were
            // never saved would be missing from the tab.
            RestoreUnsavedCustomRenderTemplates();

            var content = Localization.RenderDialog.RecentTabTitle;
            FrameworkElement tabTitle = CreateTitleTabContent(content);
            var tab = new TabTreePage("RECENT")
            {
                Icon = TabIcons.Recent,
                Content = tabTitle,
                ContextMenu = tabTitle.ContextMenu,
                ContentPage = _renderDialogContent
            };
            EnableViewMenuFor(tab);

            // Contains runs on RecentlyUsedRenderTemplates for every cached item, matching on the
            // item's string ID.
            Func<IRenderTemplateItem, bool> isInRecent = (item) => _controller.DialogSettings.RecentlyUsedRenderTemplates.Contains(item.ID);
            // This Where is lazy, but the collector below copies it into an ObservableCollection
            // at once, so the tab shows a snapshot of the cache at this moment.
            var items = _controller.RenderTemplateItemCache.CachedItems().Where(isInRecent);

            // The prefilled constructor keeps no renderer list, so this tab is not rebuilt when
            // renderer templates change; it is only shown again and its visibility checked.
            var tabRenderTemplateCollector = new TabRenderTemplateCollector(tab, items);
            tabRenderTemplateCollector.ConnectTo(_controller);
            tabRenderTemplateCollector.EnableHideIfEmpty(_controller.GlobalFilter);

            return tab;
        }

        /// <summary>
        /// Each unsaved entry is keyed by an ID of the form rendererGuid.templateGuid; only entries
        /// not yet in the cache are rebuilt from their stored data.
        /// </summary>
        private void RestoreUnsavedCustomRenderTemplates()
        {
            foreach ((string templateId, var data) in _controller.DialogSettings.UnsavedRecentlyUsedRenderTemplates)
            {
                // Any on CachedItems is evaluated again for each entry, so an item cached by an
                // earlier iteration is found when its ID appears again.
                if (!_controller.RenderTemplateItemCache.CachedItems().Any(item => item.ID == templateId))
                {
                    // Note: This has to be  fast as TabFactory typically is triggered
                    // when the dialog becomes visible, then no cached items are present.
                    // But the unsaved templates were removed in the dialog initialization.
                    // Solution: Create the render templates, put it into the cache.
                    var parts = templateId.Split('.');
                    // Only the first two dot-separated parts are read; an ID without a dot, or
                    // with a part that is not a GUID, throws here.
                    var rendererGuid = Guid.Parse(parts[0]);
                    var templateGuid = Guid.Parse(parts[1]);
                    // The renderer is looked up among all renderers, not only the prefiltered
                    // ones.
                    var renderer = _controller.Vegas.Renderers.FirstOrDefault(r => r.ClassID == rendererGuid);
                    // An entry whose renderer no longer exists is skipped without error.
                    if (renderer != null)
                    {
                        var template = renderer.CreateRenderTemplate(data);
                        // RequestFor is called for its side effect of putting the new template
                        // into the cache; the returned item is not needed here.
                        _controller.RenderTemplateItemCache.RequestFor(renderer, template);
                    }
                }
            }
        }
        
        // Usecases related

        public TabTreePage CreateUsecaseTab()
        {
            // The use case parent tab shows a UsecasePage instead of the shared content page, and
            // selecting it hides the view menu.
            var content = Localization.RenderDialog.UsecaseTabTitle;
            var usecaseDialogContent = new UsecasePage(_controller);

            var tab = new TabTreePage("USECASE")
            {
                Icon = TabIcons.Usecase,
                Content = CreateTitleTabContent(content),
                ContentPage = usecaseDialogContent
            };
            
            DisableViewMenuFor(tab);
            
            // The parent collector covers all prefiltered renderers with no tab filter, so the tab
            // hides only when no template passes the GlobalFilter.
            var tabRenderTemplateCollector = new TabRenderTemplateCollector(_controller.RenderTemplateItemCache, tab, _prefilteredRenderers);
            tabRenderTemplateCollector.ConnectTo(_controller);
            
            tabRenderTemplateCollector.EnableHideIfEmpty(_controller.GlobalFilter);
            
            // The parent collector is given to the UsecasePage, which can use it to hide entries.
            usecaseDialogContent.EnableHideEmptyEntries(tabRenderTemplateCollector);
            
            foreach (var usecase in Usecases.Collection)
            {
                var childTab = new TabTreePage(usecase.Title)
                {
                    Icon = usecase.Icon,
                    Content = CreateTitleTabContent(usecase.Title),
                    ContentPage = _renderDialogContent,
                };
                
                EnableViewMenuFor(childTab);
                
                // Each child collector applies its use case's ListFilter as the tab filter; the
                // parent collector above gets no filter.
                var childRenderTemplateCollector = new TabRenderTemplateCollector(_controller.RenderTemplateItemCache, childTab, _prefilteredRenderers, usecase.Filter.ListFilter);
                childRenderTemplateCollector.ConnectTo(_controller);
                childRenderTemplateCollector.EnableHideIfEmpty(_controller.GlobalFilter);
                // childRenderTemplateCollector refreshes template list when usecase filter changes.
                // If we don't do that already here instead of the Selected event of the parent tab further below,
                // the filters will not be initialized correctly and the evaluation of contained templates fail.
                
                childTab.IsEnabled = childRenderTemplateCollector.HasPotentiallyEnabledTemplate();
                // A use case with no enabled template that passes its filter is disabled and given
                // the disabled-renderer tooltip.
                if (!childRenderTemplateCollector.HasPotentiallyEnabledTemplate())
                {
                    Disable(childTab);
                }
                
                
                // Child tabs are added in the order of Usecases.Collection and are reordered only
                // by the move below.
                tab.Tabs.Add(childTab);
            }
            
            // Disabled use cases go behind the enabled ones.
            BringDisabledToTheEnd(tab.Tabs);

            return tab;
        }

        /// <summary>
        /// Moves every disabled tab to the end and keeps the relative order of both groups.
        /// </summary>
        private void BringDisabledToTheEnd(System.Collections.ObjectModel.ObservableCollection<TabTreePage> tabs)
        {
            // ToList takes a snapshot first, because the loop below changes the collection it
            // would otherwise be enumerating.
            var disabledTabs = tabs.Where((tab) => !tab.IsEnabled).ToList();
            foreach (var disabledTab in disabledTabs)
            {
                // Each move sends a tab to the last position; for example, with A (disabled), B, C
                // (disabled), D, moving A gives B C D A and moving C gives B D A C.
                tabs.Move(tabs.IndexOf(disabledTab), tabs.Count - 1);
            }
        }

        // This tab contains a sub tab for each video render-plugin (ordered by name).
        // Each renderer-tab shows the templates, which are available through this render.
        public TabTreePage CreateVideoTab()
        {
            var tabName = Localization.RenderDialog.VideoTabTitle;
            var tab = new TabTreePage("VIDEO")
            {
                Icon = TabIcons.Video,
                Content = CreateTitleTabContent(tabName),
                ContentPage = _renderDialogContent,
            };

            EnableViewMenuFor(tab);
            
            // This is a deferred query over the already-filtered renderers, so the child tabs and
            // the parent collector below each enumerate it separately.
            var videoRenderers = _prefilteredRenderers.Where(RendererFilterFunctions.IsVideoRenderer);
            
            foreach (var renderer in videoRenderers)
            {
                var renderTab = CreateRendererTabPage(renderer);
                tab.Tabs.Add(renderTab);
            }
            // Renderer tabs disabled for demo mode are moved behind the usable ones, and both
            // groups keep their name order.
            BringDisabledToTheEnd(tab.Tabs);
            
            // The parent collector covers every video renderer, so the parent tab stays visible as
            // long as any video template passes the GlobalFilter.
            var tabRenderTemplateCollector = new TabRenderTemplateCollector(_controller.RenderTemplateItemCache, tab, videoRenderers);
            tabRenderTemplateCollector.ConnectTo(_controller);
            
            tabRenderTemplateCollector.EnableHideIfEmpty(_controller.GlobalFilter);
            
            return tab;
        }
        

        /// <summary>
        /// Callers must check this before CreateImageTab, which throws when no image renderer is
        /// present.
        /// </summary>
        public bool HasImageRenderer()
        {
            return _prefilteredRenderers.Any((r) => RendererFilterFunctions.IsImageRenderer(r));
        }
        
        // This tab contains the image renderers.
        public TabTreePage CreateImageTab()
        {
            // First throws InvalidOperationException when no prefiltered renderer is an image
            // renderer; when there are several, only the first by name is used.
            Renderer imageRenderer = _prefilteredRenderers
                .First((r) => RendererFilterFunctions.IsImageRenderer(r));

            return CreateRendererTabPage(imageRenderer);
        }

        public TabTreePage CreateAudioTab()
        {
            var tabName = Localization.RenderDialog.AudioTabTitle;
            var tab = new TabTreePage("AUDIO")
            {
                Icon = TabIcons.Audio,
                Content = CreateTitleTabContent(tabName),
                ContentPage = _renderDialogContent
            };

            // The audio tab works like the video tab, with audio renderers in place of video
            // renderers.
            var audioRenderers = _prefilteredRenderers.Where(RendererFilterFunctions.IsAudioRenderer);

            EnableViewMenuFor(tab);

            foreach (var renderer in audioRenderers)
            {
                var renderTab = CreateRendererTabPage(renderer);
                tab.Tabs.Add(renderTab);
            }
            BringDisabledToTheEnd(tab.Tabs);
            
            // The parent collector spans all audio renderers, so the tab hides only when none of
            // their templates passes the GlobalFilter.
            var tabRenderTemplateCollector = new TabRenderTemplateCollector(_controller.RenderTemplateItemCache, tab, audioRenderers);
            tabRenderTemplateCollector.ConnectTo(_controller);
            
            tabRenderTemplateCollector.EnableHideIfEmpty(_controller.GlobalFilter);
            
            return tab;
        }

        public TabTreePage CreateFavoritesTab()
        {
            var tabName = Localization.RenderDialog.FavoritesTabTitle;

            var tab = new TabTreePage("FAVORITES")
            {
                Icon = TabIcons.Favorites,
                Content = CreateTitleTabContent(tabName),
                ContentPage = _renderDialogContent
            };

            // The favourites filter is always active and passes only items whose IsFavorite is
            // true.
            IFilter<IRenderTemplateItem> filter = new Filter<IRenderTemplateItem>((item) => item.IsFavorite) { IsActive = true };

            EnableViewMenuFor(tab);

            var tabRenderTemplateCollector = new TabRenderTemplateCollector(_controller.RenderTemplateItemCache, tab, _prefilteredRenderers, filter);
            tabRenderTemplateCollector.ConnectTo(_controller);

            tabRenderTemplateCollector.EnableHideIfEmpty(_controller.GlobalFilter);
            // Without this, adding or removing a favourite would not change the tab's visibility,
            // because IsFavorite is not part of any FilterChanged.
            tabRenderTemplateCollector.EnableTriggerVisibilityRefreshOnFavoritesChanged();

            return tab;
        }
    }
}
