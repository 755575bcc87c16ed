/*
 * Holds recognized text, a tick value and word timings. Text starts as an empty string, while
 * Words starts as null.
 */
using System.Collections.Generic;

namespace STTClient.Model
{
    public class SpeechRecognitionResult
    {
        public string Text { get; set; } = string.Empty;
        public long Ticks { get; set; }
        public List<WordLevelTimingResult> Words { get; set; }
    }
}
