// Host stand-in: the members 005 (text-based editing) calls — host events, subscription flag,
// custom data on events, ripple edits, background projects and a WAV render of the project's audio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalsaVel.Vegas
{
    public partial class Vegas
    {
        public event EventHandler TrackEventTimeChanged, TrackEventCountChanged, ToolbarChanged, MediaPoolChanged;
        /// <summary>The user's licence is a subscription: no, unless a test says so.</summary>
        public bool IsSubscriptionLicense { get; set; }
        public void RaiseAppInitialized() => AppInitialized?.Invoke(this, EventArgs.Empty);
        public int UIUpdatesEx { get; private set; }
        public void UpdateUI_Ex() => UIUpdatesEx++;
    }

    public partial class RenderTemplate
    {
        public int VideoStreamCount => VideoWidth > 0 ? 1 : 0;
    }

    public partial class CustomDataContainer
    {
        public void DeleteData(Guid key) => values.Remove(key);
        public void SetBytes(Guid key, byte[] data) => values[key] = (byte[])data.Clone();
        public byte[] GetBytes(Guid key) => values.TryGetValue(key, out object v) ? v as byte[] : null;
    }

    public abstract partial class TrackEvent
    {
        /// <summary>Removes the event and closes the gap on its track.</summary>
        public void RemoveWithRipple()
        {
            Track track = Track;
            Timecode end = End, length = Length;
            track.Events.Remove(this);
            foreach (TrackEvent e in track.Events.Where(e => e.Start >= end).ToList())
                e.Start = e.Start - length;
        }
    }

    public partial class Take
    {
        public Timecode Length => Event?.Length ?? Media?.Length ?? new Timecode();
        public static Take CreateInstance(Project project, MediaStream stream, bool makeActive) => new Take(stream, makeActive);
        /// <summary>The take's audio within its event as raw 16 kHz mono 16-bit PCM.</summary>
        public void GetAudioAsFile(int streamIndex, string path) =>
            File.WriteAllBytes(path, WaveAudio.Samples(Media?.FilePath, Offset, Length, 16000));
    }

    public partial class Media
    {
        /// <summary>The media's audio as raw 16 kHz mono 16-bit PCM.</summary>
        public void GetAudioAsFile(long mediaID, uint streamIndex, string path) =>
            File.WriteAllBytes(path, WaveAudio.Samples(FilePath, new Timecode(), Length, 16000));
    }

    public partial class Project : IDisposable
    {
        /// <summary>Moves every event at or after the position later by the length.</summary>
        public void InsertTime(Timecode position, Timecode length)
        {
            foreach (TrackEvent e in Tracks.SelectMany(t => t.Events).Where(e => e.Start >= position).ToList())
                e.Start = e.Start + length;
        }
        /// <summary>Renders the project's audio in the range as a PCM WAV in the template's rate (mono when the template is mono):
        /// each audio event's media WAV samples at the take offset, mixed.</summary>
        public RenderStatus Render(string path, RenderTemplate template, Timecode start, Timecode length)
        {
            int rate = (int)template.AudioSampleRate;
            var mix = new short[(int)(length.Nanos * rate / Timecode.NanosPerSecond)];
            bool any = false;
            foreach (TrackEvent e in Tracks.Where(t => t.IsAudio()).SelectMany(t => t.Events))
            {
                if (e.ActiveTake?.Media?.FilePath == null || e.End <= start || e.Start >= start + length) continue;
                byte[] pcm = WaveAudio.Samples(e.ActiveTake.Media.FilePath, e.ActiveTake.Offset, e.Length, rate);
                int at = (int)((e.Start.Nanos - start.Nanos) * rate / Timecode.NanosPerSecond);
                for (int i = 0; i * 2 + 1 < pcm.Length && at + i < mix.Length; i++)
                    if (at + i >= 0) mix[at + i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mix[at + i] + BitConverter.ToInt16(pcm, i * 2)));
                any = true;
            }
            if (!any) return RenderStatus.Failed;
            var bytes = new byte[mix.Length * 2];
            Buffer.BlockCopy(mix, 0, bytes, 0, bytes.Length);
            WaveAudio.Write(path, bytes, rate);
            return RenderStatus.Complete;
        }
    }

    /// <summary>Reads 16-bit PCM WAV files (any rate, mono or stereo) and writes mono ones.</summary>
    static class WaveAudio
    {
        /// <summary>Mono 16-bit samples of the file from offset for length, resampled linearly to the rate.</summary>
        public static byte[] Samples(string wavPath, Timecode offset, Timecode length, int rate)
        {
            byte[] file = File.ReadAllBytes(wavPath);
            var (channels, srcRate, bits, dataAt, dataLen) = Header(file);
            if (dataAt < 0 || bits != 16 || channels < 1) throw new InvalidDataException("not a 16-bit PCM WAV file: " + wavPath);
            int frames = dataLen / (2 * channels);
            double first = offset.Nanos * (double)srcRate / Timecode.NanosPerSecond;
            int count = (int)(length.Nanos * (long)rate / Timecode.NanosPerSecond);
            var result = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                double pos = first + i * (double)srcRate / rate;
                int a = (int)pos;
                if (a + 1 >= frames) break;
                double f = pos - a, va = 0, vb = 0;
                for (int c = 0; c < channels; c++)
                {
                    va += BitConverter.ToInt16(file, dataAt + (a * channels + c) * 2);
                    vb += BitConverter.ToInt16(file, dataAt + ((a + 1) * channels + c) * 2);
                }
                short v = (short)Math.Round((va + (vb - va) * f) / channels);
                result[i * 2] = (byte)v; result[i * 2 + 1] = (byte)(v >> 8);
            }
            return result;
        }

        /// <summary>The fmt chunk's channels, rate and bits, and where the data chunk starts (-1: none) and its length.</summary>
        public static (int channels, int rate, int bits, int dataAt, int dataLen) Header(byte[] file)
        {
            int channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= file.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(file, p, 4);
                int size = BitConverter.ToInt32(file, p + 4);
                if (id == "fmt ") { channels = BitConverter.ToInt16(file, p + 10); rate = BitConverter.ToInt32(file, p + 12); bits = BitConverter.ToInt16(file, p + 22); }
                if (id == "data") return (channels, rate, bits, p + 8, Math.Min(size, file.Length - p - 8));
                p += 8 + size + (size & 1);
            }
            return (channels, rate, bits, -1, 0);
        }

        public static void Write(string path, byte[] pcm, int rate)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length); w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length); w.Write(pcm);
            }
        }
    }
}
