using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using log4net;
using Whisper;
using STTClient.Model;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Models;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Services
{
    /// <summary>
    /// Service for speech recognition
    /// </summary>
    public class SpeechRecognitionService : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SpeechRecognitionService));

        private readonly ErrorNotificationService _notificationService;
        private readonly string _serverHost;
        private readonly int _serverPort;
        private Channel _channel;
        private Whisper.AudioStream.AudioStreamClient _client;
        private AsyncDuplexStreamingCall<AudioChunk, StreamingWordsResponse> _streamingCall;
        private CancellationTokenSource _recognitionCts;
        private bool _disposed;

        /// <summary>
        /// Event when a word is recognized
        /// </summary>
        public event Action<Word> WordRecognized;

        /// <summary>
        /// Event when a recognition session starts
        /// </summary>
        public event Action SessionStarted;

        /// <summary>
        /// Event when a recognition session stops
        /// </summary>
        public event Action SessionStopped;

        /// <summary>
        /// Event when a recognition error occurs
        /// </summary>
        public event Action<string, string> RecognitionFailed;

        /// <summary>
        /// Event when connection state changes
        /// </summary>
        public event Action<ConnectionState> ConnectionStateChanged;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverHost">Server host</param>
        /// <param name="serverPort">Server port</param>
        public SpeechRecognitionService(string serverHost, int serverPort)
        {
            if (string.IsNullOrEmpty(serverHost))
            {
                throw new ArgumentException("Server host cannot be null or empty.", "serverHost");
            }

            if (serverPort <= 0 || serverPort > 65535)
            {
                throw new ArgumentException("Server port must be between 1 and 65535.", "serverPort");
            }

            _serverHost = serverHost;
            _serverPort = serverPort;
            _notificationService = ErrorNotificationService.Instance;
        }

        /// <summary>
        /// Connects to the speech recognition service
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Connection state</returns>
        public async Task<ConnectionState> ConnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Create a gRPC channel
                if (_channel != null)
                {
                    await _channel.ShutdownAsync();
                }
                _channel = new Channel(_serverHost, _serverPort, ChannelCredentials.Insecure);

                // Wait for the channel to be ready with a timeout
                var deadline = DateTime.UtcNow.AddSeconds(5);
                await _channel.ConnectAsync(deadline);

                // Create the client
                _client = new Whisper.AudioStream.AudioStreamClient(_channel);

                // Check connection state
                ConnectionState connectionState = GetConnectionState();
                
                // Signal connection state change
                ConnectionStateChanged?.Invoke(connectionState);

                _notificationService.LogInfo($"Connected to speech recognition service at {_serverHost}:{_serverPort}");

                return connectionState;
            }
            catch (RpcException ex)
            {
                string errorMessage = $"gRPC connection failed: {ex.Status.Detail}";
                Logger.Error(errorMessage, ex);
                _notificationService.LogError("Failed to connect to speech recognition service", ex, 
                    $"Server: {_serverHost}:{_serverPort}\nStatus: {ex.Status.StatusCode}");
                return ConnectionState.Disconnected;
            }
            catch (Exception ex)
            {
                string errorMessage = "Failed to connect to speech recognition service";
                Logger.Error(errorMessage, ex);
                _notificationService.LogError(errorMessage, ex, 
                    $"Server: {_serverHost}:{_serverPort}");
                return ConnectionState.Disconnected;
            }
        }

        /// <summary>
        /// Recognizes words from an audio file
        /// </summary>
        /// <param name="audioFilePath">Path to the audio file</param>
        /// <param name="progressCallback">Progress callback</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task for async operation</returns>
        public async Task<bool> RecognizeFromFileAsync(
            string audioFilePath, 
            Action<double> progressCallback, 
            CancellationToken cancellationToken)
        {
            try
            {
                // Validate file path
                if (string.IsNullOrEmpty(audioFilePath))
                {
                    throw new ArgumentException("Audio file path cannot be null or empty", nameof(audioFilePath));
                }

                if (!File.Exists(audioFilePath))
                {
                    string errorMessage = $"Audio file not found: {audioFilePath}";
                    Logger.Error(errorMessage);
                    _notificationService.LogError("Audio file not found", null, audioFilePath);
                    throw new FileNotFoundException(errorMessage, audioFilePath);
                }

                // Make sure we have a client
                if (_client == null)
                {
                    string errorMessage = "Not connected to server. Call ConnectAsync first.";
                    Logger.Error(errorMessage);
                    _notificationService.LogError(errorMessage, null, null);
                    throw new InvalidOperationException(errorMessage);
                }

                // Create a cancellation token source that can be canceled from our CancelRecognition method
                _recognitionCts?.Dispose();
                _recognitionCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                // Create a streaming call
                _streamingCall = _client.StreamAudio();

                // Signal session start
                SessionStarted?.Invoke();

                // Read the entire file
                byte[] audioData = File.ReadAllBytes(audioFilePath);

                int totalBytes = audioData.Length;
                int bytesSent = 0;
                int chunkSize = 4096; // 4KB chunks

                for (int offset = 0; offset < totalBytes; offset += chunkSize)
                {
                    // Check if cancellation requested
                    if (_recognitionCts.Token.IsCancellationRequested)
                    {
                        _notificationService.LogWarning("Speech recognition was canceled");
                        _streamingCall.Dispose();
                        SessionStopped?.Invoke();
                        return false;
                    }

                    int currentChunkSize = Math.Min(chunkSize, totalBytes - offset);
                    byte[] buffer = new byte[currentChunkSize];
                    Array.Copy(audioData, offset, buffer, 0, currentChunkSize);

                    // Create and send the chunk
                    var chunk = new AudioChunk
                    {
                        Data = ByteString.CopyFrom(buffer)
                    };

                    await _streamingCall.RequestStream.WriteAsync(chunk);
                    
                    bytesSent += currentChunkSize;
                    
                    // Report progress (50% for sending)
                    double progressPercent = (bytesSent / (double)totalBytes) * 50;
                    progressCallback?.Invoke(progressPercent);
                    
                    // Small delay to not overwhelm the network (10ms)
                    await Task.Delay(10);
                }

                // Signal end of data
                await _streamingCall.RequestStream.CompleteAsync();
                progressCallback?.Invoke(50); // 50% for completing the request

                // Process the response
                await ReceiveRecognitionResultsAsync();

                // Complete progress
                progressCallback?.Invoke(100); // 100% when done
                SessionStopped?.Invoke();

                _notificationService.LogInfo("Speech recognition completed successfully");
                return !_recognitionCts.Token.IsCancellationRequested;
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                // This was canceled deliberately
                Logger.Info("Recognition was canceled");
                _notificationService.LogWarning("Speech recognition was canceled");
                RecognitionFailed?.Invoke("Canceled", "Recognition was canceled");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Error($"Recognition error: {ex.Message}", ex);
                _notificationService.LogError("Speech recognition failed", ex);
                RecognitionFailed?.Invoke("Error", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets the current connection state
        /// </summary>
        /// <returns>Connection state</returns>
        public ConnectionState GetConnectionState()
        {
            if (_channel == null)
            {
                return ConnectionState.Disconnected;
            }

            try
            {
                // Map gRPC channel state to our ConnectionState enum
                switch (_channel.State)
                {
                    case ChannelState.Ready:
                        return ConnectionState.Connected;
                    case ChannelState.Connecting:
                        return ConnectionState.Connecting;
                    case ChannelState.TransientFailure:
                        return ConnectionState.Reconnecting;
                    default:
                        return ConnectionState.Disconnected;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error getting connection state: {ex.Message}", ex);
                return ConnectionState.Disconnected;
            }
        }

        /// <summary>
        /// Cancels the current recognition process
        /// </summary>
        public void CancelRecognition()
        {
            try
            {
                _recognitionCts?.Cancel();
                _notificationService.LogInfo("Recognition canceled");
            }
            catch (Exception ex)
            {
                Logger.Error($"Error canceling recognition: {ex.Message}", ex);
                _notificationService.LogError("Failed to cancel recognition", ex);
            }
        }

        /// <summary>
        /// Disposes resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Receives recognition results from the server
        /// </summary>
        private async Task ReceiveRecognitionResultsAsync()
        {
            try
            {
                var responseStream = _streamingCall.ResponseStream;
                while (await responseStream.MoveNext(_recognitionCts.Token))
                {
                    var response = responseStream.Current;
                    var word = ParseWordResponse(response);
                    
                    if (word != null && !IsSystemMarker(word.Text))
                    {
                        // Send word event
                        WordRecognized?.Invoke(word);
                    }
                }
            }
            catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled)
            {
                // This is fine, just means the stream was cancelled
            }
            catch (Exception ex)
            {
                Logger.Error($"Error receiving recognition results: {ex.Message}", ex);
                _notificationService.LogError("Error receiving recognition results", ex);
                RecognitionFailed?.Invoke("StreamError", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Parses a word response
        /// </summary>
        /// <param name="response">Word response</param>
        /// <returns>Word</returns>
        private Word ParseWordResponse(StreamingWordsResponse response)
        {
            try
            {
                // Check for empty text
                if (string.IsNullOrEmpty(response.Word))
                {
                    return null;
                }
                
                // Create a word object
                TimeCode startTime = ParseTimeString(response.StartTime);
                TimeCode endTime = ParseTimeString(response.EndTime);
                
                // Create a new Word with the calculated values
                var word = new Word(
                    response.Word.Trim(),
                    false,  // Not a pause
                    startTime,
                    endTime - startTime // Calculate length
                );
                
                // Set end time
                word.EndTime = endTime;
                
                return word;
            }
            catch (Exception ex)
            {
                // Log the actual exception and return null instead of re-throwing
                Logger.Error($"Error parsing word response: {ex.Message}", ex);
                return null;
            }
        }

        /// <summary>
        /// Parses a time string into a TimeCode object
        /// </summary>
        private TimeCode ParseTimeString(string timeString)
        {
            if (string.IsNullOrEmpty(timeString))
            {
                return new TimeCode();
            }
            
            try
            {
                // Standard format from server is seconds as a floating-point value
                // e.g. "1.25" or "1,25" depending on locale
                
                // Replace comma with dot for decimal separator if needed
                string normalizedTime = timeString.Replace(',', '.');
                
                // Parse as double (time in seconds)
                if (double.TryParse(normalizedTime, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                {
                    // Convert seconds to nanoseconds, then to the host's 100 ns units
                    long nanos = (long)(seconds * 1_000_000_000);
                    nanos = nanos / 100;
                    
                    return new TimeCode
                    {
                        Nanos = nanos,
                        FrameCount = 0,
                        FrameRate = 0
                    };
                }
                
                // Log error if parsing failed
                Logger.Warn($"Failed to parse time string: {timeString}");
                return new TimeCode();
            }
            catch (Exception ex)
            {
                Logger.Error($"Error parsing time string: {ex.Message}", ex);
                return new TimeCode();
            }
        }

        /// <summary>
        /// Checks if a word is a system marker
        /// </summary>
        /// <param name="word">Word to check</param>
        /// <returns>True if it's a system marker</returns>
        private bool IsSystemMarker(string word)
        {
            // Skip empty or null words
            if (string.IsNullOrEmpty(word))
                return true;
                
            // Check for specific markers that should never be displayed to the user
            if (word == "__PROGRESS__" || 
                word == "[_BEG_]" || 
                word == "[_END_]")
                return true;
            
            // Check for server error markers
            if (word.StartsWith("[_") && word.EndsWith("_]"))
            {
                // Log system markers but don't show them to user
                LogSystemMarker(word);
                return true;
            }
            
            // Check for transcription markers like [_TT_xxx]
            if (System.Text.RegularExpressions.Regex.IsMatch(word, @"\[\s*_TT_\d+\s*\]"))
                return true;
                
            return false;
        }
        
        /// <summary>
        /// Logs a system marker with appropriate log level
        /// </summary>
        private void LogSystemMarker(string marker)
        {
            // Log different types of markers with appropriate level
            switch (marker)
            {
                case "[_NO_AUDIO_]":
                    Logger.Warn("Server found no audio content to process");
                    _notificationService.LogWarning("No audio content found in file");
                    break;
                    
                case "[_ERROR_]":
                case "[_CRITICAL_ERROR_]":
                case "[_PROCESSING_ERROR_]":
                    Logger.Error($"Server reported error: {marker}");
                    _notificationService.LogError($"Server processing error: {marker}");
                    break;
                    
                case "[_CANCELLED_]":
                    Logger.Info("Server session was cancelled");
                    // This is a normal operation, no need for notification
                    break;
            }
        }

        /// <summary>
        /// Core implementation of IDisposable pattern
        /// </summary>
        /// <param name="disposing">True if called from Dispose, false if called from finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources
                    try
                    {
                        if (_recognitionCts != null)
                        {
                            _recognitionCts.Cancel();
                            _recognitionCts.Dispose();
                        }
                        
                        if (_streamingCall != null)
                        {
                            _streamingCall.Dispose();
                        }
                        
                        if (_channel != null)
                        {
                            _channel.ShutdownAsync().GetAwaiter().GetResult();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error disposing service: {ex.Message}", ex);
                    }
                }
                
                _disposed = true;
            }
        }
    }
}
