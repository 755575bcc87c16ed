/*
 * Wraps one renderer and template pair as a bindable list item. Properties read the template on
 * each access and return null when the needed stream is absent, so the views show blanks rather
 * than values that do not apply. Favorite state lives in the shared Persistence.Favorites store,
 * keyed by ID. The selection and enabled flags raise PropertyChanged for the views.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.RenderDialog
{
    public class RenderTemplateItem : IRenderTemplateItem, INotifyPropertyChanged
    {
        // Attributes
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool _isSelected;
        private bool _isEnabled;
        public string Type { get; set; } = "TBD (Type)";

        // Constructors
        public RenderTemplateItem(Renderer renderer, RenderTemplate renderTemplate)
        {
            Renderer = renderer;
            RenderTemplate = renderTemplate;
        }

        // Properties
        private T? GetImageOrVideoProperty<T>(Func<T> getter)
            where T : struct =>
            HasImageOrVideo ? getter() : (T?)null;

        /// <summary>
        /// This overload takes a getter that already returns a nullable and passes its null through
        /// unchanged.
        /// </summary>
        private T? GetImageOrVideoProperty<T>(Func<T?> getter)
            where T : struct =>
            HasImageOrVideo ? getter() : (T?)null;

        private T? GetVideoOnlyProperty<T>(Func<T> getter)
            where T : struct =>
            HasVideo ? getter() : (T?)null;

        /// <summary>
        /// Audio values depend on the template's stream count being nonzero, not on
        /// Renderer.SupportsAudio. So HasAudio can be true while these stay null.
        /// </summary>
        private T? GetAudioProperty<T>(Func<T> getter)
            where T : struct =>
            RenderTemplate.AudioStreamCount != 0 ? getter() : (T?)null;

        public Renderer Renderer { get; }
        public RenderTemplate RenderTemplate { get; }

        public Guid RendererGuid => Renderer.ClassID;
        /// <summary>
        /// The lower-case renderer GUID and template GUID joined by a dot. This string is the key
        /// in Persistence.Favorites.
        /// </summary>
        public string ID => $"{Renderer.ClassID.ToString().ToLower()}.{RenderTemplate.TemplateGuid.ToString().ToLower()}";

        public bool HasImageOrVideo => Renderer.SupportsVideo;
        /// <summary>
        /// A renderer with the CLSID_CSfWICRenderFileClass ID counts as image-only. Frame size and
        /// pixel aspect are reported, but frame rate, field order and video bitrate are null, and
        /// hardware acceleration is Unsupported.
        /// </summary>
        public bool HasVideo =>
            Renderer.SupportsVideo && Renderer.ClassID != Renderer.CLSID_CSfWICRenderFileClass;
        public bool HasAudio => Renderer.SupportsAudio;
        public string Title
        {
            get => RenderTemplate.Name;
            set { }
        }
        public string Codec => Renderer.Name;
        public string Notes => RenderTemplate.Notes;

        public int? Width => GetImageOrVideoProperty(() => RenderTemplate.VideoWidth);
        public int? Height => GetImageOrVideoProperty(() => RenderTemplate.VideoHeight);
        public Resolution Resolution =>
            Width.HasValue && Height.HasValue ? new Resolution(Width.Value, Height.Value) : Resolution.Invalid;

        /// <summary>
        /// Width, Height and PixelAspect are always set inside this getter because they share the
        /// same HasImageOrVideo test. The ?? 1 fallbacks only satisfy the types.
        /// </summary>
        public AspectRatio? Ratio => GetImageOrVideoProperty(() => new AspectRatio(Width ?? 1, Height ?? 1, PixelAspect ?? 1d));

        public double? FrameRate => GetVideoOnlyProperty(() => RenderTemplate.VideoFrameRate);
        public double? PixelAspect => GetImageOrVideoProperty(() => RenderTemplate.VideoPixelAspectRatio);
        public VideoFieldOrder? FieldOrder => GetVideoOnlyProperty(() => RenderTemplate.VideoFieldOrder);

        public uint? SampleRate => GetAudioProperty(() => RenderTemplate.AudioSampleRate);
        public uint? ColorDepth => GetImageOrVideoProperty(() => (uint)RenderTemplate.ColorDepth);

        public HDRMode? HDRMode => GetImageOrVideoProperty(() => RenderTemplate.HDRMode);
        /// <summary>
        /// A missing audio stream gives null, and comparisons with null are false, so the result is
        /// false. A count of exactly -256 also counts as multi-stream.
        /// </summary>
        public bool IsMultiStreamAudio => GetAudioProperty(() => RenderTemplate.AudioStreamCount) > 1 || GetAudioProperty(() => RenderTemplate.AudioStreamCount) == -256;

        public uint? Channels => GetAudioProperty(() => (uint)RenderTemplate.AudioChannelCount);
        public AudioChannelFlags? ChannelFlags => GetAudioProperty(() => RenderTemplate.AudioChannelFlags);
        public uint? AudioBitDepth => GetAudioProperty(() => (uint)RenderTemplate.AudioBitsPerSample);

        /// <summary>
        /// The first listed extension without its leading '*' and '.', in lower case: "*.MP4"
        /// becomes "mp4". It also names the thumbnail image.
        /// </summary>
        private string DefaultFileExtension =>
            RenderTemplate.FileExtensions[0].TrimStart('*', '.').ToLower();
        public string Container => DefaultFileExtension;

        public string AudioCodec
        {
            get
            {
                // Any exception from the template yields null.
                try
                {
                    return RenderTemplate.AudioCodec;
                }
                catch { }
                return null;
            }
        }
        public double? Videobps => GetVideoOnlyProperty(() => RenderTemplate.VideoBitrate);
        public double? Audiobps => GetAudioProperty(() => RenderTemplate.AudioBitrate);

        /// <summary>
        /// Templates without video report Unsupported instead of null.
        /// </summary>
        public HardwareAccelerationType HardwareAccelerationType => GetVideoOnlyProperty(() => RenderTemplate.HardwareAccelerationType) ?? HardwareAccelerationType.Unsupported;

        static object iconSet; // made on first use, so the item loads without WPF
        public System.Windows.DataTemplate XamlIcon => ((TabIcons)(iconSet ?? (iconSet = new TabIcons()))).VideoFile;
        public string Thumb => $"Images/thumb_render_file_{DefaultFileExtension}.png";

        public IPropertyMatch PropertyMatch { get; set; }

        /// <summary>
        /// The setter updates the store and raises both PropertyChanged and FavoritesChanged only
        /// when the value actually changes, so repeated sets raise nothing.
        /// </summary>
        public bool IsFavorite
        {
            get => Persistence.Favorites.Contains(ID);
            set
            {
                if (IsFavorite != value)
                {
                    if (value)
                        Persistence.Favorites.Add(ID);
                    else
                        Persistence.Favorites.Remove(ID);
                    NotifyPropertyChanged();
                    if (FavoritesChanged != null)
                    {
                        FavoritesChanged();
                    }
                }
            }
        }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// A title ending in "(*)" marks the template as unsaved.
        /// </summary>
        public bool IsSaved => !Title.EndsWith("(*)");

        public event Action FavoritesChanged;

        public byte[] Data => RenderTemplate.GetTemplateData();
    }
}
