/*
 * One recognized word with its offset and duration; GrpcWordResult fills both in 100-nanosecond
 * ticks.
 */
namespace STTClient.Model
{
    public class WordLevelTimingResult
    {
        public int Duration { get; set; }
        public long Offset {  get; set; }
        public string Word { get; set; }
    }
}
