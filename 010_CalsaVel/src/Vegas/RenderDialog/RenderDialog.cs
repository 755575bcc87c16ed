/*
 * Defines the template filters behind each render use case and the list of use cases. Each
 * UsecaseFilter pairs a ListFilter, the test a template must pass to be listed under the use case,
 * with an AdditionalSelectionFilter, a narrower test on renderer GUID or container. UsecaseFilters
 * builds one filter pair per use case in its static constructor from private predicates, marking
 * each filter active. Usecases wraps each pair with a localized title, a description, an icon and
 * a thumbnail path. Usecases.Collection fixes the display order, and FilterForDemo is a separate
 * public predicate that applies the demo limits.
 */
using CalsaVel.Vegas.RenderDialog.Filters;
using CalsaVel.Vegas.RenderDialog.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalsaVel.Vegas.RenderDialog
{
    public class UsecaseFilter
    {
        /// <summary>
        /// Both defaults accept every template and are built without setting IsActive, unlike the
        /// filters from CreateFilter, which set it to true.
        /// </summary>
        public IFilter<IRenderTemplateItem> ListFilter { get; set; } = new Filter<IRenderTemplateItem>(t => true);
        public IFilter<IRenderTemplateItem> AdditionalSelectionFilter { get; set; } = new Filter<IRenderTemplateItem>(t => true);
    }

    public static class UsecaseFilters
    {
        public static UsecaseFilter DVDBluRay { get; }
        public static UsecaseFilter SocialMedia { get; }
        public static UsecaseFilter VideoVFX { get; }
        public static UsecaseFilter WebStreaming { get; }
        public static UsecaseFilter Youtube { get; }
        public static UsecaseFilter ImageCompositing { get; }
        public static UsecaseFilter AudioMix { get; }
        public static UsecaseFilter Podcast { get; }

        /// <summary>
        /// Youtube and SocialMedia get the same AdditionalSelectionFilter renderers.
        /// ImageCompositing is the only use case that selects by container instead of by renderer.
        /// </summary>
        static UsecaseFilters()
        {
            DVDBluRay = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForDVDBluRay),
                AdditionalSelectionFilter = CreateFilterForRenderers(Renderer.CLSID_CSfMP4v2RenderFileClass)
            };
            SocialMedia = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForSocialMedia),
                AdditionalSelectionFilter = CreateFilterForRenderers(Renderer.CLSID_CSfMxAVCRenderFileClass, Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass)
            };
            VideoVFX = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForVideoVFX),
                AdditionalSelectionFilter = CreateFilterForRenderers(Renderer.CLSID_CAppleProResRenderFileClass)
            };
            WebStreaming = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForWebStreaming),
                AdditionalSelectionFilter = CreateFilterForRenderers(Renderer.CLSID_CSfMxHEVCRenderFileClass, Renderer.CLSID_CSfMxHEVCAACMP4RenderFileClass)
            };
            Youtube = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForYoutube),
                AdditionalSelectionFilter = CreateFilterForRenderers(Renderer.CLSID_CSfMxAVCRenderFileClass, Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass)
            };
            ImageCompositing = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForImageCompositing),
                AdditionalSelectionFilter = CreateFilterForFileExtension("png")
            };
            AudioMix = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForAudioMix),
                AdditionalSelectionFilter = CreateFilterForRenderers(Renderer.CLSID_CSfFLACRenderFileClass)
            };
            Podcast = new UsecaseFilter
            {
                ListFilter = CreateFilter(FilterForPodcast),
                AdditionalSelectionFilter = CreateFilterForRenderers(Renderer.CLSID_CSfMP3RenderFileClass)
            };
        }

        static IFilter<IRenderTemplateItem> CreateFilter(Func<IRenderTemplateItem, bool> filterFunction)
        {
            return new Filter<IRenderTemplateItem>(filterFunction) { IsActive = true };
        }
        /// <summary>
        /// params lets callers pass one or several GUIDs. The array is captured by the lambda, so
        /// each filter keeps its own list. Matching is exact GUID equality.
        /// </summary>
        static IFilter<IRenderTemplateItem> CreateFilterForRenderers(params Guid[] rendererIds)
        {
            return CreateFilter(item => rendererIds.Contains(item.RendererGuid));
        }
        static IFilter<IRenderTemplateItem> CreateFilterForFileExtension(string fileExtension)
        {
            // The extension is lowered once here and the container on every test, so "PNG" matches
            // "png". ToLower uses the current culture's casing rules.
            string lowerFileExtension = fileExtension.ToLower();
            return CreateFilter(item => item.Container.ToLower() == lowerFileExtension);
        }

        /// <summary>
        /// Requires a minimum video bitrate, chosen by the smaller frame dimension, the frame rate
        /// and the HDR mode. Only a smaller dimension of exactly 1080 or 2160 can pass. So
        /// 1920x1080 and 1080x1920 use the same row, while 1280x720 always fails. Example:
        /// 3840x2160 at 60 fps in SDR needs at least 53000000 bps.
        /// </summary>
        static bool FilterForHEVCBitrates(IRenderTemplateItem item)
        {
            Resolution resolution = item.Resolution;
            int smallerDimension = Math.Min(resolution.Width, resolution.Height);

            // Frame rates up to and including 30 use the lower thresholds, so 30 fps counts as low
            // and 50 or 60 fps as high.
            if (item.FrameRate <= 30)
            {
                // A missing HDRMode falls to the SDR branch, as does an explicit SDR.
                if (item.HDRMode.HasValue && item.HDRMode != HDRMode.SDR)
                {
                    if (smallerDimension == 1080 && item.Videobps >= 10000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 44000000)
                        return true;
                }
                else
                {
                    if (smallerDimension == 1080 && item.Videobps >= 8000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 35000000)
                        return true;
                }
            }
            else
            {
                if (item.HDRMode.HasValue && item.HDRMode != HDRMode.SDR)
                {
                    if (smallerDimension == 1080 && item.Videobps >= 15000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 66000000)
                        return true;
                }
                else
                {
                    if (smallerDimension == 1080 && item.Videobps >= 12000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 53000000)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Has the same shape as the HEVC table but no HDR split. For example, 1920x1080 at 25 fps
        /// passes from 150000000 bps, and at 60 fps it needs 400000000 bps.
        /// </summary>
        static bool FilterForProResBitrates(IRenderTemplateItem item)
        {
            Resolution resolution = item.Resolution;
            int smallerDimension = Math.Min(resolution.Width, resolution.Height);

            if (item.FrameRate <= 30)
            {
                if (smallerDimension == 1080 && item.Videobps >= 150000000)
                    return true;
                if (smallerDimension == 2160 && item.Videobps >= 650000000)
                    return true;
            }
            else
            {
                if (smallerDimension == 1080 && item.Videobps >= 400000000)
                    return true;
                if (smallerDimension == 2160 && item.Videobps >= 1400000000)
                    return true;
            }

            return false;
        }

        static bool FilterForDVDBluRay(IRenderTemplateItem item)
        {
            // Checks the renderer only; resolution, audio and bitrate are not looked at.
            return item.RendererGuid == Renderer.CLSID_CSfMP4v2RenderFileClass
                || item.RendererGuid == Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass;
        }

        static bool FilterForSocialMedia(IRenderTemplateItem item)
        {
            if (item.RendererGuid != Renderer.CLSID_CSfMxHEVCAACMP4RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxAVCRenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxHEVCRenderFileClass)
                return false;

            // Only ratios equal to 9:16, 1:1, 4:3 or 3:4 pass, so a 16:9 template is excluded even
            // with an accepted renderer.
            if (item.Ratio != new AspectRatio(9, 16) && item.Ratio != new AspectRatio(1, 1) && item.Ratio != new AspectRatio(4, 3) && item.Ratio != new AspectRatio(3, 4))
                return false;

            return true;
        }

        static bool FilterForVideoVFX(IRenderTemplateItem item)
        {
            if (item.RendererGuid != Renderer.CLSID_CSfMxHEVCAACMP4RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxAV1RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CAppleProResRenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxHEVCRenderFileClass)
                return false;

            // Templates without a channel count or an audio bitrate are rejected before any
            // comparison.
            if (!item.Channels.HasValue || !item.Audiobps.HasValue)
                return false;

            // The audio minimums are higher for CLSID_CAppleProResRenderFileClass (384000 for
            // stereo, 512000 for 6 channels) than for the other renderers (192000 and 384000).
            // Channel counts other than 2 and 6 skip this check entirely.
            if (item.RendererGuid == Renderer.CLSID_CAppleProResRenderFileClass && ((item.Channels == 2 && item.Audiobps < 384000) || (item.Channels == 6 && item.Audiobps < 512000)))
                return false;
            else if (item.RendererGuid != Renderer.CLSID_CAppleProResRenderFileClass && ((item.Channels == 2 && item.Audiobps < 192000) || (item.Channels == 6 && item.Audiobps < 384000)))
                return false;

            // Resolution has to be valid before the bitrate tables read Width and Height.
            if (!item.Resolution.IsValid)
                return false;

            // Every renderer other than CLSID_CAppleProResRenderFileClass, including AV1, uses the
            // HEVC bitrate table.
            if (item.RendererGuid == Renderer.CLSID_CAppleProResRenderFileClass)
                return FilterForProResBitrates(item);
            else
                return FilterForHEVCBitrates(item);
        }

        /// <summary>
        /// Applies the same audio and resolution gates as the non-ProRes branch of
        /// FilterForVideoVFX, then the HEVC bitrate table. CLSID_CAppleProResRenderFileClass is not
        /// accepted here.
        /// </summary>
        static bool FilterForWebStreaming(IRenderTemplateItem item)
        {
            if (item.RendererGuid != Renderer.CLSID_CSfMxHEVCAACMP4RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxAV1RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxHEVCRenderFileClass)
                return false;

            if (!item.Channels.HasValue || !item.Audiobps.HasValue)
                return false;

            if ((item.Channels == 2 && item.Audiobps < 192000) ||
                (item.Channels == 6 && item.Audiobps < 384000))
                return false;

            if (!item.Resolution.IsValid)
                return false;

            return FilterForHEVCBitrates(item);
        }

        static bool FilterForYoutube(IRenderTemplateItem item)
        {
            if (item.RendererGuid != Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfMxAVCRenderFileClass)
                return false;

            if (!item.Channels.HasValue || !item.Audiobps.HasValue)
                return false;

            if ((item.Channels == 2 && item.Audiobps < 192000) ||
                (item.Channels == 6 && item.Audiobps < 384000))
                return false;

            if (!item.Resolution.IsValid)
                return false;

            // The codec string has to equal "audio/aac" exactly, case included.
            if (item.AudioCodec != "audio/aac")
                return false;

            // Only 48000 Hz and 96000 Hz pass; 44100 Hz is rejected.
            if (item.SampleRate != 48000 && item.SampleRate != 96000)
                return false;

            // Interlaced templates are rejected whatever their bitrate.
            if (item.FieldOrder != VideoFieldOrder.Progressive)
                return false;

            Resolution resolution = item.Resolution;
            int smallerDimension = Math.Min(resolution.Width, resolution.Height);

            // These thresholds match FilterForHEVCBitrates but are applied to the AVC renderers. A
            // 1920x1080 SDR template at 30 fps passes at 8000000 bps and fails at 7999999.
            if (item.FrameRate <= 30)
            {
                if (item.HDRMode.HasValue && item.HDRMode != HDRMode.SDR)
                {
                    if (smallerDimension == 1080 && item.Videobps >= 10000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 44000000)
                        return true;
                }
                else
                {
                    if (smallerDimension == 1080 && item.Videobps >= 8000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 35000000)
                        return true;
                }
            }
            else
            {
                if (item.HDRMode.HasValue && item.HDRMode != HDRMode.SDR)
                {
                    if (smallerDimension == 1080 && item.Videobps >= 15000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 66000000)
                        return true;
                }
                else
                {
                    if (smallerDimension == 1080 && item.Videobps >= 12000000)
                        return true;
                    if (smallerDimension == 2160 && item.Videobps >= 53000000)
                        return true;
                }
            }

            return false;
        }

        static bool FilterForImageCompositing(IRenderTemplateItem item)
        {
            // The container is lower-cased before matching, so "PNG" and "TIFF" pass, while any
            // other spelling such as "tif" fails.
            string[] validFormats = new[] { "png", "tiff" };

            return validFormats.Contains(item.Container.ToLower());
        }

        static bool FilterForAudioMix(IRenderTemplateItem item)
        {
            // Checks the renderer only; no bitrate or sample rate limits apply.
            return item.RendererGuid == Renderer.CLSID_SfWaveRenderClass ||
                item.RendererGuid == Renderer.CLSID_SfWave64RenderClass ||
                item.RendererGuid == Renderer.CLSID_CSfAIFRenderFileClass ||
                item.RendererGuid == Renderer.CLSID_CSfFLACRenderFileClass;
        }

        static bool FilterForPodcast(IRenderTemplateItem item)
        {
            if (item.RendererGuid != Renderer.CLSID_CSfMP3RenderFileClass &&
                item.RendererGuid != Renderer.CLSID_CSfOggRenderFileClass)
                return false;

            // Here the bitrates are maximums, not minimums: stereo up to 384000 and 6 channels up
            // to 512000. A null Channels or Audiobps makes the lifted comparison false, so such
            // templates end at false, as do other channel counts.
            if (item.Channels == 2 && item.Audiobps <= 384000)
                return true;
            if (item.Channels == 6 && item.Audiobps <= 512000)
                return true;

            return false;
        }

        /// <summary>
        /// First requires a renderer that RendererFilterFunctions.IsAllowedInDemo accepts. Video
        /// templates are then capped at 1280 in both width and height, so 1280x720 passes and
        /// 1920x1080 fails. Audio-only templates are capped at 64024 bps and 44100 Hz, and a null
        /// Audiobps fails. HasVideo is checked first, so a template with both video and audio is
        /// judged only by its resolution. A template with neither fails.
        /// </summary>
        public static bool FilterForDemo(IRenderTemplateItem item)
        {
            if (!RendererFilterFunctions.IsAllowedInDemo(item.Renderer))
                return false;

            if (item.HasVideo)
            {
                return item.Resolution.Width <= 1280 && item.Resolution.Height <= 1280;
            }
            else if (item.HasAudio)
            {
                return item.Audiobps <= 64024 && item.SampleRate <= 44100;
            }

            return false;
        }
    }

    public class Usecase
    {
        public Usecase(string title, string description, System.Windows.DataTemplate icon, string thumbnailInfix, UsecaseFilter filter)
        {
            Title = title;
            Description = description;
            Icon = icon;
            // The thumbnail path comes from the infix; for example, "disc" gives
            // Images/thumb_render_usecase_disc.png.
            ThumbnailPath = String.Format("Images/thumb_render_usecase_{0}.png", thumbnailInfix);
            Filter = filter;
        }
        public string Title { get; }
        public string Description { get; }
        public System.Windows.DataTemplate Icon { get; }
        public string ThumbnailPath { get; }
        public UsecaseFilter Filter { get; }
    }

    public static class Usecases
    {
        /// <summary>
        /// Must stay above the Usecase properties. Static initializers run in textual order, and
        /// the properties below read TabIcons while they are initialized.
        /// </summary>
        static TabIcons TabIcons { get; } = new TabIcons();

        public static Usecase DVDBluRay { get; } = new Usecase(
            Localization.Usecase.DVDBluRay, Localization.Usecase.DVDBluRayDescription, TabIcons.UsecaseDisc, "disc",
            UsecaseFilters.DVDBluRay);
        public static Usecase SocialMedia { get; } = new Usecase(
            Localization.Usecase.SocialMedia, Localization.Usecase.SocialMediaDescription, TabIcons.UsecaseMobile, "mobile",
            UsecaseFilters.SocialMedia);
        public static Usecase VideoVFX { get; } = new Usecase(
            Localization.Usecase.VideoVFX, Localization.Usecase.VideoVFXDescription, TabIcons.UsecaseDrive, "drive",
            UsecaseFilters.VideoVFX);
        public static Usecase WebStreaming { get; } = new Usecase(
            Localization.Usecase.WebStreaming, Localization.Usecase.WebStreamingDescription, TabIcons.UsecaseScreen, "screen",
            UsecaseFilters.WebStreaming);
        public static Usecase Youtube { get; } = new Usecase(
            Localization.Usecase.Youtube, Localization.Usecase.YoutubeDescription, TabIcons.UsecaseYoutube, "youtube",
            UsecaseFilters.Youtube);
        public static Usecase ImageCompositing { get; } = new Usecase(
            Localization.Usecase.ImageCompositing, Localization.Usecase.ImageCompositingDescription, TabIcons.UsecaseVFX, "vfx",
            UsecaseFilters.ImageCompositing);
        public static Usecase AudioMix { get; } = new Usecase(
            Localization.Usecase.AudioMix, Localization.Usecase.AudioMixDescription, TabIcons.UsecaseAudio, "audio",
            UsecaseFilters.AudioMix);
        public static Usecase Podcast { get; } = new Usecase(
            Localization.Usecase.Podcast, Localization.Usecase.PodcastDescription, TabIcons.UsecasePodcast, "podcast",
            UsecaseFilters.Podcast);

        /// <summary>
        /// Sets the display order, which differs from the declaration order. This list must stay
        /// below the properties it lists; if its initializer ran first, it would collect nulls.
        /// </summary>
        public static List<Usecase> Collection { get; } = new List<Usecase>
        {
            Youtube,
            SocialMedia,
            WebStreaming,
            VideoVFX,
            ImageCompositing,
            DVDBluRay,
            AudioMix,
            Podcast,
        };
    }
}
