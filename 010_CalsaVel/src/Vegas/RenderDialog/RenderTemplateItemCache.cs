/*
 * Hands out one template item per renderer and template pair: it creates the item on the first
 * request and returns the same instance afterwards. Creation also sets the item's tab type, its
 * enabled state from the demo filter, and its property match against the project given at
 * construction. These are computed once, so cached items keep them. ItemCreated fires only for
 * newly created items.
 */
using CalsaVel.Vegas.RenderDialog.Localization;
using CalsaVel.Vegas.RenderDialog.VegasWrapper;
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas.RenderDialog
{
    public class RenderTemplateItemCache
    {
        public event Action<IRenderTemplateItem> ItemCreated;

        private IProject _project;

        /// <summary>
        /// Video with audio goes to the video tab and audio-only to the audio tab. Video-only and
        /// other renderers use the renderer's own name.
        /// </summary>
        private static string DetermineRendererTypeName(Renderer renderer)
        {
            if (renderer.SupportsVideo && renderer.SupportsAudio)
                return Localization.RenderDialog.VideoTabTitle;
            if (!renderer.SupportsVideo && renderer.SupportsAudio)
                return Localization.RenderDialog.AudioTabTitle;
            return renderer.Name;
        }

        /// <summary>
        /// Keyed by renderer ClassID and template GUID, the same pair that forms an item's ID.
        /// </summary>
        private Dictionary<(Guid, Guid), IRenderTemplateItem> _cachedItems = new Dictionary<(Guid, Guid), IRenderTemplateItem>();

        public RenderTemplateItemCache(IProject project)
        {
            _project = project;
        }

        public IEnumerable<IRenderTemplateItem> CachedItems()
        {
            return _cachedItems.Values;
        }

        private (Guid, Guid) KeyFor(Renderer renderer, RenderTemplate template)
            => (renderer.ClassID, template.TemplateGuid);


        private IRenderTemplateItem CreateFor(Renderer renderer, RenderTemplate template)
        {
            var type = DetermineRendererTypeName(renderer);
            var template_item = new RenderTemplateItem(renderer, template)
            {
                Type = type,

            };
            template_item.IsEnabled = RenderTemplateItemFilter.DemoFilter.Evaluate(template_item);
            template_item.PropertyMatch = PropertyMatcher.Evaluate(_project, template_item);
            // The item is stored before ItemCreated fires, so a handler that calls RequestFor gets
            // this instance back.
            _cachedItems[KeyFor(renderer, template)] = template_item;
            ItemCreated?.Invoke(template_item);
            return template_item;
        }

        // this is basically an emulated request for a rendertemplate item, but from a renderer and template instead
        public IRenderTemplateItem RequestFor(Renderer renderer, RenderTemplate template)
        {
            if (_cachedItems.ContainsKey(KeyFor(renderer, template)))
            {
                return _cachedItems[KeyFor(renderer, template)];
            }
            else
            {
                return CreateFor(renderer, template);
            }
        }
    }
}
