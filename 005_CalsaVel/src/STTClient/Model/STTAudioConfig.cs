/*
 * Pairs an audio format with a transcription language that starts as "auto".
 */
namespace STTClient.Model
{
    public class STTAudioConfig
    {
        public AudioStreamFormat Format { get; set; }
        public string TranscriptionLanguage { get; set; } = "auto";
    }
}
