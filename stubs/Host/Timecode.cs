// Stand-in for the host editor's Timecode: a position or length in nanos (units of 100 ns).
using System;
using System.Globalization;

namespace CalsaVel.Vegas
{
    public enum RulerFormat { Time, Seconds, Frames, SmpteEBU, SmpteNonDrop, SmpteDrop, Smpte30, SmpteFilmSync, AbsoluteFrames, MeasuresAndBeats, Samples, TimeAndFrames, FeetAndFrames16mm, FeetAndFrames35mm, Default, Timecode }

    public partial class Timecode : IComparable<Timecode>, IComparable
    {
        public const long NanosPerSecond = 10000000;
        /// <summary>Frame rate used by FromFrames/FrameCount; the stand-in keeps it in step with the project's video frame rate.</summary>
        public static double DefaultFrameRate = 29.97;
        public double FrameRate => DefaultFrameRate;

        public Timecode() { }
        public Timecode(long nanos) { Nanos = nanos; }
        public Timecode(double milliseconds) { Nanos = (long)Math.Round(milliseconds * 10000.0); }
        public Timecode(string text) { Nanos = FromString(text).Nanos; }

        public long Nanos { get; set; }
        public long FrameCount { get => (long)Math.Round(Nanos * DefaultFrameRate / NanosPerSecond); set => Nanos = (long)Math.Round(value * NanosPerSecond / DefaultFrameRate); }

        public static Timecode FromNanos(long nanos) => new Timecode(nanos);
        public static Timecode FromMilliseconds(double ms) => new Timecode(ms);
        public static Timecode FromSeconds(double s) => new Timecode(s * 1000.0);
        public static Timecode FromFrames(long frames) => new Timecode((long)Math.Round(frames * NanosPerSecond / DefaultFrameRate));
        public static Timecode FromFrames(long frames, double frameRate) => new Timecode((long)Math.Round(frames * NanosPerSecond / frameRate));
        public static Timecode FromPositionString(string text) => FromString(text);
        public static Timecode FromPositionString(string text, RulerFormat format) => FromString(text, format);
        /// <summary>Reads what ToString(format) writes: a frame count, seconds, a time, or "hh:mm:ss:ff" frames at the whole frame rate.</summary>
        public static Timecode FromString(string text, RulerFormat format)
        {
            if (format == RulerFormat.Frames || format == RulerFormat.AbsoluteFrames) return FromFrames(long.Parse(text.Trim(), CultureInfo.InvariantCulture));
            string[] p = (text ?? "").Trim().Split(':', ';');
            if (format == RulerFormat.Seconds || format == RulerFormat.Time || format == RulerFormat.Default || p.Length != 4) return FromString(text);
            long fps = Math.Max((long)Math.Round(DefaultFrameRate), 1);
            return FromFrames(((long.Parse(p[0]) * 60 + long.Parse(p[1])) * 60 + long.Parse(p[2])) * fps + long.Parse(p[3]));
        }

        /// <summary>Reads "hh:mm:ss.fff", "hh:mm:ss;ff"/"hh:mm:ss:ff" (frames) or plain seconds.</summary>
        public static Timecode FromString(string text)
        {
            text = (text ?? "").Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double secs)) return FromSeconds(secs);
            string[] p = text.Split(':', ';');
            if (p.Length == 4)
            {
                long frames = long.Parse(p[3], CultureInfo.InvariantCulture);
                double s = int.Parse(p[0]) * 3600 + int.Parse(p[1]) * 60 + int.Parse(p[2]);
                return new Timecode(s * 1000.0 + frames * 1000.0 / DefaultFrameRate);
            }
            double total = 0;
            foreach (string part in p) total = total * 60 + double.Parse(part, NumberStyles.Float, CultureInfo.InvariantCulture);
            return FromSeconds(total);
        }

        public double ToMilliseconds() => Nanos / 10000.0;
        public string ToPositionString() => ToString();
        public string ToString(RulerFormat format)
        {
            if (format == RulerFormat.Frames || format == RulerFormat.AbsoluteFrames) return FrameCount.ToString(CultureInfo.InvariantCulture);
            if (format == RulerFormat.Seconds) return (Nanos / (double)NanosPerSecond).ToString("0.000", CultureInfo.InvariantCulture);
            if (format == RulerFormat.Time || format == RulerFormat.Default) return ToString();
            long f = FrameCount; long fps = (long)Math.Round(DefaultFrameRate);
            long totalSec = f / Math.Max(fps, 1);
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}:{3:00}", totalSec / 3600, totalSec / 60 % 60, totalSec % 60, f % Math.Max(fps, 1));
        }
        public override string ToString()
        {
            long ms = (long)Math.Round(Math.Abs(Nanos) / 10000.0);
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}:{2:00}:{3:00}.{4:000}", Nanos < 0 ? "-" : "", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms % 1000);
        }

        public static Timecode operator +(Timecode a, Timecode b) => new Timecode(a.Nanos + b.Nanos);
        public static Timecode operator -(Timecode a, Timecode b) => new Timecode(a.Nanos - b.Nanos);
        public static bool operator <(Timecode a, Timecode b) => a.Nanos < b.Nanos;
        public static bool operator >(Timecode a, Timecode b) => a.Nanos > b.Nanos;
        public static bool operator <=(Timecode a, Timecode b) => a.Nanos <= b.Nanos;
        public static bool operator >=(Timecode a, Timecode b) => a.Nanos >= b.Nanos;
        public static bool operator ==(Timecode a, Timecode b) => ReferenceEquals(a, b) || (!(a is null) && !(b is null) && a.Nanos == b.Nanos);
        public static bool operator !=(Timecode a, Timecode b) => !(a == b);
        public override bool Equals(object obj) => obj is Timecode t && t.Nanos == Nanos;
        public override int GetHashCode() => Nanos.GetHashCode();
        public int CompareTo(Timecode other) => Nanos.CompareTo(other?.Nanos ?? 0);
        public int CompareTo(object obj) => CompareTo(obj as Timecode);
    }
}
