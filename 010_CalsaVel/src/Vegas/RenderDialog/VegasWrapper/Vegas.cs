/*
 * Adapts the host editor object behind the IVegas interface, so the dialog reaches the editor only
 * through it. Queries for the loop region, renderers, preferences and demo mode pass straight
 * through on every access. BeginRender attaches a one-shot handler that re-raises the editor's
 * RenderFinished on this wrapper. OpenInfoDialog builds a modal information dialog and reports
 * whether it was cancelled. VideoProperties likewise reads and writes a project's video settings
 * on the wrapped ProjectVideoProperties object.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PixelFormat = CalsaVel.Vegas.VideoPixelFormat;

namespace CalsaVel.Vegas.RenderDialog.VegasWrapper
{
    public class Vegas : IVegas
    {

        #region Ctor

        /// <summary>
        /// Project is built once here from the editor's current project and is never reassigned
        /// afterwards.
        /// </summary>
        public Vegas(CalsaVel.Vegas.Vegas vegas)
        {
            _vegas = vegas;
            Project = new Project(_vegas.Project, _vegas);
        }

        #endregion Ctor

        #region Private
        /// <summary>
        /// One-shot handler: it unsubscribes itself before re-raising, so each BeginRender call
        /// yields at most one RenderFinished from this wrapper, and repeated renders never pile up
        /// handlers on the editor.
        /// </summary>
        private void HandleRenderFinished(object sender, RenderStatusEventArgs args)
        {
            _vegas.RenderFinished -= HandleRenderFinished;
            RenderFinished?.Invoke(sender, args);
        }
        #endregion Private

        #region Implementing IVegas

        public IProject Project { get; }
        /// <summary>
        /// The loop length is converted to milliseconds, and HasLoopRegion counts any positive
        /// length as a loop region, so a zero-length region counts as none.
        /// </summary>
        public double LoopRegionLength { get { return _vegas.Transport.LoopRegionLength.ToMilliseconds(); } }
        public bool HasLoopRegion { get { return LoopRegionLength > 0; } }

        public IList<Renderer> Renderers { get { return _vegas.Renderers; } }
        /// <summary>
        /// Both limits are read from the editor's preferences on every access, never cached.
        /// </summary>
        public int MaxNumberOfRecentDirectories { get { return _vegas.GetPreference(TPreferenceIntType.MaxRecentDir); } }
        public int MaxNumberOfRecentRenderTemplates { get { return _vegas.GetPreference(TPreferenceIntType.MaxRecentRenderTemplate); } }

        public bool IsDemoMode { get { return _vegas.IsDemoMode; } }

        public void ApplyAutoReframe(int targetWidth, int targetHeight)
        {
            AutoReFrame.RenderProject(_vegas, targetWidth, targetHeight);
        }

        public bool HasAutoReframeFx()
        {
            return AutoReFrame.HasAutoReFrameFx(_vegas);
        }

        public event RenderStatusEventHandler RenderFinished;
        public void BeginRender(RenderArgs renderArgs)
        {
            // Subscribing before starting means a finish raised during the BeginRender call itself
            // still reaches the handler.
            _vegas.RenderFinished += HandleRenderFinished;
            try
            {
                _vegas.BeginRender(renderArgs);
            }
            catch (Exception ex)
            {
                // On failure the handler is removed again and the exception is only logged, not
                // rethrown, so the caller gets no RenderFinished for this call.
                _vegas.RenderFinished -= HandleRenderFinished;
                _vegas.LogEvent(String.Format("RenderDialog:  BeginRender, exception {0}", ex));
            }
        }

        /// <summary>
        /// Returns true unless the dialog reports it was cancelled; WasCancelled is cleared first
        /// so the result reflects only this showing.
        /// </summary>
        public bool OpenInfoDialog(string title, string desc,
            bool showCancel = false, bool yesOrNo = false /* !yesOrNo is ok */)
        {
            CalsaVel.Vegas.VegasUtilities.InformationDialog dialog =
                new CalsaVel.Vegas.VegasUtilities.InformationDialog(_vegas, showCancel, yesOrNo);

            dialog.m_dlgArgs.WasCancelled = false;
            dialog.m_dlgArgs.Title = title;
            dialog.m_dlgArgs.Description = desc;
            dialog.SetupDialogStrings();

            dialog.ShowDialog();

            return (!dialog.m_dlgArgs.WasCancelled);
        }

        /// <summary>
        /// Passes straight to the editor; editedTemplate is whatever the editor hands back through
        /// its out parameter.
        /// </summary>
        public DialogResult ShowRenderTemplateEditDialog(IWin32Window ownerWindow, Renderer renderer,
           bool includeDefaultTemplate, bool multichannelEnabled, RenderTemplate currentChoice, out RenderTemplate editedTemplate)
        {
            return _vegas.ShowRenderTemplateEditDialog(ownerWindow, renderer, includeDefaultTemplate
                , multichannelEnabled, currentChoice, out editedTemplate);
        }

        #endregion Implementing IVegas

        #region Private Fields

        private CalsaVel.Vegas.Vegas _vegas;

        #endregion Private Fields

    } //class Vegas

    /// <summary>
    /// Holds no values of its own: every getter and setter goes to the wrapped
    /// ProjectVideoProperties on each call.
    /// </summary>
    public class VideoProperties : IVideoProperties
    {
        #region Ctor
        public VideoProperties(ProjectVideoProperties videoProperties)
        {
            _videoProperties = videoProperties;
        }
        #endregion Ctor

        #region Properties

        public PixelFormat PixelFormat
        {
            get { return _videoProperties.PixelFormat; }
            set { _videoProperties.PixelFormat = value; }
        }

        public int Width
        {
            get { return _videoProperties.Width; }
            set { _videoProperties.Width = value; }
        }

        public int Height
        {
            get { return _videoProperties.Height; }
            set { _videoProperties.Height = value; }
        }

        public double FrameRate
        {
            get { return _videoProperties.FrameRate; }
            set { _videoProperties.FrameRate = value; }
        }

        public VideoFieldOrder FieldOrder
        {
            get { return _videoProperties.FieldOrder; }
            set { _videoProperties.FieldOrder = value; }
        }

        public double PixelAspectRatio
        {
            get { return _videoProperties.PixelAspectRatio; }
            set { _videoProperties.PixelAspectRatio = value; }
        }

        public bool HasOutputRotation
        {
            // The enum is tested by its numeric value, so any nonzero rotation counts and zero
            // counts as no rotation.
            get { return ((int)_videoProperties.OutputRotation != 0);  }
        }

        /// <summary>
        /// Read-only here, unlike the other properties of this wrapper.
        /// </summary>
        public HDRMode HDRMode
        {
            get { return _videoProperties.HDRMode; }
        }

        #endregion Properties

        #region Private Fields
        private ProjectVideoProperties _videoProperties;
        #endregion Private Fields

    } //class VideoProperties


} //namespace CalsaVel.Vegas.RenderDialog.VegasWrapper
