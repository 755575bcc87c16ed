/*
 * Exercises the external video device property pages and the TextGen filter components. The device
 * tests fill a DeckLink or AJA page with the formats it offers, bind it to a Settings object and
 * check what Apply writes back in each mode. Print keys use flag 2 and preview keys flag 1, and
 * defaults are written where values are missing. The filter tests go through FilterFactory3 with
 * native streams from HostStream to save, load and blend parameters, and they check that an editor
 * change reaches its notification sink. The picture test shows AdvancedPictureControl in a form
 * and renders its widget host into a bitmap.
 */
using System.Windows.Forms;
using CalsaVel.RaldaVo.Aja;
using CalsaVel.RaldaVo.Decklink;
using CalsaVel.RaldaVo.ExternalVideoDevice;
using Xunit;

namespace Tests
{
    /// <summary>Q4 (003 DeckLink page) and Q5 (004 AJA page): settings read into the page and written back by Apply, per mode.</summary>
    public class PartTextGenDeviceTests
    {
        /// <summary>
        /// Builds a DeckLink page that offers two video and two audio formats with 10-bit enabled;
        /// the caller binds the settings.
        /// </summary>
        static PropertyPage Decklink(DeviceMode mode)
        {
            var page = new PropertyPage();
            IDecklinkPropertyPage ip = page;
            ip.Initialize(1033, mode);
            ip.AddVideoConfigID(SDIVideoConfigID.HD_1080_5994i);
            ip.AddVideoConfigID(SDIVideoConfigID.UHD_2160_2500P);
            ip.AddAudioConfigID(SDIAudioConfigID.Hz48000_16_2);
            ip.AddAudioConfigID(SDIAudioConfigID.Hz48000_24_8);
            ip.Enable10Bit(true);
            return page;
        }

        /// <summary>
        /// Builds an AJA page through the factory. It offers two sources and two video formats,
        /// plus two audio formats: one for all sources and one for SDI only. The settings must be
        /// bound before CreateControl, because the page reads them when it loads.
        /// </summary>
        static ManagedPropertyPage Aja(DeviceMode mode, Settings settings)
        {
            IAjaManagedClassFactory factory = new AjaManagedClassFactory();
            factory.Initialize(1033);
            factory.GetPropertyPage(out IAjaVideoProperties ip);
            ip.Initialize(mode);
            ip.InitSourceType(AjaSourceType.SDI);
            ip.InitSourceType(AjaSourceType.HDMI);
            ip.InitVideoConfig(AjaVideoConfigID.HD_1080_5994i);
            ip.InitVideoConfig(AjaVideoConfigID.UHD_2160p_2500);
            ip.InitAudioConfig(AjaAudioConfigID.Hz48000_16_2, AjaSourceTypeFlags.All);
            ip.InitAudioConfig(AjaAudioConfigID.Hz48000_24_8, AjaSourceTypeFlags.SDI);
            var page = (ManagedPropertyPage)ip;
            page.SetObject(settings);
            page.CreateControl(); // the page reads its settings when it loads
            return page;
        }

        [Fact]
        public void DecklinkPrintReadsSettingsAndApplyWritesThemWithDefaultsForMissingValues()
        {
            var settings = new Settings();
            // SetDefault supplies a default without storing a value for the key.
            settings.SetDefault("PrintAudioFormatID", 2, (int)SDIAudioConfigID.Hz48000_24_8);
            settings.SetInt32("PrintVideoFormatID", 2, (int)SDIVideoConfigID.UHD_2160_2500P);
            settings.SetDouble("RecEngageDelay", 2, 1.5);
            // A preview (flag 1) value is present even though the page is in print mode.
            settings.SetInt32("PreviewVideoFormatID", 1, (int)SDIVideoConfigID.HD_1080_5994i);
            PropertyPage page = Decklink(DeviceMode.PRINT);
            page.SetObject(settings);
            page.Apply();

            Assert.Equal((int)SDIVideoConfigID.UHD_2160_2500P, settings.GetInt32("PrintVideoFormatID", 2));
            Assert.True(settings.Contains("PrintAudioFormatID", 2)); // missing value: its default was selected and written
            Assert.Equal((int)SDIAudioConfigID.Hz48000_24_8, settings.GetInt32("PrintAudioFormatID", 2));
            Assert.Equal(1.5, settings.GetDouble("RecEngageDelay", 2));
            Assert.False(settings.Contains("PreviewBias", 1)); // print mode writes no preview (flag 1) values

            // The 2K 1080 23.98p and 25p modes are offered as two modes, and 23.98p chosen is not written as 25p.
            PropertyPage twoK = Decklink(DeviceMode.PRINT);
            ((IDecklinkPropertyPage)twoK).AddVideoConfigID(SDIVideoConfigID.D2K_1080_2397P);
            ((IDecklinkPropertyPage)twoK).AddVideoConfigID(SDIVideoConfigID.D2K_1080_2500P);
            twoK.SetObject(settings);
            twoK.CreateControl();
            // Finds the video combo box as the one among the panels' children that lists
            // HD_1080_5994i; only two levels of controls are searched.
            ComboBox video = null;
            foreach (Control panel in twoK.Controls)
                foreach (Control c in panel.Controls)
                    if (c is ComboBox box && box.FindStringExact("HD_1080_5994i") >= 0) video = box;
            Assert.NotEqual(-1, video.FindStringExact("D2K_1080_2500P"));
            video.SelectedIndex = video.FindStringExact("D2K_1080_2397P");
            Assert.NotEqual(-1, video.SelectedIndex);
            twoK.Apply();
            // This only checks that the written value is not the 25p id.
            Assert.NotEqual((int)SDIVideoConfigID.D2K_1080_2500P, settings.GetInt32("PrintVideoFormatID", 2));
        }

        [Fact]
        public void DecklinkPreviewRereadsSettingsChangedByTheDevice()
        {
            var settings = new Settings();
            PropertyPage page = Decklink(DeviceMode.PREVIEW);
            page.SetObject(settings);
            // The values change after SetObject, as they would when the device changes them, and
            // Apply must re-read them instead of writing back older ones.
            settings.SetUInt32("PreviewBias", 1, 7);
            settings.SetBool("PreviewFormatLock", 1, true);
            page.Apply();

            Assert.Equal(7u, settings.GetUInt32("PreviewBias", 1));
            Assert.True(settings.GetBool("PreviewFormatLock", 1));
            // Preview mode writes no print keys.
            Assert.False(settings.Contains("PrintVideoFormatID", 2));
        }

        [Fact]
        public void AjaPreviewFallsBackToTheDefaultFormatWhenTheStoredOneIsNotOffered()
        {
            var settings = new Settings();
            settings.SetDefault("PreviewVideoConfigID", 1, (int)AjaVideoConfigID.UHD_2160p_2500);
            // SD_2397p is not among the offered formats, so the page selects the default
            // UHD_2160p_2500, and Apply writes that.
            settings.SetInt32("PreviewVideoConfigID", 1, (int)AjaVideoConfigID.SD_2397p);
            settings.SetUInt32("PreviewLatencyFrames", 1, 3);
            ManagedPropertyPage page = Aja(DeviceMode.Preview, settings);
            page.Apply();

            Assert.Equal((int)AjaVideoConfigID.UHD_2160p_2500, settings.GetInt32("PreviewVideoConfigID", 1));
            Assert.Equal(3u, settings.GetUInt32("PreviewLatencyFrames", 1));
            Assert.Equal((int)AjaGenlock.FreeRun, settings.GetInt32("PreviewGenlock", 1)); // missing: first item
            Assert.False(settings.Contains("PrintVideoConfigID", 2));
        }

        [Fact]
        public void AjaPrintOffersOnlyTheAudioFormatsOfTheChosenSource()
        {
            var settings = new Settings();
            settings.SetInt32("PrintSourceType", 2, (int)AjaSourceType.HDMI);
            settings.SetInt32("PrintAudioConfigID", 2, (int)AjaAudioConfigID.Hz48000_24_8); // SDI only
            settings.SetDouble("RecordEngageDelay", 2, 2.5);
            // DeviceMode.Firewire works on the print (flag 2) keys here.
            ManagedPropertyPage page = Aja(DeviceMode.Firewire, settings);
            page.Apply();

            Assert.Equal((int)AjaSourceType.HDMI, settings.GetInt32("PrintSourceType", 2));
            // With HDMI as the source, Hz48000_24_8 is not offered, so Hz48000_16_2, the format
            // offered for all sources, is written.
            Assert.Equal((int)AjaAudioConfigID.Hz48000_16_2, settings.GetInt32("PrintAudioConfigID", 2));
            Assert.Equal(2.5, settings.GetDouble("RecordEngageDelay", 2));
            Assert.False(settings.Contains("PreviewFormatLock", 1));
        }
    }
}

namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml.Linq;
    using CalsaVel.Host.ComStream;
    using CalsaVel.RaldaVo.TextGen.Interop;
    using Xunit;

    /// <summary>Q1-Q3 (009 through FilterFactory3, as the host's effects layer calls it, with native COM streams).</summary>
    public class PartTextGenFilterTests
    {
        /// <summary>
        /// One factory is shared by all filter tests.
        /// </summary>
        static readonly IFilterFactory Factory = new FilterFactory3();

        /// <summary>
        /// Serializes the filter into a new native stream and copies the bytes out; the stream is
        /// released even if Serialize throws.
        /// </summary>
        static byte[] Save(IFilterObject fx)
        {
            IntPtr stream = HostStream.Create();
            try { fx.Serialize(HostStream.Wrap(stream)); return HostStream.Bytes(stream); }
            finally { HostStream.Release(stream); }
        }

        /// <summary>
        /// Strips a leading byte-order mark before parsing, then reads the Intensity element as a
        /// double.
        /// </summary>
        static double Intensity(byte[] xml) { return (double)XElement.Parse(Encoding.UTF8.GetString(xml).TrimStart('\uFEFF')).Element("Intensity"); }

        [Fact]
        public void ExecuteDrawsTheFilterOverTheSourceFrame()
        {
            // Four bytes per pixel, so a row is w × 4 = 64 bytes and each buffer is 64 × 8 = 512
            // bytes.
            const int w = 16, h = 8, stride = w * 4;
            IntPtr src = Marshal.AllocHGlobal(stride * h), dst = Marshal.AllocHGlobal(stride * h);
            try
            {
                // Every source pixel gets the same 32-bit value.
                for (int i = 0; i < w * h; i++) Marshal.WriteInt32(src, i * 4, unchecked((int)0xFF808080));
                // The filter comes from preset 2, which PresetDescription below names
                // _preset_Strong.
                Factory.CreateFilterEx("Softlight", 2).Execute(dst, stride, src, stride, w, h, 1.0, 0.0);
                // Reads the last pixel. Its top byte must be 0xFF and its low byte must rise above
                // the source's.
                int pixel = Marshal.ReadInt32(dst, (w * h - 1) * 4);
                Assert.Equal(0xFF, (pixel >> 24) & 0xFF);
                Assert.True((pixel & 0xFF) > 0x80); // brightened
            }
            finally { Marshal.FreeHGlobal(src); Marshal.FreeHGlobal(dst); }
        }

        [Fact]
        public void SerializedParametersLoadBackIntoANewFilter()
        {
            byte[] strong = Save(Factory.CreateFilterEx("Softlight", 2));
            IFilterObject fx = Factory.CreateFilter("Softlight");
            // A filter from plain CreateFilter saves different bytes, so equality after
            // Deserialize shows that the load took effect.
            Assert.NotEqual(strong, Save(fx));

            IntPtr stream = HostStream.Create(strong);
            try { fx.Deserialize(HostStream.Wrap(stream), strong.Length); }
            finally { HostStream.Release(stream); }

            Assert.Equal(strong, Save(fx));
            // Preset 2 saves an intensity of 1.0.
            Assert.Equal(1.0, Intensity(strong));
        }

        [Fact]
        public void InterpolateBlendsTwoSavedParameterSets()
        {
            byte[] from = Save(Factory.CreateFilterEx("Softlight", 1)), to = Save(Factory.CreateFilterEx("Softlight", 2));
            IntPtr output = HostStream.Create(), a = HostStream.Create(from), b = HostStream.Create(to);
            try
            {
                // Blends preset 1 and preset 2 at 0.5, passing each input stream with its byte
                // length.
                Factory.CreateFilter("Softlight").Interpolate(HostStream.Wrap(output), HostStream.Wrap(a), from.Length, HostStream.Wrap(b), to.Length, 0.5);
                Assert.Equal(0.625, Intensity(HostStream.Bytes(output)), 6);
            }
            finally { HostStream.Release(output); HostStream.Release(a); HostStream.Release(b); }
        }

        [Fact]
        public void PresetNamesFallBackToThePresetKeyAndUnknownFiltersGiveNoObject()
        {
            // Three presets exist; preset 2 has no display name, so its key is returned.
            Assert.Equal(3, Factory.PresetCount("Softlight"));
            Assert.Equal("_preset_Strong", Factory.PresetDescription("Softlight", 2));
            Assert.Null(Factory.CreateFilter("NoSuchFilter"));
        }

        /// <summary>
        /// Records the stream length and undo hint from the last ChangedEx; a length of -1 means it
        /// was never called.
        /// </summary>
        class Sink : IUIChangeNotify
        {
            public long Bytes = -1;
            public bool Undo;
            public void UIChanged() { }
            public void ChangedEx(Stream s, bool undoHint) { Bytes = s.Length; Undo = undoHint; }
            public void RequestUndoRedo(bool redo) { }
        }

        [Fact]
        public void EditorReportsAUserChangeWithTheSavedParameters()
        {
            IUIObject ui = Factory.CreateEditor("Softlight", 0, string.Empty);
            var sink = new Sink();
            ui.SetChangeNotification(sink);
            // The editor's window handle maps back to a WidgetHostControl. Its widget tree is
            // searched for the editor bound to Intensity, and the callback returns false once that
            // editor is found.
            var control = (CalsaVel.RaldaVo.TextGen.ControlLibrary.WidgetHostControl)System.Windows.Forms.Control.FromHandle(ui.GetHandle());
            CalsaVel.RaldaVo.TextGen.CoreUI.Editor intensity = null;
            control.Host.RootWidget.Traverse((n, a) => { if (n is CalsaVel.RaldaVo.TextGen.CoreUI.Editor e && e.Binding == "Intensity") intensity = e; return intensity == null; }, true, false);

            // Setting the value as a user would must raise ChangedEx with a non-empty stream and
            // the undo hint set.
            intensity.Value = 0.9;

            Assert.True(sink.Bytes > 0);
            Assert.True(sink.Undo);
        }
    }
}

namespace Tests
{
    using System.Drawing;
    using System.Windows.Forms;
    using CalsaVel.RaldaVo.TextGen.ControlLibrary;
    using Xunit;

    /// <summary>J7 (002 picture control on the 020 widget framework), shown in a form.</summary>
    public class PartTextGenPictureTests
    {
        [Fact]
        public void PictureControlDrawsItsImageThroughTheWidgetHost()
        {
            // The 400×300 image is larger than the 200×150 client area, so ScaleToFit has to
            // shrink it; a red image must still show red at the center.
            using (var bitmap = new Bitmap(400, 300))
            using (var form = new Form { ClientSize = new Size(200, 150) })
            {
                using (Graphics g = Graphics.FromImage(bitmap)) g.Clear(Color.Red);
                var picture = new AdvancedPictureControl { Dock = DockStyle.Fill };
                form.Controls.Add(picture);
                form.Show();
                picture.Image = bitmap;
                picture.ScaleToFit = true;
                // Processes pending messages so the form and control are laid out before
                // capturing.
                Application.DoEvents();

                using (var shot = new Bitmap(picture.Width, picture.Height))
                {
                    // What the widget host control paints (its OnPaint draws the host the same way).
                    using (Graphics g = Graphics.FromImage(shot)) ((WidgetHostControl)picture.Controls[0]).Host.Draw(g);
                    // The center pixel is checked against thresholds instead of exact red, which
                    // leaves room for scaling.
                    Color center = shot.GetPixel(shot.Width / 2, shot.Height / 2);
                    Assert.True(center.R > 200 && center.G < 60, center.ToString());
                }
                form.Close();
            }
        }
    }
}
