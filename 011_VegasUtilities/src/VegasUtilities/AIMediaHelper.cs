/*
 * Keeps one shared external service process, found by TrayAppProcessName, alive for several
 * callers and works out where it is installed and which port it uses. AcquireService raises a
 * reference count under _lock. It then either adopts a process of that name that is already
 * running or starts the executable, and in the second case polls outside the lock until the port
 * is listening. ReleaseService lowers the count and, at zero, kills every process of that name;
 * TerminateService does this whatever the count. _referenceCount, _serviceProcess and _activePort
 * are static and shared by all callers. ResolveTrayAppPath finds the executable from a preference
 * or the registry, and ResolveConfiguredServerPort reads the port from appsettings.json next to
 * it.
 */
using Microsoft.Win32;
using CalsaVel.Vegas;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace VegasUtilities
{
    public static class AIMediaHelper
    {
        /// <summary>
        /// Guards _referenceCount, _serviceProcess and _activePort; every read and write of them in
        /// this class happens while this lock is held.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Replaceable point for process lookup, start, kill and exit checks, so every process
        /// operation below goes through whatever implementation is assigned here.
        /// </summary>
        internal static IProcessOperations ProcessOperations { get; set; } = new DefaultProcessOperations();
        /// <summary>
        /// A negative value means no override; 0 or more replaces the timeout passed to
        /// WaitForTcpPort, and 0 skips the polling loop so that only the final check decides.
        /// </summary>
        internal static int WaitForTcpPortTimeoutOverride { get; set; } = -1;
        /// <summary>
        /// Serves both as the name passed to process lookups and, with ".exe" appended, as the
        /// executable file name in path resolution.
        /// </summary>
        internal const string TrayAppProcessName = "AiMediaService";

        // Reference counting for shared service process
        private static int _referenceCount = 0;
        /// <summary>
        /// Handle of the process adopted or started by AcquireService; cleared on a failed start,
        /// on a failed port wait and on termination.
        /// </summary>
        private static Process _serviceProcess = null;
        /// <summary>
        /// 0 means no port is known; while it is nonzero, AcquireService keeps it when adopting a
        /// running process and ignores the caller's port.
        /// </summary>
        private static int _activePort = 0;
        /// <summary>
        /// When set, IsTcpPortListening returns this delegate's result instead of querying the
        /// system's active TCP listeners.
        /// </summary>
        internal static Func<int, bool> IsTcpPortListeningOverride { get; set; }

        /// <summary>
        /// Gets current reference count for testing purposes
        /// </summary>
        public static int ReferenceCount
        {
            get
            {
                lock (_lock)
                {
                    return _referenceCount;
                }
            }
        }

        /// <summary>
        /// Gets active port for testing purposes
        /// </summary>
        public static int ActivePort
        {
            get
            {
                lock (_lock)
                {
                    return _activePort;
                }
            }
        }

        /// <summary>
        /// Each returned Process handle is disposed after counting; any exception from the lookup
        /// is reported as not running.
        /// </summary>
        public static bool IsServiceProcessRunning()
        {
            try
            {
                var processes = ProcessOperations.GetProcessesByName(TrayAppProcessName);
                bool running = processes.Any();
                foreach (var process in processes)
                {
                    process.Dispose();
                }
                return running;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// trayAppPath may be the executable or its directory: if a file exists at that path its
        /// directory is used, otherwise the path itself is treated as the directory. A blank path,
        /// missing config, no match, an out-of-range value or any exception all yield fallbackPort.
        /// </summary>
        public static int ResolveConfiguredServerPort(string trayAppPath, int fallbackPort = 5001, Vegas vegas = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(trayAppPath))
                {
                    return fallbackPort;
                }

                string executableDirectory = File.Exists(trayAppPath)
                    ? Path.GetDirectoryName(trayAppPath)
                    : trayAppPath;

                if (string.IsNullOrWhiteSpace(executableDirectory))
                {
                    return fallbackPort;
                }

                string configPath = Path.Combine(executableDirectory, "appsettings.json");
                if (!File.Exists(configPath))
                {
                    return fallbackPort;
                }

                string configText = File.ReadAllText(configPath);
                // Finds the first "ServerPort" key anywhere in the text, case-insensitively,
                // without parsing the JSON. For example "serverPort": 5050 returns 5050, while
                // 70000 fails the range check and a digit run too long for int fails TryParse, so
                // both fall back.
                var match = Regex.Match(
                    configText,
                    "\"ServerPort\"\\s*:\\s*(\\d+)",
                    RegexOptions.IgnoreCase);

                if (match.Success &&
                    int.TryParse(match.Groups[1].Value, out int configuredPort) &&
                    configuredPort > 0 &&
                    configuredPort <= 65535)
                {
                    return configuredPort;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged when a Vegas instance is supplied; the method still
                // returns fallbackPort.
                vegas?.LogEvent("AiMediaService: Error reading configured gRPC port: " + ex.Message);
            }

            return fallbackPort;
        }

        /// <summary>
        /// Resets internal state for testing purposes
        /// </summary>
        internal static void Reset()
        {
            // Only clears the fields; it neither kills nor disposes the process held in
            // _serviceProcess.
            lock (_lock)
            {
                _referenceCount = 0;
                _serviceProcess = null;
                _activePort = 0;
            }
        }

        /// <summary>
        /// Acquires a reference to the AIMediaService process, starting it if needed.
        /// Uses reference counting to avoid multiple instances.
        /// </summary>
        /// <param name="trayAppPath">Path to AiMediaService.exe</param>
        /// <param name="arguments">Command line arguments for the executable</param>
        /// <param name="port">Port number to use</param>
        /// <param name="vegas">Vegas instance for logging</param>
        /// <returns>True if reference acquired successfully, false otherwise</returns>
        public static bool AcquireService(string trayAppPath, string arguments, int port, Vegas vegas = null)
        {
            // Holds a process this call started so that the port wait and any cleanup can run
            // after the lock is released; it stays null when an existing process is adopted,
            // because that path returns early.
            Process processToWaitFor = null;

            // The count is raised first, so every failure path inside the lock has to lower it
            // again before returning false.
            lock (_lock)
            {
                // Increment reference count
                _referenceCount++;
                vegas?.LogEvent($"AiMediaService: Reference count increased to {_referenceCount}");

                // Check if service is already running (from another instance or external)
                var existingProcesses = ProcessOperations.GetProcessesByName(TrayAppProcessName);
                // Only the first matching process is kept; the handles of any others are disposed
                // right away.
                var existingProcess = existingProcesses.FirstOrDefault();
                foreach (var extraProcess in existingProcesses.Skip(1))
                {
                    extraProcess.Dispose();
                }
                if (existingProcess != null)
                {
                    _serviceProcess = existingProcess;
                    if (_activePort == 0)
                    {
                        // For example, if the first caller passes 0 the port becomes 5001, and
                        // later callers' port arguments are ignored until termination resets
                        // _activePort to 0.
                        _activePort = port > 0 ? port : 5001; // Use provided port or default
                    }

                    // A process of that name that is not listening on the port is rejected for
                    // this caller. The count is undone, but _activePort keeps its value.
                    if (!IsTcpPortListening(_activePort))
                    {
                        vegas?.LogEvent($"AiMediaService: Process is running (PID: {existingProcess.Id}), but gRPC port {_activePort} is not listening. Start the gRPC server in AiMediaService or restart it through VEGAS.");
                        _serviceProcess = null;
                        _referenceCount--;
                        return false;
                    }

                    vegas?.LogEvent($"AiMediaService: Already running (PID: {existingProcess.Id}), using port {_activePort}");
                    return true; // No need to wait for port - it's already running
                }

                // Start new service
                if (String.IsNullOrEmpty(trayAppPath) || !File.Exists(trayAppPath))
                {
                    vegas?.LogEvent($"AiMediaService: Executable not found at: {trayAppPath}");
                    _referenceCount--; // Revert count
                    return false;
                }

                try
                {
                    // Starts the executable directly rather than through the shell, with a visible
                    // window.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = trayAppPath,
                        Arguments = arguments,
                        UseShellExecute = false,
                        CreateNoWindow = false,
                        WindowStyle = ProcessWindowStyle.Normal
                    };

                    _serviceProcess = ProcessOperations.StartProcess(startInfo);
                    if (_serviceProcess == null)
                    {
                        vegas?.LogEvent("AiMediaService: Process.Start returned null");
                        _referenceCount--; // Revert count
                        return false;
                    }

                    // Unlike the adopted-process branch, the caller's port is recorded exactly as
                    // given.
                    _activePort = port;
                    vegas?.LogEvent($"AiMediaService: Started (PID: {_serviceProcess.Id}) on port {port}");
                    processToWaitFor = _serviceProcess;
                }
                catch (Exception ex)
                {
                    vegas?.LogEvent($"AiMediaService: Error starting process: {ex.Message}");
                    _referenceCount--; // Revert count
                    return false;
                }
            }

            // Waits outside the lock, so other callers are not blocked for up to 10 seconds; the
            // wait uses the port argument, not _activePort.
            if (!WaitForTcpPort(port, 10000))
            {
                vegas?.LogEvent($"AiMediaService: Process started, but gRPC port {port} did not become available.");

                // After a timeout, the process this call started is killed and disposed (kill
                // errors are ignored), all shared state is cleared, and only this caller's count
                // is undone.
                lock (_lock)
                {
                    if (processToWaitFor != null)
                    {
                        try
                        {
                            ProcessOperations.KillProcess(processToWaitFor);
                        }
                        catch
                        {
                            // Ignore cleanup errors
                        }

                        processToWaitFor.Dispose();
                    }

                    _serviceProcess = null;
                    _activePort = 0;
                    _referenceCount--;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Releases a reference to the AIMediaService, terminating it if no more references.
        /// </summary>
        /// <param name="vegas">Vegas instance for logging</param>
        public static void ReleaseService(Vegas vegas = null)
        {
            lock (_lock)
            {
                // The count never drops below zero, but an extra release at zero still reaches the
                // termination branch below.
                if (_referenceCount > 0)
                {
                    _referenceCount--;
                }

                SafeLogEvent(vegas, $"AiMediaService: Reference count decreased to {_referenceCount}");

                // Reaching zero kills every process named TrayAppProcessName, including ones this
                // class adopted rather than started.
                if (_referenceCount == 0)
                {
                    TerminateServiceInternal(vegas);
                }
            }
        }

        /// <summary>
        /// Forces termination of the AIMediaService regardless of reference count.
        /// </summary>
        /// <param name="vegas">Vegas instance for logging</param>
        public static void TerminateService(Vegas vegas = null)
        {
            lock (_lock)
            {
                // Callers still holding references are not notified; their later ReleaseService
                // calls find the count already at zero.
                TerminateServiceInternal(vegas);
                _referenceCount = 0;
            }
        }

        /// <summary>
        /// Callers must hold _lock because this writes the shared fields. Each running process of
        /// that name is killed and waited on for up to 3 seconds. A failure on one process is
        /// logged and the loop continues, and the finally block clears the shared state even if the
        /// lookup itself throws.
        /// </summary>
        private static void TerminateServiceInternal(Vegas vegas)
        {
            try
            {
                Process[] processes = ProcessOperations.GetProcessesByName(TrayAppProcessName);
                foreach (Process process in processes)
                {
                    try
                    {
                        if (!ProcessOperations.HasProcessExited(process))
                        {
                            ProcessOperations.KillProcess(process);
                            // Give process a moment to terminate
                            ProcessOperations.WaitForExit(process, 3000);
                            SafeLogEvent(vegas, $"AiMediaService: Terminated process {process.Id}");
                        }
                        process.Dispose();
                    }
                    catch (Exception ex)
                    {
                        SafeLogEvent(vegas, $"AiMediaService: Error terminating process: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                SafeLogEvent(vegas, $"AiMediaService: Error in TerminateServiceInternal: {ex.Message}");
            }
            finally
            {
                // The stored handle is a different Process object from the ones returned by the
                // lookup above, so it is disposed separately.
                _serviceProcess?.Dispose();
                _serviceProcess = null;
                _activePort = 0;
            }
        }

        /// <summary>
        /// Swallows logging exceptions so that release and termination, which call this while
        /// holding the lock, always run to completion.
        /// </summary>
        private static void SafeLogEvent(Vegas vegas, string message)
        {
            try
            {
                vegas?.LogEvent(message);
            }
            catch
            {
                // Ignore logging errors
            }
        }

        /// <summary>
        /// Polls every 100 ms until the timeout, then checks once more, so a port that opens right
        /// at the deadline still counts; a 10000 ms timeout gives roughly 100 polls.
        /// </summary>
        private static bool WaitForTcpPort(int port, int timeoutMilliseconds)
        {
            int timeout = WaitForTcpPortTimeoutOverride >= 0
                ? WaitForTcpPortTimeoutOverride
                : timeoutMilliseconds;

            Stopwatch stopwatch = Stopwatch.StartNew();

            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                if (IsTcpPortListening(port))
                {
                    return true;
                }

                Thread.Sleep(100);
            }

            return IsTcpPortListening(port);
        }

        /// <summary>
        /// Matches a listener on the port at any local address; a failed query reports the port as
        /// not listening.
        /// </summary>
        private static bool IsTcpPortListening(int port)
        {
            if (IsTcpPortListeningOverride != null)
            {
                return IsTcpPortListeningOverride(port);
            }

            try
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] listeners = properties.GetActiveTcpListeners();
                return listeners.Any(listener => listener.Port == port);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds an available port in the specified range
        /// </summary>
        /// <param name="startPort">Starting port number (default: 5001)</param>
        /// <param name="endPort">Ending port number (default: 5100)</param>
        /// <param name="vegas">Vegas instance for logging</param>
        /// <returns>Available port number or -1 if none found</returns>
        public static int FindAvailablePort(int startPort = 5001, int endPort = 5100, Vegas vegas = null)
        {
            // An inverted range returns -1 without logging.
            if (startPort > endPort)
                return -1;

            try
            {
                for (int port = startPort; port <= endPort; port++)
                {
                    // Check if port is available
                    if (!IsTcpPortListening(port))
                    {
                        vegas?.LogEvent($"AiMediaService: Found available port: {port}");
                        return port;
                    }
                }

                vegas?.LogEvent($"AiMediaService: No available port found in range {startPort}-{endPort}");
                return -1;
            }
            catch (Exception ex)
            {
                vegas?.LogEvent($"AiMediaService: Error finding available port: {ex.Message}");
                // After an exception the first port of the range is returned instead of -1.
                return startPort; // Return first port as fallback
            }
        }

        /// <summary>
        /// Gets the AIMediaService installation path from registry
        /// </summary>
        /// <returns>Installation path or empty string if not found</returns>
        public static string GetAIMediaServiceInstallPath()
        {
            // Reads the 64-bit registry view of the local machine hive and returns the value's
            // string form, or "" when the key or value is missing; registry access errors are not
            // caught here.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey instanceKey = baseKey.OpenSubKey(@"Software\MeldeRa\AI Media Service"))
            {
                if (instanceKey != null)
                {
                    object value = instanceKey.GetValue("InstallPath");
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Resolves AIMediaService executable path from Vegas preferences or registry
        /// </summary>
        /// <param name="vegas">Vegas instance</param>
        /// <returns>Path to AiMediaService.exe or empty string if not found</returns>
        public static string ResolveTrayAppPath(Vegas vegas)
        {
            // Try to get AIMediaService path from Vegas preferences first (path to directory)
            string aiMediaServicePath = "";
            // The preference may hold either a directory or the full path of the executable.
            aiMediaServicePath = vegas?.GetPreference(TPreferenceStringType.PREF_STR_AIMEDIASERVICEDIR);

            // If path from preferences is valid, check if it's a direct executable path or directory
            if (!String.IsNullOrEmpty(aiMediaServicePath))
            {
                string fullPath = aiMediaServicePath;
                // Any value that does not end in ".exe" is treated as a directory, so "dir"
                // becomes "dir\AiMediaService.exe".
                if (!fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    // It's a directory, construct the full path to AiMediaService.exe
                    fullPath = Path.Combine(aiMediaServicePath, TrayAppProcessName + ".exe");
                }

                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }

            // Fallback to registry-based path resolution
            string installationPath = GetAIMediaServiceInstallPath();
            if (!String.IsNullOrWhiteSpace(installationPath))
            {
                // The registry value is trimmed before combining; on success the directory is
                // saved back to the preference, so the next call resolves from the preference.
                installationPath = installationPath.Trim();
                string exePath = Path.Combine(installationPath, TrayAppProcessName + ".exe");

                if (File.Exists(exePath))
                {
                    // Update preferences with the resolved path for future use
                    vegas?.SetPreference(TPreferenceStringType.PREF_STR_AIMEDIASERVICEDIR, installationPath);
                    return exePath;
                }
            }

            // The empty result makes AcquireService log that the executable was not found and
            // fail.
            vegas?.LogEvent("AiMediaService: Executable not found");
            return "";
        }
    }
}
