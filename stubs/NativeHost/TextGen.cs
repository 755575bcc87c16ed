// Stand-in for the host's native video-FX / media-generator layer that loads 009 through COM: the
// shortest example of its part. It creates FilterFactory3 through IFilterFactory, lists
// presets, creates filters, executes a frame into a buffer (32-bit and half-float), saves, loads and
// interpolates parameters through native COM IStreams, then creates an editor, shows its window in a
// form, edits a value as a user would and prints what the editor reported.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CalsaVel.Host.ComStream;
using CalsaVel.RaldaVo.TextGen.ControlLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.Interop;

namespace NativeHost
{
    static class TextGen
    {
        public static void Run(string filter)
        {
            IFilterFactory factory = new FilterFactory3();

            int presets = factory.PresetCount(filter);
            Console.WriteLine($"{filter}: {presets} presets: " + string.Join(", ", Enumerable.Range(0, presets).Select(i => factory.PresetDescription(filter, i))));

            IFilterObject fx = factory.CreateFilterEx(filter, presets > 1 ? 1 : -1);
            Console.WriteLine($"frame: {Frame(fx, 0.0)}");
            if (fx is IFilterFloatFormatExecute fl) Console.WriteLine($"half-float frame: {FloatFrame(fl)}");

            byte[] saved = Save(fx);
            Console.WriteLine($"saved {saved.Length} bytes");
            IFilterObject loaded = factory.CreateFilter(filter);
            Load(loaded, saved);
            Console.WriteLine("loaded: " + (Save(loaded).SequenceEqual(saved) ? "same parameters" : "different parameters"));

            if (presets > 2)
            {
                byte[] from = Save(factory.CreateFilterEx(filter, 1)), to = Save(factory.CreateFilterEx(filter, 2));
                Console.WriteLine("interpolated at 0.5: " + Interpolate(fx, from, to, 0.5));
            }

            ShowEditor(factory, filter);
        }

        /// <summary>Executes one frame over a mid-grey source; returns the first destination pixel.</summary>
        static string Frame(IFilterObject fx, double progress)
        {
            const int w = 64, h = 36, stride = w * 4;
            IntPtr src = Marshal.AllocHGlobal(stride * h), dst = Marshal.AllocHGlobal(stride * h);
            try
            {
                for (int i = 0; i < w * h; i++) Marshal.WriteInt32(src, i * 4, unchecked((int)0xFF808080));
                fx.Execute(dst, stride, src, stride, w, h, 1.0, progress);
                int covered = Enumerable.Range(0, w * h).Count(i => (Marshal.ReadInt32(dst, i * 4) >> 24) != 0);
                return $"pixel(0,0)=0x{Marshal.ReadInt32(dst):X8}, {covered} of {w * h} pixels not transparent";
            }
            finally { Marshal.FreeHGlobal(src); Marshal.FreeHGlobal(dst); }
        }

        static string FloatFrame(IFilterFloatFormatExecute fx)
        {
            const int w = 8, h = 4, stride = w * 8;
            IntPtr src = Marshal.AllocHGlobal(stride * h), dst = Marshal.AllocHGlobal(stride * h);
            try
            {
                ushort half = Half.FromFloat(0.5f), one = Half.FromFloat(1f);
                for (int i = 0; i < w * h; i++)
                    for (int c = 0; c < 4; c++) Marshal.WriteInt16(src, i * 8 + c * 2, (short)(c == 3 ? one : half));
                fx.FloatFormatExecute(dst, stride, src, stride, w, h, 1.0, 0.0);
                return "pixel(0,0) red " + Half.ToFloat((ushort)Marshal.ReadInt16(dst)) + " (source 0.5)";
            }
            finally { Marshal.FreeHGlobal(src); Marshal.FreeHGlobal(dst); }
        }

        public static byte[] Save(IFilterObject fx)
        {
            IntPtr stream = HostStream.Create();
            try
            {
                fx.Serialize(HostStream.Wrap(stream));
                return HostStream.Bytes(stream);
            }
            finally { HostStream.Release(stream); }
        }

        public static void Load(IFilterObject fx, byte[] data)
        {
            IntPtr stream = HostStream.Create(data);
            try { fx.Deserialize(HostStream.Wrap(stream), data.Length); }
            finally { HostStream.Release(stream); }
        }

        /// <summary>Interpolates two saved parameter sets; returns the result's XML.</summary>
        public static string Interpolate(IFilterObject fx, byte[] from, byte[] to, double progress)
        {
            IntPtr output = HostStream.Create(), a = HostStream.Create(from), b = HostStream.Create(to);
            try
            {
                fx.Interpolate(HostStream.Wrap(output), HostStream.Wrap(a), from.Length, HostStream.Wrap(b), to.Length, progress);
                return Encoding.UTF8.GetString(HostStream.Bytes(output));
            }
            finally { HostStream.Release(output); HostStream.Release(a); HostStream.Release(b); }
        }

        /// <summary>The host's change sink for an editor.</summary>
        class ChangeSink : IUIChangeNotify
        {
            public void UIChanged() { Console.WriteLine("editor: changed"); }
            public void ChangedEx(Stream preSerializedStream, bool createUndoHint)
            {
                Console.WriteLine($"editor: changed, {preSerializedStream.Length} bytes of parameters, undo hint {createUndoHint}");
            }
            public void RequestUndoRedo(bool redo) { Console.WriteLine("editor: undo/redo " + redo); }
        }

        static void ShowEditor(IFilterFactory factory, string filter)
        {
            IUIObject ui = factory.CreateEditor(filter, 0, string.Empty);
            if (ui == null) { Console.WriteLine("no editor"); return; }
            ui.SetChangeNotification(new ChangeSink());
            int width = ui.GetRecommendedWidth(), height = ui.GetHeight(width);
            IntPtr hwnd = ui.GetHandle();
            var control = (WidgetHostControl)Control.FromHandle(hwnd);
            using (var form = new Form { Text = filter + " editor", ClientSize = new System.Drawing.Size(width, height) })
            {
                control.Dock = DockStyle.Fill;
                form.Controls.Add(control);
                form.Show();
                Application.DoEvents();
                Console.WriteLine($"editor window shown: {width}x{height}, {control.Host.RootWidget.Children.Count} widget(s)");
                // A user edit: the first numeric editor of the generic editor gets a new value.
                Node root = control.Host.RootWidget;
                Editor valueEditor = null;
                root.Traverse((n, a) => { if (valueEditor == null && n is Editor e && e.Binding == "Intensity") valueEditor = e; return valueEditor == null; }, true, false);
                if (valueEditor != null) valueEditor.Value = 0.9;
                Application.DoEvents();
                form.Close();
            }
        }
    }
}
