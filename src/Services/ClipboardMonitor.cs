/*
 * Polls the clipboard every 500 ms on the WPF UI thread. When a copied file list contains a path
 * from the protected set, it clears the clipboard, logs each matched path, shows a warning dialog
 * at most once per three seconds and raises OnCopyAttemptDetected. The timer is built in the
 * constructor through Application.Current's dispatcher, so monitoring works only if the object is
 * created while a WPF application exists; otherwise StartMonitoring logs an error and does
 * nothing. The protected set is filled by AddProtectedFiles and read and written under a lock on
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Monitor clipboard for file copy attempts and block them
    /// </summary>
    public class ClipboardMonitor : IDisposable
    {
        /// <summary>
        /// Null when no WPF application existed at construction; each later use checks for that.
        /// </summary>
        private DispatcherTimer? _monitorTimer;
        /// <summary>
        /// Paths compare case-insensitively but must otherwise match the clipboard string exactly,
        /// so a relative path and the full form of the same path do not match.
        /// </summary>
        private readonly HashSet<string> _protectedFiles;
        private bool _isMonitoring = false;
        /// <summary>
        /// Starting at MinValue means the first violation always shows its dialog.
        /// </summary>
        private DateTime _lastWarningTime = DateTime.MinValue;
        private const int WARNING_COOLDOWN_SECONDS = 3; // Don't spam warnings

        public event EventHandler<ClipboardViolationEventArgs>? OnCopyAttemptDetected;

        public ClipboardMonitor()
        {
            _protectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Create timer on UI thread
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs the creation synchronously on the UI thread, because a
                // DispatcherTimer ticks on the dispatcher of the thread that created it; the null
                // check below relies on Invoke having finished.
                _monitorTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500) // Check every 500ms
                };
                _monitorTimer.Tick += MonitorTimer_Tick;

                Log.Information("ClipboardMonitor: Service initialized on UI thread");
            });

            // When Application.Current is null, the ?. skips the Invoke entirely, which is the
            // case detected here.
            if (_monitorTimer == null)
            {
                Log.Error("ClipboardMonitor: FAILED to initialize - Application.Current is null or Dispatcher not available");
            }
        }

        /// <summary>
        /// Start monitoring clipboard
        /// </summary>
        public void StartMonitoring()
        {
            if (_isMonitoring)
                return;

            if (_monitorTimer == null)
            {
                Log.Error("ClipboardMonitor: Cannot start - timer not initialized");
                return;
            }

            // The flag is set before the timer starts, so if Application.Current is null at this
            // point the flag becomes true while the timer stays stopped.
            _isMonitoring = true;

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                _monitorTimer.Start();
                Log.Information("ClipboardMonitor: ✓ Started monitoring clipboard on UI thread");
            });
        }

        /// <summary>
        /// Stop monitoring clipboard
        /// </summary>
        public void StopMonitoring()
        {
            if (!_isMonitoring)
                return;

            _isMonitoring = false;

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                _monitorTimer?.Stop();
                Log.Information("ClipboardMonitor: Stopped monitoring clipboard on UI thread");
            });
        }

        /// <summary>
        /// Add files to protection list
        /// </summary>
        public void AddProtectedFiles(IEnumerable<string> files)
        {
            // The set ignores duplicates and case variants of paths it already holds; the logged
            // FileCount is the input count, including entries that were ignored.
            lock (_protectedFiles)
            {
                foreach (var file in files)
                {
                    _protectedFiles.Add(file);
                }
                Log.Information("ClipboardMonitor: Added {FileCount} files to protection list (Total: {TotalCount})",
                    files.Count(), _protectedFiles.Count);
            }
        }

        /// <summary>
        /// Remove a file from protection
        /// </summary>
        public void RemoveProtectedFile(string file)
        {
            lock (_protectedFiles)
            {
                _protectedFiles.Remove(file);
            }
        }

        /// <summary>
        /// Clear all protected files
        /// </summary>
        public void ClearProtectedFiles()
        {
            lock (_protectedFiles)
            {
                int count = _protectedFiles.Count;
                _protectedFiles.Clear();
                Log.Information("ClipboardMonitor: Cleared {FileCount} protected files", count);
            }
        }

        /// <summary>
        /// Timer tick - check clipboard
        /// </summary>
        private void MonitorTimer_Tick(object? sender, EventArgs e)
        {
            // The count check runs outside the lock and only skips the clipboard read when nothing
            // is protected; the actual lookup below is locked.
            if (!_isMonitoring || _protectedFiles.Count == 0)
                return;

            try
            {
                // Check if clipboard has file drop
                if (!System.Windows.Clipboard.ContainsFileDropList())
                    return;

                // Get clipboard file list
                var clipboardFiles = System.Windows.Clipboard.GetFileDropList();

                // An empty drop list has nothing to compare.
                if (clipboardFiles == null || clipboardFiles.Count == 0)
                    return;

                // Check if any protected files are in clipboard
                var violatedFiles = new List<string>();

                // Only the lookup is done under the lock; the violation is handled after the lock
                // is released, so the dialog does not block code that changes the set.
                lock (_protectedFiles)
                {
                    foreach (string file in clipboardFiles)
                    {
                        if (_protectedFiles.Contains(file))
                        {
                            violatedFiles.Add(file);
                        }
                    }
                }

                if (violatedFiles.Count > 0)
                {
                    HandleCopyViolation(violatedFiles);
                }
            }
            catch (Exception ex)
            {
                // Clipboard access can fail while another process holds the clipboard open; the
                // failure is only logged at debug level, and the next tick tries again.
                Log.Debug(ex, "ClipboardMonitor: Failed to check clipboard");
            }
        }

        /// <summary>
        /// Handle copy violation
        /// </summary>
        private void HandleCopyViolation(List<string> violatedFiles)
        {
            // The clipboard is cleared before logging and before the dialog, so the copied list is
            // gone even when the cooldown suppresses the dialog.
            try
            {
                // Clear clipboard immediately
                System.Windows.Clipboard.Clear();

                // Log violation
                Log.Warning("ClipboardMonitor: ⚠ SECURITY VIOLATION - User attempted to copy {FileCount} protected files",
                    violatedFiles.Count);

                foreach (var file in violatedFiles)
                {
                    Log.Warning("ClipboardMonitor: Protected file copy attempt: {File}", file);
                }

                // Show warning to user (with cooldown to prevent spam)
                var timeSinceLastWarning = DateTime.Now - _lastWarningTime;
                // Example: a violation at 10.0 s shows the dialog, one at 11.5 s is cleared and
                // logged without a dialog, and one at 13.0 s shows it again; the event below fires
                // for every violation.
                if (timeSinceLastWarning.TotalSeconds >= WARNING_COOLDOWN_SECONDS)
                {
                    _lastWarningTime = DateTime.Now;

                    // MessageBox.Show blocks this call until the user closes the dialog, so the
                    // event below is raised only after that.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show(
                            "Bu dosyalar DRM koruması altındadır ve kopyalanamaz.\n\n" +
                            "Mod dosyaları sadece oyun çalışırken kullanılabilir ve oyun kapandığında otomatik olarak silinir.\n\n" +
                            "Bu işlem güvenlik loguna kaydedilmiştir.",
                            "⚠ Dosya Kopyalama Engellendi",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    });
                }

                // Notify listeners
                OnCopyAttemptDetected?.Invoke(this, new ClipboardViolationEventArgs
                {
                    ViolatedFiles = violatedFiles,
                    Timestamp = DateTime.Now
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ClipboardMonitor: Error handling copy violation");
            }
        }

        /// <summary>
        /// Get protected file count
        /// </summary>
        public int ProtectedFileCount => _protectedFiles.Count;

        /// <summary>
        /// Get monitoring status
        /// </summary>
        public bool IsMonitoring => _isMonitoring;

        /// <summary>
        /// The direct Stop also runs when monitoring was never started, where StopMonitoring
        /// returns early; the Tick handler and event subscribers stay attached.
        /// </summary>
        public void Dispose()
        {
            StopMonitoring();
            _monitorTimer?.Stop();
            _protectedFiles?.Clear();
            Log.Information("ClipboardMonitor: Service disposed");
        }
    }

    /// <summary>
    /// Event args for clipboard violation
    /// </summary>
    public class ClipboardViolationEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the same list instance built for the violation, not a copy.
        /// </summary>
        public List<string>? ViolatedFiles { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
