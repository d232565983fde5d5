/*
 * Shows the entries held by a DebugLogCollector in one text box and keeps the box live. The
 * constructor subscribes to OnLogAdded, whose handler queues each new entry to the UI thread and
 * appends it. Window_Loaded then fills the box with a snapshot built off the UI thread and
 * re-appends entries that arrived in between. Refresh rebuilds the text on the UI thread for up to
 * 500 entries and in the background above that. Clear empties both the collector and the box, and
 * Export writes the collector's own text to a timestamped file under the user's AppData. OnClosed
 * removes the subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using BrireVo.Client.Services;
using Serilog;

namespace BrireVo.Client.Views
{
    public partial class DebugWindow : Window
    {
        /// <summary>
        /// Supplied by the caller; the window reads from it, clears it and adds entries to it.
        /// </summary>
        private readonly DebugLogCollector _debugLogCollector;
        /// <summary>
        /// Starts true; while it is set, every bulk fill and every single append scrolls the box to
        /// the end.
        /// </summary>
        private bool _autoScroll = true;

        /// <summary>
        /// Subscribing here, before Loaded, means entries logged while the window renders are
        /// appended live and are then reconciled by Window_Loaded.
        /// </summary>
        public DebugWindow(DebugLogCollector debugLogCollector)
        {
            InitializeComponent();
            _debugLogCollector = debugLogCollector;

            // Subscribe to new log events
            _debugLogCollector.OnLogAdded += DebugLogCollector_OnLogAdded;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The snapshot is built on a thread-pool task that is not awaited, so this handler
                // returns at once. Failures inside the task are logged by the task's own catch,
                // not by the outer one.
                Log.Information("Debug window opened");
                
                // Load existing logs in background to avoid blocking UI
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Give the window a moment to fully render
                        await Task.Delay(200);
                        
                        // This part runs off the UI thread, so it touches only the collector and
                        // no control.
                        var logs = _debugLogCollector.GetAllLogs();
                        // With no entries the box keeps whatever OnLogAdded has already appended,
                        // and the status text is left unchanged.
                        if (logs.Count == 0)
                        {
                            return;
                        }

                        var sb = new StringBuilder();
                        foreach (var log in logs)
                        {
                            sb.AppendLine(log.FormattedMessage);

                            if (!string.IsNullOrEmpty(log.StackTrace))
                            {
                                // Every line of a stack trace is indented two spaces: "at A\nat B"
                                // becomes "  at A\n  at B".
                                sb.AppendLine($"  {log.StackTrace.Replace("\n", "\n  ")}");
                            }
                        }

                        var content = sb.ToString();
                        // Update UI on dispatcher thread
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // This runs on the UI thread at Background priority, after pending
                            // input and rendering. Assigning Text replaces what OnLogAdded
                            // appended in the meantime, so entries logged after the snapshot are
                            // appended again.
                            try
                            {
                                LogTextBox.Clear();
                                LogTextBox.Text = content;
                                // A second snapshot is taken on the UI thread, and the entries
                                // after the first snapshot's last entry are the ones logged in
                                // between. Example: the first snapshot had 10 entries and 3 more
                                // arrived, so LastIndexOf gives 9, Skip(10) yields the 3 and they
                                // are appended.
                                var current = _debugLogCollector.GetAllLogs();
                                foreach (var entry in current.Skip(current.LastIndexOf(logs[^1]) + 1))
                                {
                                    AppendLog(entry);
                                }
                                
                                if (_autoScroll && LogTextBox.Text.Length > 0)
                                {
                                    LogTextBox.ScrollToEnd();
                                }
                                
                                UpdateLogCount();
                                StatusText.Text = "Loglar yüklendi";
                            }
                            catch (Exception updateEx)
                            {
                                Log.Error(updateEx, "Error updating TextBox");
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception loadEx)
                    {
                        Log.Error(loadEx, "Error in background log loading");
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in Window_Loaded");
            }
        }

        /// <summary>
        /// The event may fire on whichever thread logs, so the work is queued to the dispatcher
        /// instead of touching controls here. The queued work is not awaited.
        /// </summary>
        private void DebugLogCollector_OnLogAdded(object? sender, DebugLogEntry entry)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    AppendLog(entry);
                    UpdateLogCount();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error in OnLogAdded handler");
                }
            });
        }

        /// <summary>
        /// Appends one entry in the same layout the bulk builders use: the message, an optional
        /// stack trace indented two spaces per line, then a newline. It must run on the UI thread,
        /// so it is reached through the dispatcher or from UI code.
        /// </summary>
        private void AppendLog(DebugLogEntry entry)
        {
            try
            {
                LogTextBox.AppendText(entry.FormattedMessage);

                if (!string.IsNullOrEmpty(entry.StackTrace))
                {
                    LogTextBox.AppendText($"\n  {entry.StackTrace.Replace("\n", "\n  ")}");
                }

                LogTextBox.AppendText("\n");

                if (_autoScroll)
                {
                    LogTextBox.ScrollToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error appending log to debug window");
            }
        }

        /// <summary>
        /// Chooses a rebuild path by snapshot size. 500 entries or fewer are built on the UI
        /// thread, and 501 or more are built by RefreshLogsAsync, whose task is not awaited here.
        /// </summary>
        private void RefreshLogs()
        {
            try
            {
                var logs = _debugLogCollector.GetAllLogs();
                // If there are many logs, use async to avoid blocking
                if (logs.Count > 500)
                {
                    _ = RefreshLogsAsync(logs);
                }
                else
                {
                    RefreshLogsSync(logs);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error refreshing logs");
            }
        }

        /// <summary>
        /// Replaces the whole box with the given snapshot. This method holds the UI thread
        /// throughout, so entries queued by OnLogAdded meanwhile are appended only after it
        /// returns.
        /// </summary>
        private void RefreshLogsSync(List<DebugLogEntry> logs)
        {
            try
            {
                LogTextBox.Clear();

                var sb = new System.Text.StringBuilder();

                foreach (var log in logs)
                {
                    sb.AppendLine(log.FormattedMessage);

                    if (!string.IsNullOrEmpty(log.StackTrace))
                    {
                        sb.AppendLine($"  {log.StackTrace.Replace("\n", "\n  ")}");
                    }
                }

                LogTextBox.Text = sb.ToString();

                if (_autoScroll && LogTextBox.Text.Length > 0)
                {
                    LogTextBox.ScrollToEnd();
                }

                UpdateLogCount();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in RefreshLogsSync");
            }
        }

        private async Task RefreshLogsAsync(List<DebugLogEntry> logs)
        {
            try
            {
                // This is called from the UI thread, so code after the await resumes there and may
                // touch the controls. While the text is built the box holds only entries that
                // OnLogAdded appends after the snapshot, and the snapshot goes in front of them.
                StatusText.Text = "Loglar yükleniyor...";
                LogTextBox.Clear();

                // Only the string building runs on the thread pool; the result is awaited back on
                // the UI thread.
                var textContent = await Task.Run<string>(() =>
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var log in logs)
                    {
                        sb.AppendLine(log.FormattedMessage);
                        if (!string.IsNullOrEmpty(log.StackTrace))
                        {
                            sb.AppendLine($"  {log.StackTrace.Replace("\n", "\n  ")}");
                        }
                    }
                    return sb.ToString();
                });

                LogTextBox.Text = textContent + LogTextBox.Text;

                if (_autoScroll && LogTextBox.Text.Length > 0)
                {
                    LogTextBox.ScrollToEnd();
                }

                UpdateLogCount();
                StatusText.Text = "Loglar yüklendi";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in RefreshLogsAsync");
                StatusText.Text = "Loglar yüklenirken hata";
            }
        }

        /// <summary>
        /// Shows the collector's own count, which can differ from the number of lines in the box,
        /// since stack traces add lines.
        /// </summary>
        private void UpdateLogCount()
        {
            var count = _debugLogCollector.GetLogCount();
            LogCountText.Text = count.ToString();
        }

        /// <summary>
        /// The note is added after ClearLogs, so the clear does not remove it. UpdateLogCount runs
        /// before the note is added.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            _debugLogCollector.ClearLogs();
            LogTextBox.Clear();
            UpdateLogCount();
            _debugLogCollector.AddLog("Logs cleared by user", DebugLogLevel.Info);
            Log.Information("Debug logs cleared");
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Logs dizini oluştur
                var logsDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BrireVo",
                    "Logs"
                );
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(logsDir);

                // The local time to the second goes into the name, so each export made in a later
                // second gets its own file.
                var fileName = $"debug_export_{DateTime.Now:yyyyMMdd_HHmmss}.log";
                var filePath = Path.Combine(logsDir, fileName);
                // The file holds the collector's text export, not the contents of the text box.
                var exportedContent = _debugLogCollector.ExportAsText();
                
                File.WriteAllText(filePath, exportedContent);

                MessageBox.Show(
                    $"Loglar başarıyla dışa aktarıldı!\n\nDosya: {filePath}",
                    "Dışa Aktarma Başarılı",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );

                Log.Information("Debug logs exported to: {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error exporting logs");
                MessageBox.Show(
                    $"Loglar dışa aktarılırken hata: {ex.Message}",
                    "Dışa Aktarma Hatası",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshLogs();
            // The note is logged after the refresh has started. On the path for more than 500
            // entries, the rebuild is still running when AddLog is called.
            _debugLogCollector.AddLog("Logs refreshed by user", DebugLogLevel.Info);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribing drops the collector's reference to this window, so a closed window
            // stops receiving appends and can be collected.
            _debugLogCollector.OnLogAdded -= DebugLogCollector_OnLogAdded;
            Log.Information("Debug window closed");
            base.OnClosed(e);
        }
    }
}
