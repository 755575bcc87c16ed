using System;
using System.Globalization;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using STTClient.Model;

namespace TextbasedEditing.Speech
{
    /// <summary>
    /// Represents a single word result from a gRPC speech recognition stream
    /// with detailed timing information.
    /// </summary>
    public class GrpcWordResult
    {
        /// <summary>
        /// The recognized word content.
        /// </summary>
        public string Word { get; set; }

        /// <summary>
        /// The start time of the word in the audio stream.
        /// </summary>
        public TimeCode StartTime { get; set; }

        /// <summary>
        /// The end time of the word in the audio stream.
        /// </summary>
        public TimeCode EndTime { get; set; }

        /// <summary>
        /// The duration of the word (EndTime - StartTime).
        /// </summary>
        public TimeCode Duration => EndTime - StartTime;

        /// <summary>
        /// Creates a GrpcWordResult from string time representations.
        /// </summary>
        public static GrpcWordResult FromStringTimes(string word, string startTimeString, string endTimeString)
        {
            var startTime = ParseTimeStringToTimeCode(startTimeString);
            var endTime = ParseTimeStringToTimeCode(endTimeString);

            return new GrpcWordResult
            {
                Word = word,
                StartTime = startTime,
                EndTime = endTime
            };
        }

        /// <summary>
        /// Parses a time string to TimeCode.
        /// Expects seconds with a decimal part, like "100.5" or "12,00".
        /// </summary>
        private static TimeCode ParseTimeStringToTimeCode(string timeString)
        {
            if (string.IsNullOrEmpty(timeString))
                return new TimeCode();

            try
            {
                // Handle the format: "100.5" or "12,00" (seconds, comma or dot as decimal separator)
                string normalizedTime = timeString.Replace(',', '.');
                if (double.TryParse(normalizedTime, NumberStyles.Float, CultureInfo.InvariantCulture, out double totalSeconds))
                {
                    // TimeCode stores time in nanoseconds, so convert seconds to nanoseconds
                    long totalNanos = (long)(totalSeconds * 1_000_000_000);
                    return new TimeCode
                    {
                        Nanos = totalNanos,
                        FrameCount = 0,
                        FrameRate = 0
                    };
                }
            }
            catch (Exception)
            {
                // Error parsing
            }

            // Fallback: return zero time
            return new TimeCode();
        }

        /// <summary>
        /// Converts this GrpcWordResult to a WordLevelTimingResult for backward compatibility.
        /// </summary>
        public WordLevelTimingResult ToWordLevelTimingResult()
        {
            // Convert nanoseconds to 100-nanosecond ticks by dividing by 100
            long offset = StartTime.Nanos / 100;
            long duration = Duration.Nanos / 100;

            return new WordLevelTimingResult
            {
                Word = Word,
                Offset = offset,
                Duration = (int)duration
            };
        }

        public override string ToString()
        {
            return $"'{Word}' [{StartTime} - {EndTime}] (Duration: {Duration})";
        }
    }
}
