/*
 * Collects the render template items of one tab page and passes them to the RenderDialogController
 * when the tab is selected. With renderers it builds its list at once through
 * RenderTemplateItemCache and builds it again whenever the controller reports that one of those
 * renderers changed its templates. With a prefilled list it keeps that list unchanged. Any change
 * that may affect the result (global filter, tab filter, selection, new template list, favourites)
 * is signalled through ResultingTemplatesMayChanged. EnableHideIfEmpty uses that signal to hide
 * the tab when no template passes both the tab filter and the GlobalFilter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CalsaVel.Vegas.RenderDialog.Filters;
using CalsaVel.Vegas.VegasControls;

namespace CalsaVel.Vegas.RenderDialog
{
    /*
     * Collecting RenderTemplates for a TabContentPage according to its configuration:
     * 
     * - List of contained Renderers
     * - Filter to be applied on each RenderTemplate
     *    * Resulting State: Filter can be changed by other components through the FilterChanged Event.
     * - Rule for when to refresh RenderTemplates
     *    * Resulting State: The list of RenderTemplate can be changed by other components through the provided events.
     */
    public class TabRenderTemplateCollector
    {
        /// <summary>
        /// This is raised after each rebuild, on global filter changes, and, once EnableHideIfEmpty
        /// is on, on selection and tab filter changes; the only handler added here recomputes
        /// visibility.
        /// </summary>
        public event Action ResultingTemplatesMayChanged;

        /// <summary>
        /// This stays null for the prefilled constructor, which never collects templates.
        /// </summary>
        private RenderTemplateItemCache _renderTemplateItemCache;
        private TabTreePage _tabTreePage;

        /* IEnumerable<IRenderTemplateItem> - If nothing else is passed */
        private IEnumerable<Renderer> _renderers;
        /* Filter if not passed */
        private IFilter<IRenderTemplateItem> _filter;

        /* The list of RenderTemplate of all Renderers (or for one Renderer), which are enabled with the given filter.
         * This Observable collection is automatically updated, when templates change by configuration or individually.
         */
        public ObservableCollection<IRenderTemplateItem> ObservableTemplates { get; private set; }

        /// <summary>
        /// The list is built before the constructor returns, so ObservableTemplates is never null
        /// for this constructor; a null filter becomes one that accepts every item.
        /// </summary>
        public TabRenderTemplateCollector(RenderTemplateItemCache renderTemplateItemCache, TabTreePage tabTreePage, IEnumerable<Renderer> renderers, IFilter<IRenderTemplateItem> filter = null)
        {
            _renderTemplateItemCache = renderTemplateItemCache;
            _tabTreePage = tabTreePage;
            _renderers = renderers;
            _filter = filter ?? new Filter<IRenderTemplateItem>((t) => true);
            
            // This must run before EnableHideIfEmpty or HasPotentiallyEnabledTemplate, which both
            // enumerate ObservableTemplates.
            RefreshTemplates();
        }
        
        // This constructor is for prefilled list, which are not aswell updated on change.
        public  TabRenderTemplateCollector(TabTreePage tabTreePage, IEnumerable<IRenderTemplateItem> renderTemplates)
        {
            // _renderers stays null here, which makes RefreshTemplates and
            // OnRendererTemplatesChanged do nothing for this collector.
            _tabTreePage = tabTreePage;
            _filter = new Filter<IRenderTemplateItem>((t) => true);

            // The given sequence is enumerated once, here; later changes to its source are not
            // seen.
            ObservableTemplates = new ObservableCollection<IRenderTemplateItem>(renderTemplates);
        }

        /// <summary>
        /// Builds a new collection instead of editing the old one, so anything that still holds the
        /// previous instance, such as controller.RenderTemplateList, has to be given the new one.
        /// </summary>
        private void RefreshTemplates()
        {
            if (_renderers == null)
            {
                // This collectors obtains its own templates. 
                return;
            }
            
            // We basically check every render template of every renderer according the given filter.
            // Nonetheless, we don't create every template (because it may be 10,000 images.)
            // The RenderTemplateItemCache helps with keeping the control elements in memory,
            // The templates itself are created lazily.
            var renderTemplates = CollectTemplates(_renderers);
            // The collection is replaced as a whole; handlers that were added to items of the old
            // collection are not moved over.
            ObservableTemplates = new ObservableCollection<IRenderTemplateItem>(renderTemplates);
            ResultingTemplatesMayChanged?.Invoke();
        }

        // Automatically update the render template list if individual templates or renderers change.
        public void ConnectTo(RenderDialogController controller)
        {
            // The controller reports every changed renderer to every connected collector, and each
            // collector filters for its own renderers.
            controller.RendererTemplatesChanged += (Renderer changedRenderer) =>
            {
                OnRendererTemplatesChanged(controller, changedRenderer);
            };

            // On selection the controller gets this tab's list and filter, which is how the shared
            // content page shows the tab's templates.
            _tabTreePage.Selected += () =>
            {
                OnTabGotSelected(controller);
            };

            // Global filter changes do not rebuild the list; they only signal that visibility may
            // need to be checked again.
            controller.GlobalFilter.FilterChanged += () =>
            {
                ResultingTemplatesMayChanged?.Invoke();
            };
        }

        private void OnRendererTemplatesChanged(RenderDialogController controller, Renderer changedRenderer)
        {
            // A null renderer list (prefilled collector) counts as not ours, so nothing is
            // rebuilt.
            if (!(_renderers?.Contains(changedRenderer) ?? false))
            {
                // Not our renderer.
                return;
            }

            RefreshTemplates();

            // The controller's list is replaced only when this tab is showing; otherwise the new
            // list is handed over on the next selection.
            if (_tabTreePage.IsSelected)
            {
                // Actual state of the content, so replace it.
                controller.RenderTemplateList = ObservableTemplates;
            }
        }

        /// <summary>
        /// The list and the tab filter are set together, so the content page always pairs a tab's
        /// templates with that tab's own filter.
        /// </summary>
        private void UpdateContent(RenderDialogController controller)
        {
            controller.RenderTemplateList = ObservableTemplates;
            // The GlobalFilter is not set here.
            controller.RenderTemplateTabFilter = _filter;
        }
        
        private void OnTabGotSelected(RenderDialogController controller)
        {
            UpdateContent(controller);
        }

        // Helper Methods
        
        // Collecting Templates
        
        private static bool IsDefaultTemplate(RenderTemplate template)
        {
            // A template with TemplateID 0 is treated as the renderer's default template.
            return template.TemplateID == 0;
        }

        private static bool IsTemplateAllowed(Renderer renderer, RenderTemplate template)
        {
            // Non-default templates are always allowed; the default template only passes when the
            // renderer permits it, so a renderer can list only its other templates.
            return !IsDefaultTemplate(template) || RendererFilterFunctions.IsDefaultTemplateAllowed(renderer);
        }

        private List<IRenderTemplateItem> CollectTemplates(Renderer renderer)
        {
            var result = new List<IRenderTemplateItem>();
            // Renderer.Templates is enumerated here for the allowed templates;
            // RenderTemplateItemCache then supplies one item per template.
            foreach (var template in renderer.Templates.Where((templ) => IsTemplateAllowed(renderer, templ)))
            {
                // On systems without such a codec, a invalid entry for the template is created.
                // (Why? For example for VideoCD renderer which only allows NTSC with the clip properties,
                // but if you force PAL, you get an [invalid] item.)
                if (template.IsValid())
                {
                    // RequestFor returns the cached item for this renderer and template, so a
                    // template shared by several tabs gets the same item in each.
                    var item = _renderTemplateItemCache.RequestFor(renderer, template);
                    result.Add(item);
                }
            }

            return result;
        }

        private List<IRenderTemplateItem> CollectTemplates(IEnumerable<Renderer> renderers)
        {
            // The results are concatenated in the order of the renderers given, which is name
            // order for lists from TabFactory.
            var result = new List<IRenderTemplateItem>();
            foreach (var renderer in renderers)
            {
                result.AddRange(CollectTemplates(renderer));
            }

            return result;
        }
        
        // HideIfEmpty
        
        public void EnableHideIfEmpty(RenderTemplateItemFilter globalFilter)
        {
            // Calling this more than once adds more handlers, and each one recomputes visibility
            // again.
            ResultingTemplatesMayChanged += () =>
            {
                RefreshTabVisibility(globalFilter);
            };

            // A change of selection triggers a check, so a tab that was kept visible while
            // selected can hide once it is no longer selected.
            _tabTreePage.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(TabTreePage.IsSelected))
                {
                    ResultingTemplatesMayChanged.Invoke();
                }
            };

            // The tab filter's own changes, such as the search text or a use case filter, also
            // trigger a check.
            _filter.FilterChanged += () =>
            {
                ResultingTemplatesMayChanged.Invoke();
            };
            
            // Make initial check.
            ResultingTemplatesMayChanged.Invoke();
        }
        
        /// <summary>
        /// Subscribes only to items in ObservableTemplates at the time of the call; items of a
        /// later rebuild are not subscribed.
        /// </summary>
        public void EnableTriggerVisibilityRefreshOnFavoritesChanged()
        {
            foreach (var item in ObservableTemplates)
            {
                item.FavoritesChanged += () =>
                {
                    ResultingTemplatesMayChanged?.Invoke();
                };
            }
        }

        private void RefreshTabVisibility(RenderTemplateItemFilter globalFilter)
        {
            // A selected tab is always kept visible, even with no matching template, so the active
            // page never disappears under the user.
            if (_tabTreePage.IsSelected)
            {
                // TabTreePage handles its visibility state itself.
                _tabTreePage.IsVisible = true;
                return;
            }
            
            // A template must pass both the tab filter and the GlobalFilter; for example, a
            // favourite that the GlobalFilter rejects does not keep the favourites tab visible.
            var accepted = ObservableTemplates.Where(_filter.Evaluate)
                                              .Where(globalFilter.Evaluate);
            
            // Any stops at the first template that passes, so an empty list or a list where every
            // item is rejected hides the tab.
            bool show = accepted.Any();
            _tabTreePage.IsVisible = show;
        }

        /// <summary>
        /// Ignores the GlobalFilter and only asks whether some template passes the tab filter and
        /// has IsEnabled true; TabFactory uses it to disable use case tabs.
        /// </summary>
        public bool HasPotentiallyEnabledTemplate()
        {
            var accepted = ObservableTemplates.Where(_filter.Evaluate);
            return accepted.Any(template => template.IsEnabled);
        }
    }
}
