// Stand-in for the native device plug-ins (DeckLink, AJA) that host 003's and 004's property pages:
// the shortest example of their part. It creates each page through its COM-facing interface,
// hands it a settings object (SetObject), shows it in a form, picks the last format in each list
// as a user would, calls Apply() and prints the settings the page wrote.
using System;
using System.Linq;
using System.Windows.Forms;
using CalsaVel.RaldaVo.Aja;
using CalsaVel.RaldaVo.Decklink;
using CalsaVel.RaldaVo.ExternalVideoDevice;

namespace NativeHost
{
    static class Devices
    {
        public static void Run(string which, DeviceMode mode)
        {
            var settings = new Settings();
            ManagedPropertyPage page;
            if (which == "decklink")
            {
                var p = new PropertyPage();
                IDecklinkPropertyPage ip = p;
                ip.Initialize(1033, mode);
                foreach (SDIVideoConfigID id in new[] { SDIVideoConfigID.HD_1080_5994i, SDIVideoConfigID.HD_1080_2997p, SDIVideoConfigID.UHD_2160_2500P })
                    ip.AddVideoConfigID(id);
                foreach (SDIAudioConfigID id in new[] { SDIAudioConfigID.Hz48000_16_2, SDIAudioConfigID.Hz48000_24_8 })
                    ip.AddAudioConfigID(id);
                ip.Enable10Bit(true);
                settings.SetDefault("PreviewVideoFormatID", 1, (int)SDIVideoConfigID.HD_1080_5994i);
                settings.SetDefault("PrintVideoFormatID", 2, (int)SDIVideoConfigID.HD_1080_5994i);
                settings.SetDefault("PrintAudioFormatID", 2, (int)SDIAudioConfigID.Hz48000_16_2);
                page = p;
            }
            else
            {
                IAjaManagedClassFactory factory = new AjaManagedClassFactory();
                factory.Initialize(1033);
                factory.GetPropertyPage(out IAjaVideoProperties ip);
                ip.Initialize(mode);
                ip.InitSourceType(AjaSourceType.SDI);
                ip.InitSourceType(AjaSourceType.HDMI);
                foreach (AjaVideoConfigID id in new[] { AjaVideoConfigID.HD_1080_5994i, AjaVideoConfigID.HD_1080_2997p, AjaVideoConfigID.UHD_2160p_2500 })
                    ip.InitVideoConfig(id);
                ip.InitAudioConfig(AjaAudioConfigID.Hz48000_16_2, AjaSourceTypeFlags.All);
                ip.InitAudioConfig(AjaAudioConfigID.Hz48000_24_8, AjaSourceTypeFlags.SDI);
                settings.SetDefault("PreviewVideoConfigID", 1, (int)AjaVideoConfigID.HD_1080_5994i);
                settings.SetDefault("PrintVideoConfigID", 2, (int)AjaVideoConfigID.HD_1080_5994i);
                page = (ManagedPropertyPage)ip;
            }
            page.SetObject(settings);
            using (var form = new Form { Text = which + " " + mode, ClientSize = page.Size })
            {
                page.Dock = DockStyle.Fill;
                form.Controls.Add(page);
                form.Show();
                Application.DoEvents();
                foreach (ComboBox box in All(page).OfType<ComboBox>().Where(b => b.Items.Count > 0))
                    box.SelectedIndex = box.Items.Count - 1;
                Application.DoEvents();
                Console.WriteLine($"{which} page ({mode}) shown: " + string.Join(", ", All(page).OfType<ComboBox>().Select(b => b.Text)));
                page.Apply();
                form.Close();
            }
            foreach (var kv in settings.Values.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                Console.WriteLine($"  {kv.Key} = {kv.Value}");
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (Control d in All(child)) yield return d;
            }
        }
    }
}
