/*
 * Turns the dialog's RenderSettings into the host's RenderArgs. RenderDefault starts the render
 * itself, after swapping proxies for their originals and reframing the project when those options
 * are chosen. FillVegasRenderArgs only fills the arguments and keeps them for the host, which runs
 * the render-to-track, render-to-take and prerender itself.
 */
using CalsaVel.Vegas.RenderDialog.VegasWrapper;

namespace CalsaVel.Vegas.RenderDialog
{
    public static class Rendering
    {
        /// <summary>The arguments the last render-to-track/take or prerender dialog filled for the host.</summary>
        public static RenderArgs FilledRenderArgs { get; private set; }

        public static RenderArgs CreateRenderArgs(RenderSettings settings)
        {
            var renderArgs = settings.Project.CreateRenderArgsFrom();
            settings.FillRenderArgs(renderArgs);
            return renderArgs;
        }

        public static void RenderDefault(IVegas vegas, RenderSettings settings)
        {
            var renderArgs = CreateRenderArgs(settings);
            if (settings.RenderOptionAvailability.SwapFiles && settings.RenderOptions.SwapFiles)
            {
                vegas.Project.SwapProxyFiles();
            }
            if (settings.RenderOptions.UseAutoReframe && settings.ShowAutoReframeOption)
            {
                var resolution = settings.RenderTemplateItem.Resolution;
                vegas.ApplyAutoReframe(resolution.Width, resolution.Height);
            }
            vegas.BeginRender(renderArgs);
            // The new file counts for the next %(count) at once.
            VersionManager.InvalidateDirectoryCache(settings.TargetDirectory, settings.TargetFileExtension);
        }

        public static void FillVegasRenderArgs(RenderSettings settings)
        {
            FilledRenderArgs = CreateRenderArgs(settings);
        }
    }
}
