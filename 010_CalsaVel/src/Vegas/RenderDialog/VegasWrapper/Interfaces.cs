/*
 * The dialog's view of the host: the application, its project and the project's video and audio
 * properties. The wrapper classes beside this file implement them over the host objects.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PixelFormat = CalsaVel.Vegas.VideoPixelFormat;

namespace CalsaVel.Vegas.RenderDialog.VegasWrapper
{
    /// <summary>
    /// SwapProxyFiles and ApplyAutoReframe change the project before a render begins, so
    /// RenderDefault calls them before BeginRender.
    /// </summary>
    public interface IVegas
    {
        IProject Project { get; }
        double LoopRegionLength { get; }
        bool HasLoopRegion { get; }
        IList<Renderer> Renderers { get; }
        int MaxNumberOfRecentDirectories { get; }
        int MaxNumberOfRecentRenderTemplates { get; }
        bool IsDemoMode { get; }
        /// <summary>
        /// RenderDefault passes the chosen template's resolution and calls this only when auto
        /// reframe is chosen and offered.
        /// </summary>
        void ApplyAutoReframe(int targetWidth, int targetHeight);
        bool HasAutoReframeFx();
        event RenderStatusEventHandler RenderFinished;
        void BeginRender(RenderArgs renderArgs);
        bool OpenInfoDialog(string title, string desc, bool showCancel = false, bool yesOrNo = false);
        /// <summary>
        /// The result tells whether the edit was accepted, and the edited template comes back
        /// through editedTemplate.
        /// </summary>
        DialogResult ShowRenderTemplateEditDialog(IWin32Window ownerWindow, Renderer renderer,
           bool includeDefaultTemplate, bool multichannelEnabled, RenderTemplate currentChoice, out RenderTemplate editedTemplate);
    }

    public interface IProject
    {
        string RenderPath { get; set; }
        string Name { get; }
        string Location { get; }
        IVideoProperties Video { get; }
        IAudioProperties Audio { get; }
        double Length { get; }
        /// <summary>
        /// Rendering.CreateRenderArgs starts from this project-derived object, then lets
        /// RenderSettings.FillRenderArgs overwrite its fields.
        /// </summary>
        RenderArgs CreateRenderArgsFrom();
        double LoopRegionLength { get; }
        bool HasLoopRegion { get; }
        /// <summary>
        /// Called by RenderDefault only when swapping is both available and chosen.
        /// </summary>
        void SwapProxyFiles();
        void ShowMultichannelMappingDialog(IWin32Window win);
    }

    public interface IVideoProperties
    {
        /// <summary>
        /// PixelFormat here is VideoPixelFormat, through the alias in the using directive.
        /// </summary>
        PixelFormat PixelFormat { get; set; }
        int Width { get; set; }
        int Height { get; set; }
        double FrameRate { get; set; }
        VideoFieldOrder FieldOrder { get; set; }
        double PixelAspectRatio { get; set; }
        /// <summary>
        /// HasOutputRotation and HDRMode can only be read through this interface, unlike the other
        /// video properties.
        /// </summary>
        bool HasOutputRotation { get; }
        HDRMode HDRMode { get; }
    }

    public interface IAudioProperties
    {
        uint SampleRate { get; set; }
        uint BitDepth { get; set; }
        AudioBusMode MasterBusMode { get; set; }
    }
}
