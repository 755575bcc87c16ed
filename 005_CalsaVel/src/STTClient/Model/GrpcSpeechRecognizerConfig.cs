using System;
using CalsaVel.Vegas;

namespace STTClient.Model
{
    /// <summary>
    /// Configuration for gRPC-based speech recognition server connection.
    /// </summary>
    public class GrpcSpeechRecognizerConfig
    {
        /// <summary>
        /// The host address of the gRPC STT server (default: localhost)
        /// </summary>
        public string ServerHost { get; private set; }

        /// <summary>
        /// The port number of the gRPC STT server (default: 5001)
        /// </summary>
        public int ServerPort { get; private set; }

        /// <summary>
        /// Preferred language for speech recognition
        /// </summary>
        public string PreferedLanguage { get; private set; }

        /// <summary>
        /// Connection timeout in seconds
        /// </summary>
        public int ConnectionTimeoutSeconds { get; private set; }

        /// <summary>
        /// Port of the speech service the pane started (the holder's choice, handed on by the view)
        /// </summary>
        public static int ServicePort = 5001;

        /// <summary>
        /// Creates a new GrpcSpeechRecognizerConfig with default settings.
        /// </summary>
        public GrpcSpeechRecognizerConfig()
        {
            ServerHost = "localhost";
            ServerPort = 5001; // Default Whisper STT gRPC port
            PreferedLanguage = "en-US";
            ConnectionTimeoutSeconds = 10;
        }

        /// <summary>
        /// Creates a GrpcSpeechRecognizerConfig from Vegas configuration.
        /// </summary>
        public GrpcSpeechRecognizerConfig(Vegas vegas)
        {
            if (vegas == null)
                throw new ArgumentNullException(nameof(vegas));

            try
            {
                ServerHost = "localhost";
                ServerPort = ServicePort;
                ConnectionTimeoutSeconds = 10;
                PreferedLanguage = vegas.AppCultureInfo?.Name ?? "en-US";
            }
            catch (Exception)
            {
                // Fallback to defaults if Vegas configuration fails
                ServerHost = "localhost";
                ServerPort = 5001;
                PreferedLanguage = "en-US";
                ConnectionTimeoutSeconds = 10;
            }
        }

        /// <summary>
        /// Creates a custom GrpcSpeechRecognizerConfig with specific server settings.
        /// </summary>
        public GrpcSpeechRecognizerConfig(string serverHost, int serverPort, string preferedLanguage = "en-US", int connectionTimeoutSeconds = 10)
        {
            if (string.IsNullOrEmpty(serverHost))
                throw new ArgumentException("Server host cannot be null or empty.", nameof(serverHost));

            if (serverPort <= 0 || serverPort > 65535)
                throw new ArgumentException("Server port must be between 1 and 65535.", nameof(serverPort));

            if (connectionTimeoutSeconds <= 0)
                throw new ArgumentException("Connection timeout must be greater than 0.", nameof(connectionTimeoutSeconds));

            ServerHost = serverHost;
            ServerPort = serverPort;
            PreferedLanguage = preferedLanguage ?? "en-US";
            ConnectionTimeoutSeconds = connectionTimeoutSeconds;
        }

        /// <summary>
        /// Gets the full server address as "host:port".
        /// </summary>
        public string GetServerAddress() => $"{ServerHost}:{ServerPort}";

        /// <summary>
        /// Validates the configuration.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(ServerHost) &&
                   ServerPort > 0 && ServerPort <= 65535 &&
                   ConnectionTimeoutSeconds > 0;
        }

        public override string ToString() =>
            $"GrpcSpeechRecognizerConfig[Server={ServerHost}:{ServerPort}, Language={PreferedLanguage}, Timeout={ConnectionTimeoutSeconds}s]";
    }
}
