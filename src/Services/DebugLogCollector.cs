using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Collects and manages debug logs in-memory for real-time display in the UI.
    /// Thread-safe collection of log entries for debugging purposes.
    /// </summary>
    public class DebugLogCollector
    {
        /// <summary>
        /// Guards _logs for every read and write. Monitor locks are reentrant, so a subscriber may
        /// call back into this collector on the same thread.
        /// </summary>
        private readonly object _lockObject = new object();
        private readonly List<DebugLogEntry> _logs = new List<DebugLogEntry>();
        private const int MAX_LOGS = 5000;

        /// <summary>
        /// Event that fires when a new log is added
        /// </summary>
        public event EventHandler<DebugLogEntry>? OnLogAdded;

        /// <summary>
        /// Add a log entry with specified message and level
        /// </summary>
        public void AddLog(string message, DebugLogLevel level = DebugLogLevel.Info)
        {
            // OnLogAdded is raised while this lock is held. Handlers run on the logging thread and
            // block other callers until they return. A handler that waits synchronously on a
            // thread needing this lock would deadlock.
            lock (_lockObject)
            {
                var logEntry = new DebugLogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = level,
                    Message = message,
                    StackTrace = null
                };

                _logs.Add(logEntry);

                // Keep only the last N logs to avoid excessive memory usage
                if (_logs.Count > MAX_LOGS)
                {
                    // Drops the oldest entries from the front. Each call adds one entry, so at
                    // most one is removed: 5001 entries become 5000.
                    _logs.RemoveRange(0, _logs.Count - MAX_LOGS);
                }

                // Fire event to notify subscribers
                OnLogAdded?.Invoke(this, logEntry);
            }
        }

        /// <summary>
        /// Add an exception log entry with full details
        /// </summary>
        public void AddException(string message, Exception ex)
        {
            lock (_lockObject)
            {
                // Always logged as Error. A null exception leaves StackTrace null, and the export
                // skips it.
                var logEntry = new DebugLogEntry
                {
                    Timestamp = DateTime.Now,
                    Level = DebugLogLevel.Error,
                    Message = message,
                    StackTrace = ex?.ToString()
                };

                _logs.Add(logEntry);

                // Keep only the last N logs
                if (_logs.Count > MAX_LOGS)
                {
                    _logs.RemoveRange(0, _logs.Count - MAX_LOGS);
                }

                // Fire event to notify subscribers
                OnLogAdded?.Invoke(this, logEntry);
            }
        }

        /// <summary>
        /// Get all logs (thread-safe copy)
        /// </summary>
        public List<DebugLogEntry> GetAllLogs()
        {
            lock (_lockObject)
            {
                // Copies the list so callers can enumerate without the lock. The entries
                // themselves are shared, not copied.
                return new List<DebugLogEntry>(_logs);
            }
        }

        /// <summary>
        /// Get the last N logs (thread-safe copy)
        /// </summary>
        public List<DebugLogEntry> GetLastLogs(int count = 100)
        {
            lock (_lockObject)
            {
                // With 5000 entries and count 100, this skips 4900. A count above the total
                // returns everything. Zero or negative returns an empty list.
                return _logs.Skip(Math.Max(0, _logs.Count - count)).ToList();
            }
        }

        /// <summary>
        /// Clear all logs
        /// </summary>
        public void ClearLogs()
        {
            lock (_lockObject)
            {
                // Subscribers are not notified of a clear.
                _logs.Clear();
            }
        }

        /// <summary>
        /// Export logs as text
        /// </summary>
        public string ExportAsText()
        {
            // Built under the lock so the header count matches the entries listed. Times are
            // local, and entries show time of day only.
            lock (_lockObject)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("========== DEBUG LOGS ==========");
                sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine($"Total Entries: {_logs.Count}");
                sb.AppendLine("================================\n");

                foreach (var log in _logs)
                {
                    sb.AppendLine($"[{log.Timestamp:HH:mm:ss.fff}] [{log.Level}] {log.Message}");
                    if (!string.IsNullOrEmpty(log.StackTrace))
                    {
                        sb.AppendLine($"  StackTrace: {log.StackTrace}");
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Get total log count
        /// </summary>
        public int GetLogCount()
        {
            lock (_lockObject)
            {
                return _logs.Count;
            }
        }
    }

    /// <summary>
    /// Represents a single debug log entry
    /// </summary>
    public class DebugLogEntry
    {
        /// <summary>Timestamp when the log was created</summary>
        public DateTime Timestamp { get; set; }

        /// <summary>Log level (Debug, Info, Warning, Error, RequestResponse)</summary>
        public DebugLogLevel Level { get; set; }

        /// <summary>Log message</summary>
        public string Message { get; set; }

        /// <summary>Stack trace for exceptions</summary>
        public string? StackTrace { get; set; }

        /// <summary>Formatted log entry for display</summary>
        public string FormattedMessage => $"[{Timestamp:HH:mm:ss.fff}] [{Level}] {Message}";

        /// <summary>Color for the log level</summary>
        public System.Windows.Media.Brush LevelColor => Level switch
        {
            DebugLogLevel.Debug => System.Windows.Media.Brushes.Gray,
            DebugLogLevel.Info => System.Windows.Media.Brushes.Black,
            DebugLogLevel.Warning => System.Windows.Media.Brushes.Orange,
            DebugLogLevel.Error => System.Windows.Media.Brushes.Red,
            DebugLogLevel.RequestResponse => System.Windows.Media.Brushes.Blue,
            _ => System.Windows.Media.Brushes.Black
        };
    }
}
