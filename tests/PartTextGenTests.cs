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
            settings.SetDefault("PrintAudioFormatID", 2, (int)SDIAudioConfigID.Hz48000_24_8);
            settings.SetInt32("PrintVideoFormatID", 2, (int)SDIVideoConfigID.UHD_2160_2500P);
            settings.SetDouble("RecEngageDelay", 2, 1.5);
            settings.SetInt32("PreviewVideoFormatID", 1, (int)SDIVideoConfigID.HD_1080_5994i);
            PropertyPage page = Decklink(DeviceMode.PRINT);
            page.SetObject(settings);
            page.Apply();

            Assert.Equal((int)SDIVideoConfigID.UHD_2160_2500P, settings.GetInt32("PrintVideoFormatID", 2));
            Assert.True(settings.Contains("PrintAudioFormatID", 2)); // missing value: its default was selected and written
            Assert.Equal((int)SDIAudioConfigID.Hz48000_24_8, settings.GetInt32("PrintAudioFormatID", 2));
            Assert.Equal(1.5, settings.GetDouble("RecEngageDelay", 2));
            Assert.False(settings.Contains("PreviewBias", 1)); // print mode writes no preview (flag 1) values
        }

        [Fact]
        public void DecklinkPreviewRereadsSettingsChangedByTheDevice()
        {
            var settings = new Settings();
            PropertyPage page = Decklink(DeviceMode.PREVIEW);
            page.SetObject(settings);
            settings.SetUInt32("PreviewBias", 1, 7);
            settings.SetBool("PreviewFormatLock", 1, true);
            page.Apply();

            Assert.Equal(7u, settings.GetUInt32("PreviewBias", 1));
            Assert.True(settings.GetBool("PreviewFormatLock", 1));
            Assert.False(settings.Contains("PrintVideoFormatID", 2));
        }

        [Fact]
        public void AjaPreviewFallsBackToTheDefaultFormatWhenTheStoredOneIsNotOffered()
        {
            var settings = new Settings();
            settings.SetDefault("PreviewVideoConfigID", 1, (int)AjaVideoConfigID.UHD_2160p_2500);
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
            ManagedPropertyPage page = Aja(DeviceMode.Firewire, settings);
            page.Apply();

            Assert.Equal((int)AjaSourceType.HDMI, settings.GetInt32("PrintSourceType", 2));
            Assert.Equal((int)AjaAudioConfigID.Hz48000_16_2, settings.GetInt32("PrintAudioConfigID", 2));
            Assert.Equal(2.5, settings.GetDouble("RecordEngageDelay", 2));
            Assert.False(settings.Contains("PreviewFormatLock", 1));
        }
    }
}
