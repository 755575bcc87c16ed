// Stand-in for the maker's TextGen widget library (CalsaVel.RaldaVo.TextGen.WidgetLibrary, not here):
// the editors and image widgets 002 and 009 create, with only the members they call. Plain widgets
// drawn with GDI+; the generic editor lists the edited object's properties, the titler editor shows
// the title text. Not the real widgets.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.NodeLibrary;
using CalsaVel.RaldaVo.TextGen.CoreUI;
using CalsaVel.RaldaVo.TextGen.WidgetLibrary.TimelineEditor;

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary
{
    /// <summary>Picks the editor widget type for a property type.</summary>
    public static class Factory
    {
        public static Type GetEditorType(Type type, bool writeable)
        {
            if (type == typeof(bool)) return typeof(BooleanEditor);
            return typeof(ValueEditor);
        }
    }

    /// <summary>Shows "label: value" of its bound property.</summary>
    public class ValueEditor : Editor
    {
        public ValueEditor() { Visible = true; }
        public ValueEditor(StyleSheet stylesheet, string skin) : base(stylesheet, skin) { Visible = true; }

        public string Label { get; set; }

        protected override void Draw(GraphicsState gs)
        {
            if (gs.Graphics == null) return;
            string text = (Label ?? Binding ?? "") + ": " + System.Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
            using (Font font = new Font(FontFamily.GenericSansSerif, (float)EmSize, GraphicsUnit.Pixel))
                gs.Graphics.DrawString(text, font, Brushes.Black, RectangleF.Location);
        }
    }

    /// <summary>A check box over a bool property; a click toggles it.</summary>
    public class BooleanEditor : ValueEditor
    {
        public BooleanEditor(StyleSheet stylesheet, string skin) : base(stylesheet, skin)
        {
            Hittest += (x, y) => RectangleF.Contains(x, y);
            Click += (hit, right) => { if (!right && !ReadProtect) Toggle(); };
        }

        public void Toggle() { Value = !(Value is bool b && b); }

        protected override void Draw(GraphicsState gs)
        {
            if (gs.Graphics == null) return;
            bool on = Value is bool b && b;
            float size = (float)EmSize;
            gs.Graphics.DrawRectangle(Pens.Black, 0, 0, size, size);
            if (on) gs.Graphics.FillRectangle(Brushes.Black, 3, 3, size - 5, size - 5);
            using (Font font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
                gs.Graphics.DrawString(Label ?? Binding ?? "", font, Brushes.Black, size + 4, 0);
        }
    }

    /// <summary>Generic editor: one value editor per public read/write property of the edited object.</summary>
    public class MetaObjectEditor : Editor
    {
        public delegate void CommandHandler(MetaObjectEditor editor, string id, Node node);
        public delegate void PageChangeNotifyHandler();

        public event CommandHandler Command;
        public event PageChangeNotifyHandler PageChangeNotify;

        private readonly Type objectType;
        private string activePage = string.Empty;

        public MetaObjectEditor(StyleSheet stylesheet, string skin, Type objectType) : base(stylesheet, skin)
        {
            this.objectType = objectType;
        }

        public string ActivePropertyPage
        {
            get { return activePage; }
            set
            {
                activePage = value ?? string.Empty;
                if (PageChangeNotify != null) PageChangeNotify();
            }
        }

        public void OnCommand(string id, Node node) { if (Command != null) Command(this, id, node); }

        public override void OnDataContextChange(bool peersOnly)
        {
            if (!peersOnly) BuildEditors();
            base.OnDataContextChange(peersOnly);
        }

        private void BuildEditors()
        {
            foreach (Node old in Children.OfType<ValueEditor>().ToList()) Remove(old);
            object context = DataContext;
            if (context == null) return;
            int row = 0;
            foreach (PropertyInfo p in objectType.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(XmlIgnoreAttribute), true)))
            {
                ValueEditor editor = p.PropertyType == typeof(bool) ? new BooleanEditor(StyleSheet, null) : new ValueEditor(StyleSheet, null);
                editor.Id = p.Name;
                editor.Label = p.Name;
                editor.Binding = p.Name;
                editor.EmSize = EmSize;
                editor.Box.ContentRectangle = new CoreGraphics.Layout.LayoutRectangle(
                    new CoreGraphics.Layout.LayoutValue(0, CoreGraphics.Layout.LayoutValue.UnitType.Units),
                    new CoreGraphics.Layout.LayoutValue(row++ * 1.5, CoreGraphics.Layout.LayoutValue.UnitType.em),
                    new CoreGraphics.Layout.LayoutValue(1, CoreGraphics.Layout.LayoutValue.UnitType.percent),
                    new CoreGraphics.Layout.LayoutValue(1.5, CoreGraphics.Layout.LayoutValue.UnitType.em));
                editor.Changed += (n, c) => OnChanged(c);
                Add(editor);
            }
            Box.ContentRectangle = Box.ContentRectangle ?? new CoreGraphics.Layout.LayoutRectangle(null, null);
            Box.ContentRectangle.Height = new CoreGraphics.Layout.LayoutValue(Math.Max(1, row) * 1.5, CoreGraphics.Layout.LayoutValue.UnitType.em);
        }
    }

    /// <summary>The title editor: shows the title's text, with ruler and display settings from the host.</summary>
    public class TitlerEditor : Editor
    {
        public TitlerEditor(StyleSheet stylesheet, string skin) : base(stylesheet, skin) { }

        public object Preferences { get; set; } = new CoreGraphics.FilterLibrary.Titler.Preferences();
        public RulerFormat RulerFormat { get; private set; }
        public double RulerLength { get; private set; }
        public Size DisplaySize { get; private set; }
        public double PixelAspect { get; private set; } = 1.0;

        public void SetRulerFormat(RulerFormat format) { RulerFormat = format; Invalidate(); }
        public void SetRulerLength(double seconds) { RulerLength = seconds; Invalidate(); }
        public void SetDisplayAspect(int width, int height, double pixelAspect) { DisplaySize = new Size(width, height); PixelAspect = pixelAspect; Invalidate(); }

        protected override void Draw(GraphicsState gs)
        {
            var titler = DataContext as CoreGraphics.FilterLibrary.Titler;
            if (gs.Graphics == null || titler == null) return;
            using (Font font = new Font(FontFamily.GenericSansSerif, (float)EmSize * 2, GraphicsUnit.Pixel))
                gs.Graphics.DrawString(titler.Text, font, Brushes.Black, 8, 8);
            if (RulerFormat != null && RulerFormat.Formatter != null)
                using (Font font = new Font(FontFamily.GenericSansSerif, (float)EmSize, GraphicsUnit.Pixel))
                    gs.Graphics.DrawString(RulerFormat.Formatter.Convert(RulerLength, RulerFormat, false), font, Brushes.Black, 8, 8 + 3 * (float)EmSize);
        }
    }
}

namespace CalsaVel.RaldaVo.TextGen.WidgetLibrary.TimelineEditor
{
    /// <summary>Formats ruler times; the host's timecode service implements it.</summary>
    public interface TimecodeFormatter
    {
        string Convert(double time, RulerFormat format, bool truncateDecimal);
        double Convert(string timecode, RulerFormat format);
        void GetRecommendedRulerSpacing(RulerFormat format, double minimumTime, double timeToPixelScaler,
            out double major, out uint minorTicks, out double fpsQuantize, out bool truncateDecimal);
    }

    /// <summary>The host's ruler format (kind, sample rate, frame rate, tempo, beats).</summary>
    public class RulerFormat
    {
        public RulerFormat() { }
        public RulerFormat(int format, uint sampleRate, double frameRate, double tempo, short beatValue, short beatsPerMeasure, int ticksPerBeat)
        {
            Format = format; SampleRate = sampleRate; FrameRate = frameRate; Tempo = tempo;
            BeatValue = beatValue; BeatsPerMeasure = beatsPerMeasure; TicksPerBeat = ticksPerBeat;
        }

        public int Format;
        public uint SampleRate;
        public double FrameRate, Tempo;
        public short BeatValue, BeatsPerMeasure;
        public int TicksPerBeat;
        public TimecodeFormatter Formatter { get; set; }
    }
}
