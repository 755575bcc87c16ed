/*
 * Decides which renderers the dialog lists and where: active renderers (those with templates),
 * video, audio and image renderers, the renderers a trial (demo) may use, and whether a renderer's
 * default template (ID 0) is listed. Mode holds the renderer filters of the render-to-track,
 * render-to-take and prerender dialogs.
 */
using System;
using System.Linq;

namespace CalsaVel.Vegas.RenderDialog
{
    public static class RendererFilterFunctions
    {
        /// <summary>
        /// The formats a trial may render to; the demo limits on size and bitrate apply on top
        /// (UsecaseFilters.FilterForDemo).
        /// </summary>
        private static readonly Guid[] DemoRenderers =
        {
            Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass,
            Renderer.CLSID_CSfMP3RenderFileClass,
            Renderer.CLSID_SfWaveRenderClass,
        };

        public static bool IsActiveRenderer(Renderer renderer) => renderer.Templates.Count > 0;

        public static bool IsImageRenderer(Renderer renderer) => renderer.ClassID == Renderer.CLSID_CSfWICRenderFileClass;

        public static bool IsVideoRenderer(Renderer renderer) => renderer.SupportsVideo && !IsImageRenderer(renderer);

        public static bool IsAudioRenderer(Renderer renderer) => !renderer.SupportsVideo && renderer.SupportsAudio;

        public static bool IsAllowedInDemo(Renderer renderer) => DemoRenderers.Contains(renderer.ClassID);

        /// <summary>
        /// The default template is listed only for a renderer that has no other template.
        /// </summary>
        public static bool IsDefaultTemplateAllowed(Renderer renderer) => !renderer.Templates.Any(t => t.TemplateID != 0);

        public static class Mode
        {
            public static Predicate<Renderer> RenderToTrackFilter { get; } = r => IsVideoRenderer(r) || IsAudioRenderer(r);
            public static Predicate<Renderer> RenderToTakeFilter { get; } = r => IsAudioRenderer(r);
            public static Predicate<Renderer> PrerenderFilter { get; } = r => IsVideoRenderer(r);
        }
    }
}
