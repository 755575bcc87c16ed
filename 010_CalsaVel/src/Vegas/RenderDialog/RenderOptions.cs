/*
 * The user's render options, kept in the dialog settings and saved with them. FillRenderArgs copies
 * them into the host's RenderArgs; SwapFiles and UseAutoReframe are carried out by Rendering before
 * the render starts. AvailableRenderOptions tells which options a dialog offers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.RenderDialog
{
    [Serializable]
    public class RenderOptions : INotifyPropertyChanged
    {
        private bool _useLoopRegion;
        private bool _useProjectRotation;
        private bool _stretchToFill;
        private bool _useChannelMapping;
        private bool _includeMarkers;
        private bool _saveProjectPathLink;
        private bool _generateLoudnessLog;
        private bool _swapFiles;
        private bool _useAutoReframe;

        public bool UseLoopRegion { get => _useLoopRegion; set => Set(ref _useLoopRegion, value); }
        public bool UseProjectRotation { get => _useProjectRotation; set => Set(ref _useProjectRotation, value); }
        public bool StretchToFill { get => _stretchToFill; set => Set(ref _stretchToFill, value); }
        public bool UseChannelMapping { get => _useChannelMapping; set => Set(ref _useChannelMapping, value); }
        public bool IncludeMarkers { get => _includeMarkers; set => Set(ref _includeMarkers, value); }
        public bool SaveProjectPathLink { get => _saveProjectPathLink; set => Set(ref _saveProjectPathLink, value); }
        public bool GenerateLoudnessLog { get => _generateLoudnessLog; set => Set(ref _generateLoudnessLog, value); }
        public bool SwapFiles { get => _swapFiles; set => Set(ref _swapFiles, value); }
        public bool UseAutoReframe { get => _useAutoReframe; set => Set(ref _useAutoReframe, value); }

        /// <summary>
        /// UseLoopRegion is passed as the host's UseSelection and StretchToFill as StretchVideo;
        /// only the other five keep their names. SwapFiles and UseAutoReframe have no RenderArgs
        /// field here, so the two fields are left untouched by this call.
        /// </summary>
        public void FillRenderArgs(RenderArgs renderArgs)
        {
            renderArgs.UseSelection = UseLoopRegion;
            renderArgs.UseProjectRotation = UseProjectRotation;
            renderArgs.StretchVideo = StretchToFill;
            renderArgs.UseChannelMapping = UseChannelMapping;
            renderArgs.IncludeMarkers = IncludeMarkers;
            renderArgs.SaveProjectPathLink = SaveProjectPathLink;
            renderArgs.GenerateLoudnessLog = GenerateLoudnessLog;
        }

        /// <summary>
        /// The event's backing field is kept out of serialization, so saving the options does not
        /// try to write out whatever views or controllers have subscribed to them.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only on a real change, named by the calling property. For
        /// example, setting SwapFiles to true while it is false stores true and raises "SwapFiles";
        /// setting it to true again raises nothing.
        /// </summary>
        private void Set(ref bool field, bool value, [CallerMemberName] string name = null)
        {
            if (field != value)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Each flag here matches by name one option in RenderOptions and starts as true, so a dialog
    /// offers every option unless its setup turns some off.
    /// </summary>
    public class AvailableRenderOptions
    {
        public bool UseLoopRegion { get; set; } = true;
        public bool UseProjectRotation { get; set; } = true;
        public bool StretchToFill { get; set; } = true;
        public bool UseChannelMapping { get; set; } = true;
        public bool IncludeMarkers { get; set; } = true;
        public bool SaveProjectPathLink { get; set; } = true;
        public bool GenerateLoudnessLog { get; set; } = true;
        public bool SwapFiles { get; set; } = true;
        public bool UseAutoReframe { get; set; } = true;
    }
}
