/*
 * The bindable view of one renderer and template pair (implemented by RenderTemplateItem), as the
 * filters, sorting keys, views and file-name tokens read it.
 */
using System;

namespace CalsaVel.Vegas.RenderDialog
{
    /// <summary>
    /// Nullable members such as Width, FrameRate or Channels carry no value when the template lacks
    /// that property, and PropertyMatcher.Evaluate then counts the property as agreeing with the
    /// project.
    /// </summary>
    public interface IRenderTemplateItem
    {
        string Type { get; set; }
        Renderer Renderer { get; }
        RenderTemplate RenderTemplate { get; }
        Guid RendererGuid { get; }
        string ID { get; }
        bool HasImageOrVideo { get; }
        bool HasVideo { get; }
        bool HasAudio { get; }
        string Title { get; set; }
        string Codec { get; }
        string Notes { get; }
        int? Width { get; }
        int? Height { get; }
        /// <summary>
        /// Resolution is not nullable; its IsValid says whether Width and Height can be used, and
        /// the use-case filters check it before reading them.
        /// </summary>
        Resolution Resolution { get; }
        AspectRatio? Ratio { get; }
        double? FrameRate { get; }
        double? PixelAspect { get; }
        VideoFieldOrder? FieldOrder { get; }
        uint? SampleRate { get; }
        uint? ColorDepth { get; }
        HDRMode? HDRMode { get; }
        bool IsMultiStreamAudio { get; }
        uint? Channels { get; }
        AudioChannelFlags? ChannelFlags { get; }
        uint? AudioBitDepth { get; }
        /// <summary>
        /// The filters lower-case Container before comparing it, so its casing does not decide a
        /// match.
        /// </summary>
        string Container { get; }
        string AudioCodec { get; }
        /// <summary>
        /// Videobps and Audiobps are bits per second, judged by the filters against thresholds such
        /// as 8000000 and 192000.
        /// </summary>
        double? Videobps { get; }
        double? Audiobps { get; }
        HardwareAccelerationType HardwareAccelerationType { get; }
        string Thumb { get; }
        IPropertyMatch PropertyMatch { get; set; }
        bool IsFavorite { get; set; }
        bool IsSelected { get; set; }
        bool IsEnabled { get; set; }
        bool IsSaved { get; }
        event Action FavoritesChanged;
        byte[] Data { get; }
    }
}
