/*
 * Plain settable description of an audio stream: sample rate, bits per sample and channel count.
 */
namespace STTClient.Model
{
    public class AudioStreamFormat
    {
        public uint SamplesPerSecond { get; set; }
        public byte BitsPerSample { get; set; }
        public byte Channels { get; set; }
    }
}
