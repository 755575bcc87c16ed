/*
 * What one render command opens: the window title, the text of the render button, how its
 * controller is made and which renderers it lists. The defaults list every renderer.
 */
using System;

namespace CalsaVel.Vegas.RenderDialog
{
    public class RenderDialogConfiguration
    {
        public string DialogTitle { get; set; } = Localization.RenderDialog.Title;
        public string RenderButtonText { get; set; } = Localization.RenderDialog.RenderButtonText;
        public Func<RenderDialogController> CreateControllerCallback { get; set; }
        public Predicate<Renderer> RendererFilter { get; set; } = renderer => true;
    }
}
