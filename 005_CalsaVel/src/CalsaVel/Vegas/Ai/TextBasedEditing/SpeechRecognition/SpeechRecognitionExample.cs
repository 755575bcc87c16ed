/*
 * Sends audio to a gRPC speech recognizer in two ways: one method sends a single buffer, the other
 * streams a track event's audio in chunks. Each public method creates a new recognizer in the
 * shared field, subscribes handlers, connects, and starts continuous recognition with a 16 kHz,
 * mono, 16-bit format. It then sends audio, stops recognition and disposes the recognizer. The
 * calls run in this order: Connect, StartContinuousRecognitionAsync, SendAudio,
 * StopContinuousRecognitionAsync. Results come back through the Recognized event into
 * OnRecognized.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TextbasedEditing.Speech;
using STTClient.Model;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.SpeechRecognition
{
    /// <summary>
    /// Example implementations of STT Client usage in the Text-based Editing add-on.
    /// Demonstrates both single buffer transcription and chunked streaming scenarios.
    /// </summary>
    public partial class SpeechRecognitionExample
    {
        /// <summary>
        /// Holds the recognizer of the most recent call; each public method replaces it with a new
        /// instance.
        /// </summary>
        private TextbasedEditing.Speech.GrpcSpeechRecognizer recognizer;
        private Vegas vegas;

        public SpeechRecognitionExample(Vegas vegasInstance)
        {
            vegas = vegasInstance;
        }

        /// <summary>
        /// gRPC-based recognition of a single audio buffer
        /// </summary>
        public async Task NewImplementation_gRPC()
        {
            // Configuration for gRPC server
            string serverHost = "localhost";  // Speech server
            int serverPort = 5001;            // gRPC port

            // Initialize gRPC recognizer
            recognizer = new TextbasedEditing.Speech.GrpcSpeechRecognizer(serverHost, serverPort);
            
            // Subscribe to events
            recognizer.Recognized += OnRecognized;
            recognizer.SessionStarted += OnSessionStarted;
            recognizer.SessionStopped += OnSessionStopped;
            recognizer.Canceled += OnCanceled;

            // The token cancels after 10 seconds and is passed only to Connect, so it limits the
            // connection attempt and not the later sends.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            // If connecting throws, the recognizer and token source are disposed and the method
            // returns without rethrowing.
            try
            {
                // Connect to gRPC server
                var connectionState = await recognizer.Connect(cts.Token);
            }
            catch (Exception)
            {
                recognizer.Dispose();
                cts.Dispose();
                return;
            }

            // The finally block disposes both objects whether the start, send or stop calls
            // succeed or throw.
            try
            {
                // Configure audio
                var config = new STTAudioConfig
                {
                    Format = new AudioStreamFormat
                    {
                        SamplesPerSecond = 16000,
                        Channels = 1,
                        BitsPerSample = 16
                    }
                };

                // Start recognition
                await recognizer.StartContinuousRecognitionAsync(config);

                // Get audio data from Vegas
                byte[] audioData = GetAudioDataFromVegas();

                // Send audio for processing
                await recognizer.SendAudio(audioData);

                // Stop recognition
                await recognizer.StopContinuousRecognitionAsync();
            }
            finally
            {
                recognizer.Dispose();
                cts.Dispose();
            }
        }

        /// <summary>
        /// Handle completed recognition results
        /// </summary>
        private void OnRecognized(SpeechRecognitionResult result)
        {
            // Results with no word list are skipped.
            if (result.Words != null)
            {
                foreach (var word in result.Words)
                {
                    // Converts the word's Offset and Duration with FromNanos at a rate of 30.
                    TimeCode startTime = TimeCode.FromNanos(word.Offset, 30d);
                    TimeCode endTime = TimeCode.FromNanos(word.Duration, 30d);
                }
            }
        }

        /// <summary>
        /// Handle recognizing (partial) results
        /// </summary>
        private void OnRecognizing(SpeechRecognitionResult result)
        {
            if (result.Words != null)
            {
                foreach (var word in result.Words)
                {
                }
            }
        }

        /// <summary>
        /// The session and cancel handlers are subscribed in NewImplementation_gRPC and take no
        /// action.
        /// </summary>
        private void OnSessionStarted()
        {
        }

        private void OnSessionStopped()
        {
        }

        private void OnCanceled(SpeechRecognitionCanceledResult result)
        {
        }

        private byte[] GetAudioDataFromVegas()
        {
            // One second of silent PCM audio
            int sampleRate = 16000;
            int channels = 1;
            int bitsPerSample = 16;
            int durationSeconds = 1;
            
            // Byte count: 16000 samples × 1 channel × 1 second = 16000 samples, × 2 bytes per
            // sample = 32000 bytes. A new array is all zeros, which is silence in 16-bit PCM.
            int totalSamples = sampleRate * channels * durationSeconds;
            int totalBytes = totalSamples * (bitsPerSample / 8);
            
            byte[] audioData = new byte[totalBytes];
            
            return audioData;
        }

        /// <summary>
        /// Stream audio chunks continuously (for real-time processing)
        /// </summary>
        public async Task StreamAudioFromTrackEvent(TrackEvent trackEvent)
        {
            // Returns without work for a null event or a track that is not audio.
            if (trackEvent == null || !trackEvent.Track.IsAudio())
                return;

            // Initialize recognizer
            recognizer = new TextbasedEditing.Speech.GrpcSpeechRecognizer("localhost", 5001);
            recognizer.Recognized += OnRecognized;
            
            // Connect
            var cts = new CancellationTokenSource();
            // This token source has no timeout, so Connect runs until it completes or fails.
            try
            {
                await recognizer.Connect(cts.Token);
                
                var config = new STTAudioConfig
                {
                    Format = new AudioStreamFormat
                    {
                        SamplesPerSecond = 16000,
                        Channels = 1,
                        BitsPerSample = 16
                    }
                };
                
                await recognizer.StartContinuousRecognitionAsync(config);
            }
            catch
            {
                // If connecting or starting fails, the recognizer is disposed and the exception
                // goes on to the caller.
                recognizer.Dispose();
                throw;
            }

            try
            {
                // Extract audio in chunks
                int chunkDurationMs = 100; // Send 100ms chunks
                int sampleRate = 16000;
                int bytesPerSample = 2; // 16-bit audio
                // (16000 × 100 / 1000) × 2 = 3200 bytes per 100 ms chunk. Multiplying before
                // dividing keeps integer precision for sample rates that don't divide evenly.
                int chunkSize = (sampleRate * chunkDurationMs / 1000) * bytesPerSample;

                byte[] audioData = ExtractAudioFromTrackEvent(trackEvent, sampleRate);
                
                // Send in chunks
                int offset = 0;
                while (offset < audioData.Length)
                {
                    // The final chunk may be shorter: 10000 bytes go out as 3200, 3200, 3200 and
                    // 400.
                    int bytesToSend = Math.Min(chunkSize, audioData.Length - offset);
                    byte[] chunk = new byte[bytesToSend];
                    Array.Copy(audioData, offset, chunk, 0, bytesToSend);

                    await recognizer.SendAudio(chunk);
                    
                    // Small delay to simulate real-time streaming
                    await Task.Delay(chunkDurationMs);
                    
                    // Adding the full chunk size after a short final chunk pushes offset past the
                    // length, which ends the loop.
                    offset += chunkSize;
                }
            }
            finally
            {
                // Recognition is stopped and the recognizer disposed even if a send throws;
                // stopping comes first, while the recognizer is still alive.
                await recognizer.StopContinuousRecognitionAsync();
                recognizer.Dispose();
            }
        }
    }
}
