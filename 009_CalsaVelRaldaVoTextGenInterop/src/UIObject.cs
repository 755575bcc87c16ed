/*
 * Wraps one filter object in an editor UI for a native host. The constructor picks a TitlerEditor
 * for Titler objects and a MetaObjectEditor for anything else, binds the editor to the object and,
 * on high-DPI screens, fixes a scaled layout size. GetHandle lazily places the editor in a
 * WidgetHostControl and hands its window handle to the host. Deserialize reads that control, so it
 * expects GetHandle to have run first. Editor change and undo events flow back through the
 * IUIChangeNotify given to SetChangeNotification, and clearing it saves Titler preferences. Ruler
 * time text goes through the TimecodeFormatter members to the host's ISfFormatTimecode service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using CalsaVel.RaldaVo.TextGen.Interop;
using CalsaVel.RaldaVo.TextGen.ControlLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Scripting;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.Layout;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary.TimelineEditor;

namespace CalsaVel.RaldaVo.TextGen.Interop
{
    /// <summary>
    /// Implements IUIObject for the host, and TimecodeFormatter so that a TitlerEditor's ruler can
    /// format times through this instance.
    /// </summary>
    public class UIObject : IUIObject, TimecodeFormatter
    {

        #region Private data
        /// <summary>
        /// These style sheets are static and loaded on first use, so every UIObject in the process
        /// shares one parsed copy per editor kind.
        /// </summary>
        private static StyleSheet dialogStyleSheet = null;
        private static StyleSheet titlerStyleSheet = null;

        private Editor editor;
        private WidgetHostControl control;
        private IUIChangeNotify notify;
        private ISfFormatTimecode formatService;
        private RulerFormat rulerFormat = new RulerFormat();
        private Object obj;
        private bool dpiActive = false;
        private int dpiWidth;
        private int dpiHeight;
        /// <summary>
        /// Stays 1.0 unless the constructor reads the screen DPI.
        /// </summary>
        private float dpiScale = 1.0f;
        private bool testScripting;

        #endregion
        #region Constructor/destructor
        public UIObject(Object obj, string referencePage)
        {
            this.obj = obj;

            if (obj is Titler)
            {
                if (titlerStyleSheet == null)
                {
                    titlerStyleSheet = StyleSheet.Deserialize(typeof(TitlerEditor), "titlerappstylesheet.xml");
                }
                TitlerEditor titler = new TitlerEditor(titlerStyleSheet, titlerStyleSheet.GetSkin(null, typeof(TitlerEditor), "editor"));

                // Get preferences
                CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary.Titler.Preferences prefs = (CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary.Titler.Preferences)
                    CalsaVel.RaldaVo.TextGen.CoreGraphics.TitlerEnvironment.LoadConfiguration("config.xml",
                        typeof(CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary.Titler.Preferences));

                // Stored preferences replace the editor's defaults only when config.xml yields a
                // value. They are written back in SetChangeNotification(null).
                if (prefs != null)
                {
                    titler.Preferences = prefs;
                }

                editor = titler;
            }
            else
            {
                if (dialogStyleSheet == null)
                {
                    dialogStyleSheet = StyleSheet.Deserialize(typeof(MetaObjectEditor), "plugindialogstylesheet.xml");
                }
                editor = new MetaObjectEditor(dialogStyleSheet, dialogStyleSheet.GetSkin(null, typeof(MetaObjectEditor), "editor"), this.obj.GetType());
                editor.ParameterMaskTags.AddTags("Enable"); // Added for Vegas Stabilization filter.

                MetaObjectEditor o = (MetaObjectEditor)editor;
                // Only MetaObjectEditor raises Command and PageChangeNotify, so the help, logo and
                // page-change handlers run only for non-Titler objects.
                o.Command += new MetaObjectEditor.CommandHandler(editor_Command);
                o.PageChangeNotify += new MetaObjectEditor.PageChangeNotifyHandler(editor_PageChangeNotify);
            }

            //	Remove "MetaObjectEditor" from the binding... let it show up as "object"
            editor.Binding = string.Empty;

            if (editor is MetaObjectEditor)
            {
                MetaObjectEditor meo = (MetaObjectEditor)editor;
                // The requested page is set just around the DataContext assignment and then reset
                // to empty.
                meo.ActivePropertyPage = referencePage;
                meo.DataContext = obj;
                meo.ActivePropertyPage = string.Empty;
            }
            else
            {
                editor.DataContext = obj;
            }

            editor.Box.ContentRectangle = new LayoutRectangle(LayoutRectangle.Preset.FillCanvasTotal);
            editor.Box.ContentRectangle.Width.Offset = -1;	// Don't fill right edge
            editor.Box.ContentRectangle.Width.OffsetType = LayoutValue.UnitType.Units;
            editor.Box.ContentRectangle.Height.Offset = -1;	// Don't fill bottom edge
            editor.Box.ContentRectangle.Height.OffsetType = LayoutValue.UnitType.Units;
            editor.Visible = true;
            // These three handlers are the only route by which editor edits and undo requests
            // reach the host.
            editor.Changed += new Editor.ChangeHandler(editor_Changed);
            editor.ChangedEx += new Editor.ChangeHandlerEx(editor_ChangedEx);
            editor.UndoRedoRequested += new Editor.UndoRedoRequestHandler(editor_UndoRedo);

            dpiActive = false;
            // Screen DPI is read from a Graphics on a throwaway 32x32 bitmap. dpiScale is DpiY /
            // 96, so 96 dpi gives 1.0 and 192 dpi gives 2.0.
            Bitmap bitmap = new Bitmap(32, 32);
            Graphics gfx = Graphics.FromImage(bitmap);
            if (gfx != null)
            {
                // Get the screen DPI
                dpiScale = gfx.DpiY / 96.0f;
                // Scaling starts only above 1.5: 144 dpi gives exactly 1.5 and stays unscaled.
                dpiActive = dpiScale > 1.5f;

                // Dispose of our graphics device
                gfx.Dispose();
            }
            bitmap.Dispose();

            if (dpiActive)
            {
                // dpiActive is held false while measuring so that GetRecommendedWidth returns its
                // unscaled base. For a non-Titler at scale 2.0, dpiWidth is 440 * 2 * 0.5625 = 495
                // units and dpiHeight is ceil(GetHeight(495) * 2).
                dpiActive = false;
                dpiWidth = (int)System.Math.Ceiling(this.GetRecommendedWidth() * dpiScale * 0.5625f);
                dpiHeight = (int)System.Math.Ceiling((this.GetHeight(dpiWidth) * dpiScale));
                dpiActive = true;
                // Subscribed only in DPI mode, so editor_DynamicLayout runs only when scaling is
                // active.
                editor.DynamicLayout += new CanvasNode.DynamicLayoutHandler(editor_DynamicLayout);
            }
        }

        /// <summary>
        /// Pins the canvas to the precomputed dpiWidth by dpiHeight and scales it by dpiScale,
        /// ignoring the offered layoutWidth and layoutHeight. The transform is reset before scaling
        /// so the result does not depend on the transform left by an earlier pass.
        /// </summary>
        void editor_DynamicLayout(CanvasNode canvas, double layoutWidth, double layoutHeight)
        {
            LayoutValue height = new LayoutValue(dpiHeight, LayoutValue.UnitType.Units);
            LayoutValue width = new LayoutValue(dpiWidth, LayoutValue.UnitType.Units);
            canvas.Box.ContentRectangle = new LayoutRectangle(width, height);
            canvas.LayoutTransform.Reset();
            canvas.LayoutTransform.Scale((double)dpiScale, (double)dpiScale);
        }
        #endregion
        #region IUIObject Members

        /// <summary>
        /// Creates the host control on the first call and returns the same handle afterwards. The
        /// editor's style sheet becomes the host's root style sheet.
        /// </summary>
        public IntPtr GetHandle()
        {
            IntPtr result;

            if (control != null)
            {
                return control.Handle;
            }
            control = new WidgetHostControl();
            control.Host.Add(editor);
            control.Host.RootStyleSheet = editor.StyleSheet;

            result = control.Handle;
            return result;
        }

        public int GetRecommendedWidth()
        {
            int result;

            // Titler editors get a fixed base width of 880 and all other editors 440.
            if (this.obj is Titler)
            {
                result = 880;
            }
            else
            {
                result = 440;
            }

            if (dpiActive)
            {
                // In DPI mode the base is enlarged, e.g. 440 at scale 2.0 becomes (int)(440 * 2 *
                // 1.4) = 1232.
                result = (int)(result * dpiScale * 1.4f);
            }

            return result;
        }


        public int GetHeight(int width)
        {
            int result;
            // A Titler's height is a fixed 540 whatever the width. Other editors are auto-sized to
            // the given width and their height is rounded up, e.g. 312.2 becomes 313.
            if (this.obj is Titler)
            {
                result = 540;
            }
            else
            {
                editor.Autosize(width);
                result = (int)System.Math.Ceiling(editor.Dimensions.Height);
                // Softlight objects get 80 extra units on top of the measured height.
                if (this.obj is Softlight)
                {
                    result = result + 80;
                }
            }

            return result;
        }

        private void ScriptChange()
        {
        }


        [Conditional("DEBUG")]
        private void TestScripting()
        {
            //	Test script interface

            if ((testScripting) && (obj is Titler))
            {
                ScriptableTitler scriptObj = new ScriptableTitler((Titler)obj);
                scriptObj.Modified += new ScriptableTitler.ModifyNotification(ScriptChange);

                int blockCount = scriptObj.BlockCount;
                for (int index = 0; index < blockCount; index++)
                {
                    ScriptableTextBlock block2 = scriptObj.GetBlock(index);
                }

                ScriptableTextBlock block = scriptObj.GetBlock(0);
                if (block != null)
                {
                    block.ReplaceSubstring(0, block.Text.Length, "one two three\nfour five siz");
                }
            }
        }

        [Conditional("DEBUG")]
        private void DebugUndo()
        {
            UIObject.undoCount++;
        }

        private static int undoCount = 0;

        public void Deserialize(IStream stream, int cbStream)
        {
            try
            {
                // While the host control holds mouse capture, incoming state is dropped and the
                // current object is kept. control is created by GetHandle, so that must have been
                // called before this.
                if (control.Host.HasCapture)
                {
                    return;
                }
                // Replaces obj with a new instance of the same runtime type, read from the stream,
                // and then rebinds the editor to it.
                obj = FilterFactory3.Deserialize(obj.GetType(), stream, cbStream);
                UpdateEditor();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The caller's COM stream reference is released on every path, including the early
                // capture return and failures.
                Marshal.ReleaseComObject(stream);
            }
        }

        public void Serialize(IStream stream)
        {
            try
            {
                // Writes the current obj to the stream. The stream reference is released in the
                // finally block whether or not writing succeeds.
                FilterFactory3.Serialize(obj, stream);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Marshal.ReleaseComObject(stream);
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "closePreserializedStream")]
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times.", MessageId = "preserializedStream")]
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.IO.Stream.CopyTo(System.IO.Stream)")]
        public void SerializeEx(IStream streamTarget, System.IO.Stream preserializedStream, bool disposePreserializedStream)
        {
            try
            {
                // Copies the already serialized bytes into the COM target instead of serializing
                // obj again.
                FilterFactory3.CopyStream(streamTarget, preserializedStream, true);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                Marshal.ReleaseComObject(streamTarget);
                // streamTarget is always released. The managed stream is closed and disposed only
                // when disposePreserializedStream is true; otherwise its owner keeps it.
                if (disposePreserializedStream)
                {
                    preserializedStream.Close();
                    preserializedStream.Dispose();
                }
            }
        }

        public void SetChangeNotification(IUIChangeNotify notify)
        {
            // The previously held listener is released before the new one is stored.
            if (this.notify != null)
            {
                Marshal.ReleaseComObject(this.notify);
            }

            // A null argument means detach. A TitlerEditor then writes its preferences to
            // config.xml, the counterpart to the load in the constructor.
            if (notify == null)
            {
                if (this.editor is TitlerEditor)
                {
                    TitlerEditor titlerEditor = (TitlerEditor)editor;

                    CalsaVel.RaldaVo.TextGen.CoreGraphics.TitlerEnvironment.SaveConfiguration("config.xml",
                        (CalsaVel.RaldaVo.TextGen.CoreGraphics.FilterLibrary.Titler.Preferences)titlerEditor.Preferences);
                }
            }

            this.notify = notify;
        }

        public void SetFormatTimecodeService(ISfFormatTimecode service)
        {
            if (formatService != null)
            {
                Marshal.ReleaseComObject(formatService);
            }
            formatService = service;

            if (this.editor != null)
            {
                if (this.editor is TitlerEditor)
                {
                    TitlerEditor titlerEditor = (TitlerEditor)editor;
                    // After the service is stored, a TitlerEditor's ruler is pointed back at this
                    // object, so its time labels come from the Convert methods below through the
                    // service.
                    rulerFormat.Formatter = this;
                    titlerEditor.SetRulerFormat(rulerFormat);
                }
            }
        }

        public void SetRulerFormat(int eFormat, uint dwSampleRate, double dFrameRate, double dTempo,
            short wBeatValue, short wBeatsPerMeasure, int cTicksPerBeat)
        {
            if (this.editor is TitlerEditor)
            {
                TitlerEditor titlerEditor = (TitlerEditor)editor;
                // A new RulerFormat replaces the old one, so Formatter has to be set again on the
                // fresh instance before it goes to the editor.
                rulerFormat = new RulerFormat(eFormat, dwSampleRate, dFrameRate, dTempo, wBeatValue, wBeatsPerMeasure, cTicksPerBeat);
                rulerFormat.Formatter = this;
                titlerEditor.SetRulerFormat(rulerFormat);
            }
        }

        /// <summary>
        /// Host time values are in units of 1/10,000,000 second, and dividing by this constant
        /// gives seconds, e.g. 25,000,000 becomes 2.5.
        /// </summary>
        const long NanosPerSecond = 10000000;

        public void SetRulerLength(long nanoTime)
        {
            // Zero or negative lengths are ignored and leave the current ruler length in place.
            if (nanoTime <= 0)
            {
                return;
            }

            if (this.editor is TitlerEditor)
            {
                TitlerEditor titlerEditor = (TitlerEditor)editor;
                titlerEditor.SetRulerLength((double)nanoTime / NanosPerSecond);
            }
        }

        public void SetDisplayAspect(int width, int height, double pixelAspect)
        {
            if (this.editor is TitlerEditor)
            {
                TitlerEditor titlerEditor = (TitlerEditor)editor;
                titlerEditor.SetDisplayAspect(width, height, pixelAspect);
            }
        }

        void editor_ChangedCommon(Editor.ChangeDetails change)
        {
            // Acts only for a defined change flagged PeerModifier. The editor then re-reads its
            // data context, reapplies layout and restores focus in its host.
            if (change != CalsaVel.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.Undefined && change.PeerModifier)
            {
                //	Additional editing--update editor contents
                editor.OnDataContextChange(true);
                editor.ApplyLayoutChange();
                WidgetHost host = (WidgetHost)editor.Host;
                host.RestoreFocus();
            }
        }

        void editor_ChangedEx(Node editor, Stream preserializedStream, Editor.ChangeDetails change)
        {
            editor_ChangedCommon(change);
            if (this.notify != null)
            {
                // Undefined changes never carry an undo hint; any other change passes on its own
                // UndoHint.
                bool undoHint = change != CalsaVel.RaldaVo.TextGen.CoreUI.Editor.ChangeDetails.Undefined ? change.UndoHint : false;
                this.notify.ChangedEx(preserializedStream, undoHint);
            }
        }

        void editor_Changed(Node editor, Editor.ChangeDetails change)
        {
            // Both change handlers run the common refresh first and then notify the host. The host
            // listener may be absent until SetChangeNotification supplies one.
            editor_ChangedCommon(change);
            if (this.notify != null)
            {
                this.notify.UIChanged();
            }
        }

        void editor_UndoRedo(Editor editor, bool redo)
        {
            if (this.notify != null)
            {
                this.notify.RequestUndoRedo(redo);
            }
        }


        static Dictionary<Type, int> HtmlTopicIDs = new Dictionary<Type, int>
        {
            { typeof(Softlight), 6080 },              // Glow
			{ typeof(FillLight), 6090 },              // Light Emboss
			{ typeof(Glint), 6040 },               // Sparkle
			{ typeof(Rays), 6050 },                // Ray
			{ typeof(Defocus), 6060 },             // Diffuse Glow
			{ typeof(Starburst), 6070 },              // Star Burst
		};

        int m_topicid;
        /// <summary>
        /// Stores the help path and topic id exactly as the host gives them, for use only by
        /// editor_DoHelp.
        /// </summary>
        public void SetHelpInfo([MarshalAs(UnmanagedType.LPWStr)]string helppath, int topicid)
        {
            m_helppath = helppath;
            m_topicid = topicid;
        }

        string m_helppath = String.Empty;

        void editor_DoHelp()
        {
            // The topic id is passed as its decimal string with HelpNavigator.TopicId.
            Help.ShowHelp(control, m_helppath, HelpNavigator.TopicId, m_topicid.ToString());
        }

        void editor_PageChangeNotify()
        {
            // Page changes are forwarded to the host only in DPI mode.
            if (this.dpiActive)
            {
                this.notify.UIChanged();
            }
        }

        void editor_Command(MetaObjectEditor editor, string id, Node node)
        {
            if (id == "help")
            {
                // Exceptions from showing help are caught and discarded, so a failing help call
                // leaves the editor running.
                try
                {
                    editor_DoHelp();
                }
                catch (Exception) { }
            }
            else if (id == "logo")
            {
                // The logo command opens a fixed web address with the system's default handler.
                Process.Start("http://www.vendor.example");
            }
        }

        void UpdateEditor()
        {
            // Invalidations are suspended while the data context, view and layout are rebuilt. A
            // single Invalidate then repaints the result once.
            editor.WidgetHost.DisableInvalidations(true);
            editor.DataContext = obj;
            editor.RestoreView();
            editor.Skin.ApplyLayoutChange();
            editor.WidgetHost.DisableInvalidations(false);
            editor.Invalidate();
        }

        #endregion
        #region TimecodeFormatter Members

        public string Convert(double time, RulerFormat format, bool truncateDecimal)
        {
            string result = String.Empty;
            if (formatService != null)
            {
                // Converts seconds to host units rounded to the nearest unit, e.g. 1.23456789 s
                // gives 12,345,678.9 + 0.5, truncated to 12,345,679. isLength is false, and
                // without a service the result stays empty.
                formatService.NanosToString((long)(time * (double)NanosPerSecond + 0.5), false, truncateDecimal, out result);
            }
            return result;
        }

        public double Convert(string timecode, RulerFormat format)
        {
            double result = 0;
            // Without a service this returns 0; otherwise the host units are divided down to
            // seconds.
            if (formatService != null)
            {
                long nanos;
                formatService.StringToNanos(timecode, false, out nanos);
                result = (double)nanos / NanosPerSecond;
            }
            return result;
        }

        public void GetRecommendedRulerSpacing(RulerFormat format, double minimumTime, double timeToPixelScaler,
            out double major, out uint minorTicks, out double fpsQuantize, out bool truncateDecimal)
        {
            // Values kept when no service is set: a major spacing of one second, 10 minor ticks,
            // fpsQuantize 0 and no decimal truncation.
            major = 1;
            minorTicks = 10;
            fpsQuantize = 0;
            truncateDecimal = false;
            if (formatService != null)
            {
                double nanosMajor;
                // The scaler is given per second, so dividing by NanosPerSecond makes it per host
                // unit. The returned major spacing is converted back to seconds, e.g. 5,000,000
                // units gives 0.5.
                double nanosToPixelScaler = timeToPixelScaler / NanosPerSecond;
                formatService.GetRecommendedRulerSpacing((long)(minimumTime * NanosPerSecond + 0.5),
                    nanosToPixelScaler, out nanosMajor, out minorTicks, out fpsQuantize, out truncateDecimal);

                major = nanosMajor / NanosPerSecond;
            }

        }

        #endregion
    }
}
