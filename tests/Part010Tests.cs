using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using CalsaVel.Vegas.RenderDialog;
using CalsaVel.Vegas.RenderDialog.RenderTemplateItemFilters;
using Xunit;

namespace Tests
{
    /// <summary>D3: template filtering by use case, demo limits, search text and the global filter.</summary>
    [Collection("Part010")]
    public class Part010FilterTests
    {
        internal static RenderTemplateItem Item(Guid rendererId, bool video, bool audio, Action<RenderTemplate> set)
        {
            var renderer = new Renderer(rendererId, "R") { SupportsVideo = video, SupportsAudio = audio };
            var template = new RenderTemplate(renderer, 1, "t")
            {
                VideoWidth = 1920, VideoHeight = 1080, VideoFrameRate = 29.97, VideoBitrate = 8000000,
                AudioBitrate = 192000, AudioCodec = "audio/aac", FileExtensions = new[] { "*.mp4" }
            };
            set?.Invoke(template);
            renderer.Templates.Add(template);
            return new RenderTemplateItem(renderer, template);
        }

        static RenderTemplateItem Avc(Action<RenderTemplate> set = null) => Item(Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass, true, true, set);

        [Fact]
        public void EachUseCaseListsItsTemplatesAndRejectsOthers()
        {
            var cases = new List<(UsecaseFilter filter, RenderTemplateItem pass, RenderTemplateItem fail)>
            {
                (UsecaseFilters.Youtube, Avc(), Avc(t => t.VideoBitrate = 7999999)),
                (UsecaseFilters.SocialMedia, Avc(t => { t.VideoWidth = 1080; t.VideoHeight = 1920; }), Avc()),
                (UsecaseFilters.WebStreaming,
                    Item(Renderer.CLSID_CSfMxHEVCRenderFileClass, true, true, t => { t.VideoWidth = 3840; t.VideoHeight = 2160; t.VideoFrameRate = 60; t.VideoBitrate = 53000000; }),
                    Item(Renderer.CLSID_CSfMxHEVCRenderFileClass, true, true, t => { t.VideoWidth = 3840; t.VideoHeight = 2160; t.VideoFrameRate = 60; t.VideoBitrate = 52999999; })),
                (UsecaseFilters.VideoVFX,
                    Item(Renderer.CLSID_CAppleProResRenderFileClass, true, true, t => { t.VideoFrameRate = 25; t.VideoBitrate = 150000000; t.AudioBitrate = 384000; }),
                    Item(Renderer.CLSID_CAppleProResRenderFileClass, true, true, t => { t.VideoFrameRate = 25; t.VideoBitrate = 150000000; t.AudioBitrate = 383999; })),
                (UsecaseFilters.ImageCompositing,
                    Item(Renderer.CLSID_CSfWICRenderFileClass, true, false, t => t.FileExtensions = new[] { "*.PNG" }),
                    Item(Renderer.CLSID_CSfWICRenderFileClass, true, false, t => t.FileExtensions = new[] { "*.jpg" })),
                (UsecaseFilters.DVDBluRay, Item(Renderer.CLSID_CSfMP4v2RenderFileClass, true, true, null), Item(Renderer.CLSID_CSfMxAVCRenderFileClass, true, true, null)),
                (UsecaseFilters.AudioMix, Item(Renderer.CLSID_CSfFLACRenderFileClass, false, true, null), Item(Renderer.CLSID_CSfMP3RenderFileClass, false, true, null)),
                (UsecaseFilters.Podcast,
                    Item(Renderer.CLSID_CSfMP3RenderFileClass, false, true, t => t.AudioBitrate = 384000),
                    Item(Renderer.CLSID_CSfMP3RenderFileClass, false, true, t => t.AudioBitrate = 384001)),
            };
            foreach (var (filter, pass, fail) in cases)
            {
                Assert.True(filter.ListFilter.Evaluate(pass));
                Assert.False(filter.ListFilter.Evaluate(fail));
            }
            // The additional selection narrows YouTube to the AVC renderers and image compositing to PNG.
            Assert.True(UsecaseFilters.Youtube.AdditionalSelectionFilter.Evaluate(Avc()));
            Assert.False(UsecaseFilters.ImageCompositing.AdditionalSelectionFilter.Evaluate(Item(Renderer.CLSID_CSfWICRenderFileClass, true, false, t => t.FileExtensions = new[] { "*.tiff" })));
        }

        [Fact]
        public void DemoFilterCapsSizeAndBitrateAndRenderers()
        {
            Assert.True(UsecaseFilters.FilterForDemo(Avc(t => { t.VideoWidth = 1280; t.VideoHeight = 720; })));
            Assert.False(UsecaseFilters.FilterForDemo(Avc()));
            Assert.True(UsecaseFilters.FilterForDemo(Item(Renderer.CLSID_CSfMP3RenderFileClass, false, true, t => { t.AudioBitrate = 64000; t.AudioSampleRate = 44100; })));
            Assert.False(UsecaseFilters.FilterForDemo(Item(Renderer.CLSID_CSfMP3RenderFileClass, false, true, t => { t.AudioBitrate = 64000; t.AudioSampleRate = 48000; })));
            Assert.False(UsecaseFilters.FilterForDemo(Item(Renderer.CLSID_CAppleProResRenderFileClass, true, true, t => { t.VideoWidth = 640; t.VideoHeight = 480; })));

            // Active only in demo mode: an inactive filter lets everything pass.
            RenderTemplateItemFilter.DemoFilter.IsActive = false;
            Assert.True(RenderTemplateItemFilter.DemoFilter.Evaluate(Avc()));
            RenderTemplateItemFilter.DemoFilter.IsActive = true;
            Assert.False(RenderTemplateItemFilter.DemoFilter.Evaluate(Avc()));
            RenderTemplateItemFilter.DemoFilter.IsActive = false;
        }

        [Fact]
        public void SearchTextNeedsEveryTermInSomeDisplayedProperty()
        {
            var filter = new SearchTextFilter { IsActive = true };
            int changes = 0;
            filter.FilterChanged += () => changes++;
            var avc = Avc();
            var mp3 = Item(Renderer.CLSID_CSfMP3RenderFileClass, false, true, t => { t.AudioCodec = "audio/mpeg"; t.FileExtensions = new[] { "*.mp3" }; });

            Assert.True(filter.Evaluate(mp3));
            filter.SearchText = "1920x1080; AAC";
            Assert.Equal(1, changes);
            Assert.True(filter.Evaluate(avc));
            Assert.False(filter.Evaluate(mp3));
            filter.SearchText = "8.0 Mb/s";
            Assert.True(filter.Evaluate(avc));
            filter.SearchText = "mp3;stereo";
            Assert.True(filter.Evaluate(mp3));
            Assert.False(filter.Evaluate(avc));
        }

        [Fact]
        public void FavouritesAreKeptByItemIdInTheSharedList()
        {
            var item = Avc();
            int changes = 0;
            item.FavoritesChanged += () => changes++;
            item.IsFavorite = true;
            item.IsFavorite = true;
            Assert.Contains(item.ID, Persistence.Favorites);
            Assert.True(Avc().IsFavorite); // same renderer and template ids
            item.IsFavorite = false;
            Assert.DoesNotContain(item.ID, Persistence.Favorites);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void GlobalFilterDropsNonDefaultFormatsDisabledAndMismatchingTemplatesAndStoresItsSwitches()
        {
            var global = new RenderTemplateItemFilter();
            var data = new FilterData { ResolutionActive = true, DefaultFormats = true, EnabledFormats = true };
            global.Restore(data);
            var match = Avc(); match.IsEnabled = true; match.PropertyMatch = new PropertyMatch { Resolution = true };
            var otherSize = Avc(); otherSize.IsEnabled = true; otherSize.PropertyMatch = new PropertyMatch { Resolution = false };
            var disabled = Avc(); disabled.PropertyMatch = new PropertyMatch { Resolution = true };
            var mp4v2 = Item(Renderer.CLSID_CSfMP4v2RenderFileClass, true, true, null); mp4v2.IsEnabled = true; mp4v2.PropertyMatch = new PropertyMatch { Resolution = true };

            Assert.True(global.Evaluate(match));
            Assert.False(global.Evaluate(otherSize));
            Assert.False(global.Evaluate(disabled));
            Assert.False(global.Evaluate(mp4v2));

            global.Video.AreSubFiltersActive = false;
            Assert.True(global.Evaluate(otherSize));
            var stored = new FilterData();
            global.Store(stored);
            Assert.False(stored.ResolutionActive);
            Assert.True(stored.DefaultFormats && stored.EnabledFormats && global.IsAnyFilterActive);
        }
    }

    /// <summary>D4: next version number from the files already in the folder.</summary>
    [Collection("Part010")]
    public class Part010VersionTests
    {
        [Fact]
        public void NextVersionFollowsTheHighestExistingNumber()
        {
            string dir = Path.Combine(Path.GetTempPath(), "p010v" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                Assert.Equal(1, VersionManager.GetNextVersion(dir, "Clip_%(count)", ".mp4"));
                foreach (string f in new[] { "Clip_3.mp4", "Clip_12.mp4", "Clip_99.mov", "Other_50.mp4" })
                    File.WriteAllText(Path.Combine(dir, f), "");
                VersionManager.InvalidateDirectoryCache(dir, ".mp4");
                Assert.Equal(13, VersionManager.GetNextVersion(dir, "Clip_%(count)", ".mp4"));
                // Other tokens are wildcards when no handler resolves them.
                Assert.Equal(51, VersionManager.GetNextVersion(dir, "%(name)_%(version)", ".mp4"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
