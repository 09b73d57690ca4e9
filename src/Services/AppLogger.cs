using System;
using System.Collections.Generic;
using System.IO;

namespace EvsaZo.Services
{
    /// <summary>
    /// Logger: optionally persists to a file and keeps an in-memory buffer that any
    /// window (such as the debug console) can read to show what's happening.
    /// </summary>
    public static class AppLogger
    {
        /// <summary>
        /// The activity log lives in ApplicationData under EvsaZo, next to errors.log.
        /// </summary>
        private static readonly string _logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "ixterel.log");
        private static readonly object _lock = new object();
        private static readonly Queue<string> _buffer = new Queue<string>();

        private const int MaxBufferLines = 200;

        // Disabled by default
        public static bool Enabled { get; set; } = false;

        /// <summary>
        /// Last lines logged (for the live debug console).
        /// </summary>
        public static IReadOnlyCollection<string> RecentLines
        {
            // Returns a copy taken under the lock, so readers never see the queue while Log
            // changes it.
            get { lock (_lock) { return _buffer.ToArray(); } }
        }

        /// <summary>
        /// Writes a message, timestamped, to the file and to the console buffer.
        /// </summary>
        public static void Log(string message)
        {
            // When logging is off, nothing goes to the buffer or the file.
            if (!Enabled) return;
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}";
            lock (_lock)
            {
                _buffer.Enqueue(line);
                // Keeps at most 200 lines; the 201st pushes out the oldest.
                if (_buffer.Count > MaxBufferLines) _buffer.Dequeue();
                // File errors are swallowed so logging can never break the caller; the buffer line
                // is already added. Appending under the lock keeps two threads' lines from colliding.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
                    File.AppendAllText(_logPath, line + Environment.NewLine);
                }
                catch { }
            }
        }

        private static readonly string _errorLogPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsaZo", "errors.log");
        private const long MaxErrorLogBytes = 512 * 1024; // 512 KB
        private static string _lastError = "";
        private static DateTime _lastErrorTime = DateTime.MinValue;

        /// <summary>
        /// Writes an exception to errors.log (always, regardless of the logging toggle).
        /// Duplicate consecutive errors within 30 s are suppressed to avoid flooding the file.
        /// </summary>
        public static void LogError(string source, Exception exception)
        {
            string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}: {exception}";
            // The short form goes through Log and so still depends on Enabled; the full entry
            // below is always written.
            Log("ERROR " + source + ": " + exception?.Message);

            lock (_lock)
            {
                string fingerprint = $"{source}|{exception?.GetType().Name}|{exception?.Message}";
                // Only the same source, type and message within 30 seconds of the last one is
                // dropped; any other error resets the check.
                if (fingerprint == _lastError && DateTime.Now - _lastErrorTime < TimeSpan.FromSeconds(30))
                {
                    return;
                }
                _lastError = fingerprint;
                _lastErrorTime = DateTime.Now;

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_errorLogPath));
                    // Start over if the file is too large
                    if (File.Exists(_errorLogPath) && new FileInfo(_errorLogPath).Length > MaxErrorLogBytes)
                    {
                        File.Delete(_errorLogPath);
                    }
                    File.AppendAllText(_errorLogPath, entry + Environment.NewLine + Environment.NewLine);
                }
                catch { }
            }
        }

        /// <summary>
        /// Path of the errors.log file, for the debug console.
        /// </summary>
        public static string ErrorLogFilePath => _errorLogPath;

        /// <summary>
        /// Clears the log (file and console buffer).
        /// </summary>
        public static void Clear()
        {
            // The buffer is cleared under the lock; deleting the file happens outside it, and
            // failures are ignored.
            lock (_lock)
            {
                _buffer.Clear();
            }
            try
            {
                if (File.Exists(_logPath)) File.Delete(_logPath);
            }
            catch { }
        }

        /// <summary>
        /// Path of the log file, for the debug console.
        /// </summary>
        public static string LogFilePath => _logPath;
    }
}
