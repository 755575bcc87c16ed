using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using STTClient.Model;
using Whisper;

namespace TextbasedEditing.Speech
{
    /// <summary>
    /// Speech recognizer that communicates with an external gRPC STT server
    /// instead of using Azure's speech recognition.
    /// </summary>
    public class GrpcSpeechRecognizer : IDisposable
    {
        private bool disposed = false;
        private Channel channel;
        private AudioStream.AudioStreamClient client;
        private AsyncDuplexStreamingCall<AudioChunk, StreamingWordsResponse> streamingCall;
        private CancellationTokenSource recognitionCts;
        private readonly string grpcServerHost;
        private readonly int grpcServerPort;
        private bool isRecognizing = false;
        private string selectedLanguage = "auto";
        private string selectedModelType = "GgmlType.Tiny";
        private bool _initialMetadataSent = false;
        private bool wordAlignment = false;

        /// <summary>
        /// Events for speech recognition
        /// </summary>
        public event Action<SpeechRecognitionCanceledResult> Canceled;
        public event Action SessionStarted;
        public event Action SessionStopped;

        /// <summary>
        /// Event for when speech is recognized.
        /// Returns SpeechRecognitionResult with full word details.
        /// </summary>
        public event Action<SpeechRecognitionResult> Recognized;

        /// <summary>
        /// Language to use for recognition. Set to "auto" for automatic detection (default).
        /// </summary>
        public string SelectedLanguage
        {
            get => selectedLanguage;
            set => selectedLanguage = value ?? "auto";
        }

        /// <summary>
        /// Model type to use for recognition. Options: "GgmlType.Tiny" (default), "GgmlType.Base", "GgmlType.Small", "GgmlType.Medium", "GgmlType.LargeV3Turbo".
        /// </summary>
        public string SelectedModelType
        {
            get => selectedModelType;
            set => selectedModelType = value ?? "GgmlType.Tiny";
        }

        /// <summary>
        /// Enable word-level time alignment.
        /// </summary>
        public bool WordAlignment
        {
            get => wordAlignment;
            set => wordAlignment = value;
        }

        /// <summary>
        /// Initializes a new instance of the GrpcSpeechRecognizer.
        /// </summary>
        /// <param name="serverHost">The gRPC server host (default: localhost)</param>
        /// <param name="serverPort">The gRPC server port (default: 5001)</param>
        public GrpcSpeechRecognizer(string serverHost = "localhost", int serverPort = 5001)
        {
            if (string.IsNullOrWhiteSpace(serverHost))
                throw new ArgumentException("Server host cannot be null or empty.", nameof(serverHost));

            if (serverPort <= 0 || serverPort > 65535)
                throw new ArgumentException("Server port must be between 1 and 65535.", nameof(serverPort));

            this.grpcServerHost = serverHost;
            this.grpcServerPort = serverPort;
        }

        /// <summary>
        /// Gets the current connection state of the gRPC channel.
        /// </summary>
        public ConnectionState GetConnectionState()
        {
            if (channel == null)
                return ConnectionState.Disconnected;

            try
            {
                switch (channel.State)
                {
                    case ChannelState.Ready:
                        return ConnectionState.Connected;
                    case ChannelState.Connecting:
                        return ConnectionState.Connecting;
                    case ChannelState.Idle:
                    case ChannelState.Shutdown:
                        return ConnectionState.Disconnected;
                    case ChannelState.TransientFailure:
                        return ConnectionState.Reconnecting;
                    default:
                        return ConnectionState.Disconnected;
                }
            }
            catch (Exception)
            {
                return ConnectionState.Disconnected;
            }
        }

        /// <summary>
        /// Connects to the gRPC STT server.
        /// </summary>
        public async Task<ConnectionState> Connect(CancellationToken token)
        {
            try
            {
                var previousChannel = channel;
                channel = null;
                client = null;
                if (previousChannel != null)
                    await previousChannel.ShutdownAsync();
                channel = new Channel(grpcServerHost, grpcServerPort, ChannelCredentials.Insecure);
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                await channel.ConnectAsync(deadline);
                client = new AudioStream.AudioStreamClient(channel);
                return GetConnectionState();
            }
            catch (Exception ex)
            {
                var failedChannel = channel;
                channel = null;
                if (failedChannel != null)
                    await failedChannel.ShutdownAsync();
                throw  new Exception($"Error Connecting", ex);
            }
        }

        /// <summary>
        /// Starts continuous speech recognition by opening a gRPC stream.
        /// </summary>
        public async Task StartContinuousRecognitionAsync(STTAudioConfig audioConfig)
        {
            if (audioConfig == null)
                throw new ArgumentNullException(nameof(audioConfig));

            try
            {
                if (isRecognizing)
                    return;

                // Check if we're connected
                if (client == null)
                    throw new InvalidOperationException("Not connected to gRPC server. Call Connect() first.");

                streamingCall?.Dispose();
                recognitionCts?.Dispose();
                recognitionCts = new CancellationTokenSource();

                // Create bidirectional streaming call
                streamingCall = client.StreamAudio();

                // Reset the sent flag since we deferred sending metadata
                _initialMetadataSent = false;

                isRecognizing = true;

                // Raise session started event
                SessionStarted?.Invoke();

                await Task.CompletedTask;
            }
            catch (ArgumentNullException)
            {
                throw;
            }
            catch (Exception ex)
            {
                isRecognizing = false;
                Canceled?.Invoke(new SpeechRecognitionCanceledResult
                {
                    ErrorCode = "ConnectionError",
                    ErrorDetails = ex.Message
                });
                throw;
            }
        }

        /// <summary>
        /// Waits for responses from the streaming call. Call this to properly receive responses.
        /// </summary>
        public async Task WaitForResponsesAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                if (streamingCall == null)
                    return;

                var responseStream = streamingCall.ResponseStream;

                while (await responseStream.MoveNext(cancellationToken))
                {
                    StreamingWordsResponse response = responseStream.Current;

                    // Convert to GrpcWordResult
                    var wordResult = GrpcWordResult.FromStringTimes(
                        response.Word,
                        response.StartTime,
                        response.EndTime
                    );

                    // Build SpeechRecognitionResult and raise Recognized event with full word details
                    var result = new SpeechRecognitionResult
                    {
                        Words = new System.Collections.Generic.List<STTClient.Model.WordLevelTimingResult>
                        {
                            wordResult.ToWordLevelTimingResult()
                        }
                    };
                    Recognized?.Invoke(result);
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                // Cancelled, this is expected
            }
            catch (Exception ex)
            {
                // Error reading responses
                Canceled?.Invoke(new SpeechRecognitionCanceledResult
                {
                    ErrorCode = "StreamError",
                    ErrorDetails = ex.Message
                });
            }
        }

        /// <summary>
        /// Reads responses from the gRPC streaming server.
        /// </summary>
        private async Task ReadResponses()
        {
            // This method is kept for backward compatibility but won't be used
            // when calling StartContinuousRecognitionAsync
            await Task.CompletedTask;
        }

        /// <summary>
        /// Stops continuous recognition and closes the gRPC streaming call.
        /// </summary>
        public async Task StopContinuousRecognitionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                if (!isRecognizing)
                    return;

                // Cancel any pending operations
                recognitionCts?.Cancel();

                // Complete the streaming call
                if (streamingCall != null)
                {
                    try
                    {
                        await streamingCall.RequestStream.CompleteAsync();
                    }
                    catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled || cancellationToken.IsCancellationRequested)
                    {
                        // Expected cancellation
                    }
                    catch (Exception ex)
                    {
                        Canceled?.Invoke(new SpeechRecognitionCanceledResult
                        {
                            ErrorCode = "StreamError",
                            ErrorDetails = ex.Message
                        });
                    }
                }

                isRecognizing = false;

                // Raise session stopped event
                SessionStopped?.Invoke();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends audio data to the gRPC STT server for recognition.
        /// </summary>
        public async Task SendAudio(byte[] audioBuffer, CancellationToken cancellationToken = default)
        {
            if (audioBuffer == null || audioBuffer.Length == 0)
                throw new ArgumentNullException(nameof(audioBuffer), "Audio buffer cannot be null or empty.");

            try
            {
                if (!isRecognizing || streamingCall == null)
                    return;

                cancellationToken.ThrowIfCancellationRequested();

                // Send initial metadata chunk with empty buffer first (if not already sent)
                if (!_initialMetadataSent)
                {
                    var metadataChunk = new AudioChunk
                    {
                        Data = Google.Protobuf.ByteString.Empty,
                        Language = selectedLanguage ?? "auto",
                        ModelType = selectedModelType ?? "GgmlType.Tiny",
                        WordAlignment = wordAlignment
                    };
                    await streamingCall.RequestStream.WriteAsync(metadataChunk);
                    _initialMetadataSent = true;
                }

                // Create message with audio data
                cancellationToken.ThrowIfCancellationRequested();

                var audioChunk = new AudioChunk
                {
                    Data = Google.Protobuf.ByteString.CopyFrom(audioBuffer),
                    Language = selectedLanguage ?? "auto",
                    ModelType = selectedModelType ?? "GgmlType.Tiny",
                    WordAlignment = wordAlignment
                };

                // Write to gRPC stream
                await streamingCall.RequestStream.WriteAsync(audioChunk);
            }
            catch (ArgumentNullException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                throw new OperationCanceledException("Audio sending cancelled", ex);
            }
            catch (RpcException ex)
            {
                // Connection error
                Canceled?.Invoke(new SpeechRecognitionCanceledResult
                {
                    ErrorCode = "AudioStreamError",
                    ErrorDetails = ex.Message
                });
                throw;
            }
            catch (Exception ex)
            {
                // Error sending audio
                Canceled?.Invoke(new SpeechRecognitionCanceledResult
                {
                    ErrorCode = "AudioStreamError",
                    ErrorDetails = ex.Message
                });
                throw;
            }
        }

        /// <summary>
        /// Disposes the GrpcSpeechRecognizer and closes all connections.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        // Stop any ongoing recognition
                        if (isRecognizing)
                        {
                            StopContinuousRecognitionAsync().GetAwaiter().GetResult();
                        }

                        // Close streaming call
                        streamingCall?.Dispose();

                        // Dispose cancellation token source
                        recognitionCts?.Dispose();

                        // Shutdown channel gracefully
                        channel?.ShutdownAsync().GetAwaiter().GetResult();
                    }
                    catch (Exception)
                    {
                    }
                }

                disposed = true;
            }
        }

        ~GrpcSpeechRecognizer()
        {
            Dispose(false);
        }
    }
}
