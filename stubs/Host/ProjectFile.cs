// The stand-in host's own plain XML project file: the video size, media with path, streams and generator, tracks, events
// with takes, groups and effects, markers, regions, the cursor and the time selection; times are in seconds.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CalsaVel.Vegas
{
    public static partial class ProjectFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string Sec(Timecode t) => (t.Nanos / (double)Timecode.NanosPerSecond).ToString("0.#######", Inv);
        static Timecode Tc(XElement e, string name) => e.Attribute(name) == null ? new Timecode() : Timecode.FromSeconds(double.Parse((string)e.Attribute(name), Inv));
        static bool Flag(XElement e, string name) => (string)e.Attribute(name) == "true";

        /// <summary>Reads a project file into the application's project.</summary>
        public static Project Load(Vegas vegas, string path)
        {
            XElement root = XDocument.Load(path).Root;
            Project project = new Project { FilePath = (string)root.Attribute("path") };
            vegas.Project = project;
            vegas.Transport.CursorPosition = Tc(root, "cursor");
            project.Video.Width = (int?)root.Attribute("width") ?? project.Video.Width;
            project.Video.Height = (int?)root.Attribute("height") ?? project.Video.Height;
            var media = root.Elements("Media").ToDictionary(m => (string)m.Attribute("id") ?? (string)m.Attribute("path"), m =>
            {
                // Generated media (a Generator element: the generator's effect) is the generator's; other media is found by path.
                Effect generator = m.Element("Generator") == null ? null : ReadEffect(vegas, m.Element("Generator"));
                Media md = generator != null ? new Media(generator.PlugIn, generator.Preset) : project.MediaPool.Find((string)m.Attribute("path")) ?? new Media((string)m.Attribute("path"));
                if (generator != null) { md.Generator.OFXEffect.Parameters.Clear(); md.Generator.OFXEffect.Parameters.AddRange(generator.OFXEffect.Parameters); }
                if (m.Attribute("length") != null) md.Length = Tc(m, "length");
                if (m.Elements("Stream").Any())
                {
                    md.Streams.Clear();
                    foreach (XElement s in m.Elements("Stream"))
                        md.Streams.Add((string)s.Attribute("type") == "Audio" ? (MediaStream)new AudioStream(md) { Channels = (int?)s.Attribute("channels") ?? 2, SampleRate = (double?)s.Attribute("rate") ?? 48000 } : new VideoStream(md));
                }
                md.Effects.AddRange(m.Elements("Effect").Select(x => ReadEffect(vegas, x)));
                return md;
            });
            XElement selection = root.Element("Selection");
            if (selection != null) { vegas.Transport.SelectionStart = Tc(selection, "start"); vegas.Transport.SelectionLength = Tc(selection, "length"); }
            var groups = new System.Collections.Generic.Dictionary<string, TrackEventGroup>();
            foreach (XElement t in root.Elements("Track"))
            {
                bool audio = (string)t.Attribute("type") == "Audio";
                Track track = audio ? (Track)new AudioTrack(project.Tracks.Count, (string)t.Attribute("name")) : new VideoTrack(project.Tracks.Count, (string)t.Attribute("name"));
                track.Selected = Flag(t, "selected");
                project.Tracks.Add(track);
                track.Effects.AddRange(t.Elements("Effect").Select(x => ReadEffect(vegas, x)));
                foreach (XElement e in t.Elements("Event"))
                {
                    TrackEvent ev = audio ? (TrackEvent)new AudioEvent(Tc(e, "start"), Tc(e, "length"), (string)e.Attribute("name")) : new VideoEvent(Tc(e, "start"), Tc(e, "length"), (string)e.Attribute("name"));
                    ev.Selected = Flag(e, "selected");
                    track.Events.Add(ev);
                    string group = (string)e.Attribute("group");
                    if (group != null && !groups.ContainsKey(group)) project.Groups.Add(groups[group] = new TrackEventGroup(project));
                    if (group != null) groups[group].Add(ev);
                    var takes = e.Elements("Take").Any() ? e.Elements("Take") : new[] { e };
                    foreach (XElement k in takes.Where(k => k.Attribute("media") != null))
                    {
                        Media md = media[(string)k.Attribute("media")];
                        MediaStream stream = md.Streams.GetItemByMediaType(track.MediaType, (int?)k.Attribute("stream") ?? 0);
                        ev.Takes.Add(new Take(stream, k.Attribute("active") == null || Flag(k, "active")) { Offset = Tc(k, "offset") });
                    }
                    (ev as VideoEvent)?.Effects.AddRange(e.Elements("Effect").Select(x => ReadEffect(vegas, x)));
                    (ev as AudioEvent)?.Effects.AddRange(e.Elements("Effect").Select(x => ReadEffect(vegas, x)));
                }
            }
            // The plug-ins the project's video effects use count as installed in the host's plug-in tree.
            foreach (Effect fx in project.MediaPool.SelectMany(m => m.Effects).Concat(project.Tracks.SelectMany(t => t.Events.OfType<VideoEvent>().SelectMany(e => e.Effects))))
                if (fx.PlugIn.UniqueID != null && vegas.PlugIns.FindChildByUniqueID(fx.PlugIn.UniqueID) == null) vegas.VideoFX.Add(fx.PlugIn);
            foreach (XElement m in root.Elements("Marker")) project.Markers.Add(new Marker(Tc(m, "position"), (string)m.Attribute("label")));
            foreach (XElement r in root.Elements("Region")) project.Regions.Add(new Region(Tc(r, "position"), Tc(r, "length"), (string)r.Attribute("label")));
            return project;
        }

        /// <summary>An effect of the host's plug-in with the file's id (else of a plug-in of its own); the file's parameters replace the declared ones of the same name.</summary>
        static Effect ReadEffect(Vegas vegas, XElement e)
        {
            string id = (string)e.Attribute("id");
            Effect fx = new Effect((id == null ? null : vegas.PlugIns.FindChildByUniqueID(id)) ?? new PlugInNode((string)e.Attribute("name"), id)) { Preset = (string)e.Attribute("preset") };
            foreach (OFXParameter p in e.Elements("Parameter").Select(ReadParameter))
            {
                int i = fx.OFXEffect.Parameters.FindIndex(d => d.Name == p.Name);
                if (i < 0) fx.OFXEffect.Parameters.Add(p); else fx.OFXEffect.Parameters[i] = p;
            }
            fx.ApplyBeforePanCrop = Flag(e, "applyBeforePanCrop");
            return fx;
        }

        /// <summary>A parameter of type double (the default), int, bool, string, double2d, int2d, custom, rgb, button or choice (choices="a|b"), with its (Key time value) keyframes.</summary>
        internal static OFXParameter ReadParameter(XElement p)
        {
            string name = (string)p.Attribute("name"), value = (string)p.Attribute("value");
            OFXParameter parameter;
            switch ((string)p.Attribute("type"))
            {
                case "int": parameter = new OFXIntegerParameter(name); break;
                case "bool": parameter = new OFXBooleanParameter(name); break;
                case "string": parameter = new OFXStringParameter(name); break;
                case "double2d": parameter = new OFXDouble2DParameter(name); break;
                case "int2d": parameter = new OFXInteger2DParameter(name); break;
                case "custom": parameter = new OFXCustomParameter(name); break;
                case "rgb": parameter = new OFXRGBParameter(name); break;
                case "button": parameter = new OFXPushButtonParameter(name); break;
                case "choice": parameter = new OFXChoiceParameter(name, ((string)p.Attribute("choices") ?? "").Split('|')); break;
                default: parameter = new OFXDoubleParameter(name); break;
            }
            if (value != null) parameter.SetText(value);
            parameter.ReadKeys(p);
            return parameter;
        }

        static XElement WriteEffect(Effect fx) => WriteEffect(fx, "Effect");
        static XElement WriteEffect(Effect fx, string element) => new XElement(element, new XAttribute("name", fx.PlugIn?.Name ?? ""),
            fx.PlugIn?.UniqueID == null ? null : new XAttribute("id", fx.PlugIn.UniqueID),
            fx.Preset == null ? null : new XAttribute("preset", fx.Preset),
            fx.ApplyBeforePanCrop ? new XAttribute("applyBeforePanCrop", "true") : null,
            fx.OFXEffect.Parameters.Select(WriteParameter));

        /// <summary>Writes a parameter in the form ReadParameter reads, with its value and keyframes.</summary>
        static XElement WriteParameter(OFXParameter p)
        {
            var x = new XElement("Parameter", new XAttribute("name", p.Name), new XAttribute("type",
                p is OFXIntegerParameter ? "int" : p is OFXBooleanParameter ? "bool" : p is OFXDoubleParameter ? "double" : p is OFXDouble2DParameter ? "double2d" :
                p is OFXInteger2DParameter ? "int2d" : p is OFXCustomParameter ? "custom" : p is OFXChoiceParameter ? "choice" : p is OFXPushButtonParameter ? "button" : "string"));
            p.WriteKeys(x);
            if (p is OFXChoiceParameter c) x.SetAttributeValue("choices", string.Join("|", c.Choices.Select(o => o.Name)));
            return x;
        }

        /// <summary>Writes the project in the same form that Load reads.</summary>
        public static XDocument Write(Vegas vegas)
        {
            Project project = vegas.Project;
            var media = project.MediaPool.ToList();
            var groups = project.Tracks.SelectMany(t => t.Events).Select(e => e.Group).Where(g => g != null).Distinct().ToList();
            XElement root = new XElement("Project",
                project.FilePath == null ? null : new XAttribute("path", project.FilePath),
                new XAttribute("cursor", Sec(vegas.Transport.CursorPosition)),
                new XAttribute("width", project.Video.Width), new XAttribute("height", project.Video.Height),
                vegas.Transport.SelectionLength.Nanos == 0 ? null : new XElement("Selection", new XAttribute("start", Sec(vegas.Transport.SelectionStart)), new XAttribute("length", Sec(vegas.Transport.SelectionLength))),
                media.Select((m, i) => new XElement("Media", new XAttribute("id", "m" + i), new XAttribute("path", m.FilePath ?? ""), new XAttribute("length", Sec(m.Length)),
                    m.Streams.Select(s => new XElement("Stream", new XAttribute("type", s.MediaType),
                        s is AudioStream a ? new[] { new XAttribute("channels", a.Channels), new XAttribute("rate", a.SampleRate.ToString(Inv)) } : null)), m.Effects.Select(WriteEffect),
                    m.Generator == null ? null : WriteEffect(m.Generator, "Generator"))),
                project.Tracks.Select(t => new XElement("Track", new XAttribute("type", t.MediaType), new XAttribute("name", t.Name ?? ""),
                    t.Selected ? new XAttribute("selected", "true") : null,
                    t.Effects.Select(WriteEffect),
                    t.Events.Select(e => new XElement("Event", new XAttribute("start", Sec(e.Start)), new XAttribute("length", Sec(e.Length)),
                        e.Name == null ? null : new XAttribute("name", e.Name),
                        e.Selected ? new XAttribute("selected", "true") : null,
                        e.Group == null ? null : new XAttribute("group", "g" + groups.IndexOf(e.Group)),
                        e.Takes.Select(k => new XElement("Take", new XAttribute("media", k.Media == null ? "" : "m" + media.IndexOf(k.Media)),
                            new XAttribute("stream", k.Media == null ? 0 : k.Media.Streams.Where(s => s.MediaType == k.MediaStream.MediaType).ToList().IndexOf(k.MediaStream)),
                            new XAttribute("offset", Sec(k.Offset)), new XAttribute("active", k.IsActive ? "true" : "false"))),
                        ((e as VideoEvent)?.Effects ?? (e as AudioEvent)?.Effects).Select(WriteEffect))))),
                project.Markers.Select(m => new XElement("Marker", new XAttribute("position", Sec(m.Position)), new XAttribute("label", m.Label ?? ""))),
                project.Regions.Select(r => new XElement("Region", new XAttribute("position", Sec(r.Position)), new XAttribute("length", Sec(r.Length)), new XAttribute("label", r.Label ?? ""))));
            return new XDocument(root);
        }
    }
}
