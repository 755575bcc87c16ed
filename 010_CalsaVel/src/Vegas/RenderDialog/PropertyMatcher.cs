/*
 * Compares a template item with the project's video and audio settings. Each flag tells whether
 * one property agrees with the project; a property the template does not have (no video, no
 * audio) counts as agreeing. MatchDifferenceValue counts the properties that differ, so 0 is a
 * full match and a smaller value is a closer match.
 */
using System;
using CalsaVel.Vegas.RenderDialog.VegasWrapper;

namespace CalsaVel.Vegas.RenderDialog
{
    /// <summary>
    /// Read-only view; PropertyMatch gives each flag a setter so that PropertyMatcher.Evaluate can
    /// fill them in.
    /// </summary>
    public interface IPropertyMatch
    {
        bool Resolution { get; }
        bool FrameRate { get; }
        bool Ratio { get; }
        bool FieldOrder { get; }
        bool PixelRatio { get; }
        bool ColorDepth { get; }
        bool HDRMode { get; }
        bool SampleRate { get; }
        bool AudioBitDepth { get; }
        bool Channels { get; }
        /// <summary>
        /// True exactly when MatchDifferenceValue is 0, so all ten flags are true.
        /// </summary>
        bool FullMatch { get; }
        /// <summary>
        /// Ranges from 0 to 10, one for each false flag.
        /// </summary>
        uint MatchDifferenceValue { get; }
    }

    /// <summary>
    /// Unset flags default to false, so a fresh PropertyMatch reports 10 differences and no full
    /// match.
    /// </summary>
    public class PropertyMatch : IPropertyMatch
    {
        public bool Resolution { get; set; }
        public bool FrameRate { get; set; }
        public bool Ratio { get; set; }
        public bool FieldOrder { get; set; }
        public bool PixelRatio { get; set; }
        public bool ColorDepth { get; set; }
        public bool HDRMode { get; set; }
        public bool SampleRate { get; set; }
        public bool AudioBitDepth { get; set; }
        public bool Channels { get; set; }
        public bool FullMatch => MatchDifferenceValue == 0;

        /// <summary>
        /// Recomputed on every read. For example, with only Resolution and FrameRate false, it
        /// returns 2.
        /// </summary>
        public uint MatchDifferenceValue
        {
            get
            {
                uint differences = 0;
                // All ten flags are listed here, and a flag left out of this array would never
                // count as a difference.
                foreach (bool match in new[] { Resolution, FrameRate, Ratio, FieldOrder, PixelRatio, ColorDepth, HDRMode, SampleRate, AudioBitDepth, Channels })
                {
                    if (!match) differences++;
                }
                return differences;
            }
        }
    }

    public static class PropertyMatcher
    {
        /// <summary>
        /// For example, a template at 29.97 against a project at 29.9702 matches, while 29.97
        /// against 30 differs by 0.03 and does not.
        /// </summary>
        private const double Tolerance = 0.001;

        public static IPropertyMatch Evaluate(IProject project, IRenderTemplateItem item)
        {
            IVideoProperties video = project.Video;
            IAudioProperties audio = project.Audio;
            // Normal gives 8 and any other pixel format gives 32, so a template that reports
            // another depth such as 10 never matches.
            uint projectColorDepth = video.PixelFormat == VideoPixelFormat.Normal ? 8u : 32u;
            // Stereo gives 2 and any other bus mode gives 6.
            uint projectChannels = audio.MasterBusMode == AudioBusMode.Stereo ? 2u : 6u;

            // Resolution and Ratio are compared through their types' equality, Ratio being built
            // from the project's width, height and pixel aspect, while sample rate, bit depth and
            // channels must be equal exactly.
            return new PropertyMatch
            {
                Resolution = !item.Resolution.IsValid || item.Resolution == new Resolution(video.Width, video.Height),
                FrameRate = !item.FrameRate.HasValue || Math.Abs(item.FrameRate.Value - video.FrameRate) < Tolerance,
                Ratio = !item.Ratio.HasValue || item.Ratio.Value == new AspectRatio(video.Width, video.Height, video.PixelAspectRatio),
                FieldOrder = !item.FieldOrder.HasValue || item.FieldOrder.Value == video.FieldOrder,
                PixelRatio = !item.PixelAspect.HasValue || Math.Abs(item.PixelAspect.Value - video.PixelAspectRatio) < Tolerance,
                ColorDepth = !item.ColorDepth.HasValue || item.ColorDepth.Value == projectColorDepth,
                HDRMode = !item.HDRMode.HasValue || item.HDRMode.Value == video.HDRMode,
                SampleRate = !item.SampleRate.HasValue || item.SampleRate.Value == audio.SampleRate,
                AudioBitDepth = !item.AudioBitDepth.HasValue || item.AudioBitDepth.Value == audio.BitDepth,
                Channels = !item.Channels.HasValue || item.Channels.Value == projectChannels,
            };
        }
    }
}
