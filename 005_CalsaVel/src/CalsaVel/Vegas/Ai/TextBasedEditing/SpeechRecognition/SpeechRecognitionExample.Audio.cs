// The example's audio source: the event rendered by AudioRenderService, as raw PCM samples.
using System.IO;
using CalsaVel.Vegas.Ai.TextBasedEditing.Services;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.SpeechRecognition
{
    public partial class SpeechRecognitionExample
    {
        /// <summary>The event's audio as 16-bit mono PCM (the rendered WAV without its 44-byte header); empty when the render fails.</summary>
        private static byte[] ExtractAudioFromTrackEvent(TrackEvent trackEvent, int sampleRate)
        {
            string path = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                if (!new AudioRenderService().RenderAudioToFile(trackEvent.EventID, MediaSourceType.TimelineEvent, path) || !File.Exists(path))
                    return new byte[0];
                byte[] wav = File.ReadAllBytes(path);
                byte[] pcm = new byte[System.Math.Max(0, wav.Length - 44)];
                System.Array.Copy(wav, 44, pcm, 0, pcm.Length);
                return pcm;
            }
            finally
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
