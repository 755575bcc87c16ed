/*
 * Carries the error code, details and reason for a cancelled recognition; each starts as an empty
 * string.
 */
namespace STTClient.Model
{
    public class SpeechRecognitionCanceledResult
    {
        public string ErrorCode { get; set; } = string.Empty;
        public string ErrorDetails { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }
}
