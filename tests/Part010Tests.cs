/*
 * Tests the render dialog: template filters for use cases, demo limits, free search and the global
 * filter; favourites; the next version number for a file-name pattern; and full renders driven
 * through the module's controllers. Some templates are built by hand with Item, from a renderer
 * ID, media flags and an optional edit of a 1920x1080, 29.97 fps, 8 Mb/s, 192 kb/s AAC, .mp4
 * baseline. Others come from the host's own renderers after a controller has cached them. The
 * three classes share one xUnit collection, so their tests do not run alongside each other, which
 * matters because the demo filter, favourites and settings are shared.
 */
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
        /// <summary>
        /// The edit runs before the template is added to its renderer, so each test changes single
        /// values against the baseline; a null edit keeps the baseline.
        /// </summary>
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

        /// <summary>
        /// An MP4 AVC/AAC item at the baseline, which passes the YouTube use case.
        /// </summary>
        static RenderTemplateItem Avc(Action<RenderTemplate> set = null) => Item(Renderer.CLSID_CSfMxAVCAACMP4RenderFileClass, true, true, set);

        [Fact]
        public void EachUseCaseListsItsTemplatesAndRejectsOthers()
        {
            // Each failing item differs from its passing one at a single point: YouTube 8,000,000
            // b/s against 7,999,999; web streaming at 2160p60 53,000,000 against 52,999,999; VFX
            // audio 384,000 against 383,999; podcast audio 384,000 against 384,001; image
            // compositing *.PNG against *.jpg; social media a vertical frame against the landscape
            // baseline; DVD/Blu-ray MP4 v2 against AVC; audio mix FLAC against MP3.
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
            // A TIFF still is refused by the narrower selection.
            Assert.False(UsecaseFilters.ImageCompositing.AdditionalSelectionFilter.Evaluate(Item(Renderer.CLSID_CSfWICRenderFileClass, true, false, t => t.FileExtensions = new[] { "*.tiff" })));
        }

        [Fact]
        public void DemoFilterCapsSizeAndBitrateAndRenderers()
        {
            // 1280x720 passes and the 1920x1080 baseline fails; an MP3 at 64 kb/s passes at 44,100
            // Hz and fails at 48,000 Hz; ProRes fails even at 640x480, so the renderer is checked
            // too.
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
            // The demo filter is shared static state, so the test leaves it inactive again.
            RenderTemplateItemFilter.DemoFilter.IsActive = false;
        }

        [Fact]
        public void SearchTextNeedsEveryTermInSomeDisplayedProperty()
        {
            // With no search text every item passes, and setting the text raises FilterChanged
            // once.
            var filter = new SearchTextFilter { IsActive = true };
            int changes = 0;
            filter.FilterChanged += () => changes++;
            var avc = Avc();
            var mp3 = Item(Renderer.CLSID_CSfMP3RenderFileClass, false, true, t => { t.AudioCodec = "audio/mpeg"; t.FileExtensions = new[] { "*.mp3" }; });

            Assert.True(filter.Evaluate(mp3));
            // Terms are split at semicolons, and the space after one does not count; every term
            // must match some displayed property, so the AVC item passes and the MP3 item fails.
            filter.SearchText = "1920x1080; AAC";
            Assert.Equal(1, changes);
            Assert.True(filter.Evaluate(avc));
            Assert.False(filter.Evaluate(mp3));
            // The 8,000,000 b/s baseline is matched by its displayed form, 8.0 Mb/s.
            filter.SearchText = "8.0 Mb/s";
            Assert.True(filter.Evaluate(avc));
            filter.SearchText = "mp3;stereo";
            Assert.True(filter.Evaluate(mp3));
            Assert.False(filter.Evaluate(avc));
        }

        [Fact]
        public void FavouritesAreKeptByItemIdInTheSharedList()
        {
            // Setting true twice raises one change and clearing it raises the second, so the count
            // is 2.
            var item = Avc();
            int changes = 0;
            item.FavoritesChanged += () => changes++;
            item.IsFavorite = true;
            item.IsFavorite = true;
            Assert.Contains(item.ID, Persistence.Favorites);
            // Favourite state is looked up by ID in Persistence.Favorites, so a separately built
            // item reports it as well.
            Assert.True(Avc().IsFavorite); // same renderer and template ids
            item.IsFavorite = false;
            Assert.DoesNotContain(item.ID, Persistence.Favorites);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void GlobalFilterDropsNonDefaultFormatsDisabledAndMismatchingTemplatesAndStoresItsSwitches()
        {
            var global = new RenderTemplateItemFilter();
            // Restoring the data switches on the resolution, default-format and enabled-format
            // checks; each item that should pass is enabled explicitly, and the one left alone
            // fails.
            var data = new FilterData { ResolutionActive = true, DefaultFormats = true, EnabledFormats = true };
            global.Restore(data);
            var match = Avc(); match.IsEnabled = true; match.PropertyMatch = new PropertyMatch { Resolution = true };
            var otherSize = Avc(); otherSize.IsEnabled = true; otherSize.PropertyMatch = new PropertyMatch { Resolution = false };
            var disabled = Avc(); disabled.PropertyMatch = new PropertyMatch { Resolution = true };
            var mp4v2 = Item(Renderer.CLSID_CSfMP4v2RenderFileClass, true, true, null); mp4v2.IsEnabled = true; mp4v2.PropertyMatch = new PropertyMatch { Resolution = true };

            Assert.True(global.Evaluate(match));
            Assert.False(global.Evaluate(otherSize));
            Assert.False(global.Evaluate(disabled));
            // The MP4 v2 item is enabled and matches on resolution, yet it fails under the format
            // checks.
            Assert.False(global.Evaluate(mp4v2));

            // Turning off the video sub-filters lets the size mismatch through; Store then writes
            // the resolution switch as off while keeping the other two, and the filter still
            // counts as active.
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
                // An empty folder starts at 1.
                Assert.Equal(1, VersionManager.GetNextVersion(dir, "Clip_%(count)", ".mp4"));
                foreach (string f in new[] { "Clip_3.mp4", "Clip_12.mp4", "Clip_99.mov", "Other_50.mp4" })
                    File.WriteAllText(Path.Combine(dir, f), "");
                // The cache for this folder and extension is invalidated after the files are
                // written, before the next lookups.
                VersionManager.InvalidateDirectoryCache(dir, ".mp4");
                // Only .mp4 files that fit Clip_ count, and 12 is their highest number, giving 13;
                // Clip_99.mov has another extension and Other_50 another prefix.
                Assert.Equal(13, VersionManager.GetNextVersion(dir, "Clip_%(count)", ".mp4"));
                // Other tokens are wildcards when no handler resolves them.
                Assert.Equal(51, VersionManager.GetNextVersion(dir, "%(name)_%(version)", ".mp4"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

namespace Tests
{
    /// <summary>D1, D2 through the module's controllers; D3 use-case choice; D4 file-name tokens; property matching.</summary>
    [Collection("Part010")]
    public class Part010RenderTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own temp folder, which holds the project file path and is the render
        /// target; Dispose deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "p010r" + Guid.NewGuid().ToString("N"));
        readonly CalsaVel.Vegas.Vegas vegas;
        readonly RenderDialogModule module = new RenderDialogModule();

        public Part010RenderTests()
        {
            Directory.CreateDirectory(dir);
            vegas = new CalsaVel.Vegas.Vegas(new CalsaVel.Vegas.Project { FilePath = Path.Combine(dir, "MyProj.veg"), RenderPath = dir });
            vegas.Project.Tracks.Add(new VideoTrack(0, "V1"));
            vegas.Project.Tracks[0].Events.Add(new VideoEvent(Timecode.FromSeconds(0), Timecode.FromSeconds(8)));
            // Both recent-list limits are set to 5 before the module is initialised.
            vegas.SetPreference(TPreferenceIntType.MaxRecentRenderTemplate, 5);
            vegas.SetPreference(TPreferenceIntType.MaxRecentDir, 5);
            module.InitializeModule(vegas);
            // Persistence.Settings is shared, so each test resets it to the defaults.
            Persistence.Settings = DefaultSettings.CreateForDefault();
        }

        public void Dispose() => Directory.Delete(dir, true);

        RenderDialogController Controller(string create)
        {
            // The factory methods are non-public, so reflection calls the one named by create;
            // every template of every host renderer is then requested so the item cache is filled
            // before Pick searches it.
            var controller = (RenderDialogController)typeof(RenderDialogModule).GetMethod(create, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(module, null);
            foreach (Renderer r in controller.Vegas.Renderers)
                foreach (RenderTemplate t in r.Templates)
                    controller.RenderTemplateItemCache.RequestFor(r, t);
            return controller;
        }

        /// <summary>
        /// Single throws when no item, or more than one, carries the title.
        /// </summary>
        static IRenderTemplateItem Pick(RenderDialogController c, string title) => c.RenderTemplateItemCache.CachedItems().Single(i => i.Title == title);

        [Fact]
        public void D1_RenderDialogRendersTheChosenTemplateToTheTokenisedFileAndRemembersIt()
        {
            var names = module.GetCustomCommands().Cast<CustomCommand>().Select(c => c.Name).ToArray();
            Assert.Equal(new[] { "RenderDialog", "RenderDialogToNewTrack", "RenderDialogToNewTake", "RenderDialogPrerender" }, names);

            var controller = Controller("CreateDefaultController");
            bool finished = false;
            controller.Finished += () => finished = true;
            var item = Pick(controller, "Internet HD 720p 29.97 fps");
            Assert.True(item.IsEnabled); // allowed in demo mode
            controller.RenderSettings.RenderTemplateItem = item;
            // %(name) gives the project file name without its extension and %(count) starts at 1
            // in the empty folder, so with the template's extension the output is MyProj_1.mp4.
            controller.RenderSettings.TargetFileNameFormat = "%(name)_%(count)";
            // The loop region runs from 2 s to 5 s; with UseLoopRegion set, the render args carry
            // UseSelection and the written file records that range.
            vegas.Transport.LoopRegionStart = Timecode.FromSeconds(2);
            vegas.Transport.LoopRegionLength = Timecode.FromSeconds(3);
            controller.RenderSettings.RenderOptions.UseLoopRegion = true;

            controller.Render();

            string file = Path.Combine(dir, "MyProj_1.mp4");
            Assert.True(finished);
            RenderArgs args = vegas.Renders.Single();
            // Separators are normalised before comparing, since the output path may use
            // backslashes.
            Assert.Equal(file, args.OutputFile.Replace('\\', Path.DirectorySeparatorChar));
            Assert.Same(item.RenderTemplate, args.RenderTemplate);
            Assert.True(args.UseSelection);
            Assert.False(args.UseProjectRotation);
            // The host's render writes a text file naming the template and the range, and these
            // checks read it.
            Assert.Contains("template: MAGIX AVC/AAC MP4 / Internet HD 720p 29.97 fps", File.ReadAllText(file));
            Assert.Contains("range: 00:00:02.000 +00:00:03.000", File.ReadAllText(file));
            // The render puts the template and the file-name format at the head of the recent
            // lists.
            Assert.Equal(item.ID, controller.DialogSettings.RecentlyUsedRenderTemplates.First());
            Assert.Equal("%(name)_%(count)", controller.DialogSettings.RecentFilenames.First());
            // The next render numbers on from the file just written.
            Assert.Equal("MyProj_2", controller.RenderSettings.ResultingFileName);

            // The dialog settings are written as XML and read back.
            string settingsFile = Path.Combine(dir, "RenderDialog.settings");
            controller.DialogSettings.Save(settingsFile);
            RenderDialogSettings loaded = null;
            // Load hands the parsed settings to a callback rather than returning them.
            RenderDialogSettings.Load(settingsFile, data => loaded = data);
            Assert.Equal(item.ID, loaded.RecentlyUsedRenderTemplates.First());
            Assert.True(loaded.RenderOptions.UseLoopRegion);
        }

        [Fact]
        public void ChosenProxySwapPutsOriginalMediaBackBeforeTheRender()
        {
            // The proxy media stores its original file path in custom data under a fixed key, and
            // its take is added to the event. With SwapFiles on, rendering makes the original
            // media the active take again and still renders once.
            var proxy = new Media(Path.Combine(dir, "clip.sfvp0"));
            proxy.CustomData.SetObject(new Guid(0x19B1DB9B, 0xD95A, 0x4DE7, 0x94, 0xAD, 0xC6, 0xD4, 0xF7, 0x6F, 0x40, 0x39), Path.Combine(dir, "clip.mp4"));
            var ev = vegas.Project.Tracks[0].Events[0];
            ev.Takes.Add(new Take(proxy.Streams[0]));
            var controller = Controller("CreateDefaultController");
            controller.RenderSettings.RenderTemplateItem = Pick(controller, "Internet HD 720p 29.97 fps");
            controller.RenderSettings.RenderOptions.SwapFiles = true;

            controller.Render();

            Assert.Equal(Path.Combine(dir, "clip.mp4"), ev.ActiveTake.Media.FilePath);
            Assert.Single(vegas.Renders);
        }

        [Fact]
        public void D2_TakeAndPrerenderDialogsFillRenderArgsForTheHost()
        {
            // The take filter refuses a video renderer and the take controller offers no video, so
            // an audio template is picked.
            Assert.False(RendererFilterFunctions.Mode.RenderToTakeFilter(vegas.Renderers.First(r => r.SupportsVideo)));
            var take = Controller("CreateToNewTakeController");
            Assert.False(take.FilterAvailability.Video);
            take.RenderSettings.RenderTemplateItem = Pick(take, "64 Kbps, Voice");
            // Take and prerender renders fill Rendering.FilledRenderArgs for the host and leave
            // vegas.Renders empty; the prerender args carry no output file but do carry the
            // template.
            take.Render();
            Assert.EndsWith(".mp3", Rendering.FilledRenderArgs.OutputFile);
            Assert.Empty(vegas.Renders);

            var prerender = Controller("CreatePrerenderController");
            prerender.RenderSettings.RenderTemplateItem = Pick(prerender, "Internet HD 720p 29.97 fps");
            prerender.Render();
            Assert.Null(Rendering.FilledRenderArgs.OutputFile);
            Assert.Equal("Internet HD 720p 29.97 fps", Rendering.FilledRenderArgs.RenderTemplate.Name);
        }

        [Fact]
        public void D3_UseCaseTilePicksTheClosestMatchingTemplate()
        {
            var controller = Controller("CreateDefaultController");
            // SelectTemplateFor chooses from RenderTemplateList, so the list is filled from the
            // cache first.
            controller.RenderTemplateList = new System.Collections.ObjectModel.ObservableCollection<IRenderTemplateItem>(controller.RenderTemplateItemCache.CachedItems());
            controller.SelectTemplateFor(UsecaseFilters.Youtube);
            Assert.Equal("Internet HD 1080p 29.97 fps", controller.RenderSettings.RenderTemplateItem.Title);
            controller.SelectTemplateFor(UsecaseFilters.SocialMedia);
            Assert.Equal("Vertical 1080x1920 29.97 fps", controller.RenderSettings.RenderTemplateItem.Title);
            // No MP4 (v2) template for the narrower selection: the closest listed match is taken.
            controller.SelectTemplateFor(UsecaseFilters.DVDBluRay);
            Assert.Equal("Internet HD 1080p 29.97 fps", controller.RenderSettings.RenderTemplateItem.Title);
            // With only audio templates listed there is no YouTube candidate, and the selection
            // becomes null.
            controller.RenderTemplateList = new System.Collections.ObjectModel.ObservableCollection<IRenderTemplateItem>(controller.RenderTemplateItemCache.CachedItems().Where(i => !i.HasVideo));
            controller.SelectTemplateFor(UsecaseFilters.Youtube);
            Assert.Null(controller.RenderSettings.RenderTemplateItem);
        }

        [Fact]
        public void D4_EachTokenKindResolvesFromTemplateOrProject()
        {
            // The settings come from one controller and the item from a second, and the handler
            // resolves tokens against those settings.
            var settings = Controller("CreateDefaultController").RenderSettings;
            settings.RenderTemplateItem = Pick(Controller("CreateDefaultController"), "Internet HD 720p 29.97 fps");
            var handler = new FilenameTokenHandler(settings);
            // Tokens without =project read the template and tokens with it read the project, so
            // the width is 1280 from the 720p template while the project height is 1080; count=pad
            // gives 001 in the empty folder; %(time=%) and unknown tokens are left as written.
            var expected = new Dictionary<string, string>
            {
                { "%(name)", "MyProj" }, { "%(title)", "Internet HD 720p 29.97 fps" }, { "%(title=project)", "MyProj" },
                { "%(fps)", "29.97" }, { "%(resolution)", "1280x720" }, { "%(resolution=project)", "1920x1080" },
                { "%(width)", "1280" }, { "%(height=project)", "1080" }, { "%(aspect)", "1" }, { "%(order)", "Progressive" },
                { "%(vbps=mbps)", "8.0" }, { "%(ratio)", "16_9" }, { "%(ratio=y)", "9" }, { "%(hdr)", "SDR" },
                { "%(mode)", "Stereo" }, { "%(mode=project)", "Stereo" }, { "%(bitdepth)", "16" }, { "%(abps=kbps)", "320.0" },
                { "%(acodec)", "audio/aac" }, { "%(rate=khz)", "48.0" }, { "%(count=pad)", "001" },
                { "%(time=yyyy)", DateTime.Now.ToString("yyyy") }, { "%(time=%)", "%(time=%)" }, { "%(nosuchtoken)", "%(nosuchtoken)" },
            };
            foreach (var pair in expected)
                Assert.Equal(pair.Key + "=" + pair.Value, pair.Key + "=" + handler.Process(pair.Key));
            // The time token without a format names no folders and no drive: no slash or colon.
            Assert.DoesNotMatch("[/:]", handler.Process("%(time)"));
            // A text whose only token is unknown has no valid command.
            Assert.False(handler.HasValidCommand("plain %(nosuchtoken)"));
            // Highlighting splits the text into literal and token parts and marks the resolved
            // width as a token.
            var parts = handler.ProcessWithHighlighting("a %(width) b");
            Assert.Equal(new[] { "a ", "1280", " b" }, parts.Select(p => p.Text));
            Assert.True(parts[1].IsToken);
        }

        [Fact]
        public void PropertyMatchComparesTemplateWithProject()
        {
            var controller = Controller("CreateDefaultController");
            // The 1080p template matches the project fully; the 720p one mismatches on resolution
            // but matches the ratio, and scores 1.
            var full = Pick(controller, "Internet HD 1080p 29.97 fps").PropertyMatch;
            Assert.True(full.FullMatch);
            var small = Pick(controller, "Internet HD 720p 29.97 fps").PropertyMatch;
            Assert.False(small.Resolution);
            Assert.True(small.Ratio);
            Assert.Equal(1u, small.MatchDifferenceValue);
            // With the master bus switched to surround, the MP3 template mismatches on sample rate
            // and channels and scores 2, while still counting as a resolution match.
            vegas.Project.Audio.MasterBusMode = AudioBusMode.Surround;
            var mp3 = PropertyMatcher.Evaluate(controller.Vegas.Project, Pick(controller, "192 Kbps, CD Transparent Audio"));
            Assert.False(mp3.SampleRate);
            Assert.False(mp3.Channels);
            Assert.True(mp3.Resolution);
            Assert.Equal(2u, mp3.MatchDifferenceValue);
        }
    }
}
