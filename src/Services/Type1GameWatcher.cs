/*
 * Polls for a named process every two seconds on a background task. The first time one is found,
 * it has the mod handler copy the configured mod files into the game directory and raises
 * OnGameStarted. StartWatching creates the cancellation source and launches the loop, and
 * StopWatching cancels it and waits up to five seconds for it to end. The loop stops itself after
 * one detection, so watching again needs another StartWatching call. Errors while checking for the
 * process are logged and retried after the same delay, while an error during copying is logged and
 * the event is not raised.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Service for watching game processes and detecting when they start
    /// </summary>
    public class Type1GameWatcher
    {
        private readonly string _processName;
        private readonly string _gameDirectory;
        /// <summary>
        /// The same list instance is kept. Its Count at detection time is reported as FilesCopied.
        /// </summary>
        private readonly List<string> _modFiles;
        private readonly Type1ModHandler _modHandler;
        private CancellationTokenSource? _cancellationTokenSource;
        private Task? _watcherTask;
        /// <summary>
        /// Cleared by StopWatching and also by the loop itself after a detection. It is read and
        /// written without a lock.
        /// </summary>
        private bool _isWatching;

        /// <summary>
        /// Event fired when game process is detected
        /// </summary>
        public event EventHandler<GameStartedEventArgs>? OnGameStarted;

        public Type1GameWatcher(string processName, string gameDirectory, List<string> modFiles, Type1ModHandler modHandler)
        {
            _processName = processName ?? throw new ArgumentNullException(nameof(processName));
            _gameDirectory = gameDirectory ?? throw new ArgumentNullException(nameof(gameDirectory));
            _modFiles = modFiles ?? throw new ArgumentNullException(nameof(modFiles));
            _modHandler = modHandler ?? throw new ArgumentNullException(nameof(modHandler));
        }

        /// <summary>
        /// Start watching for game process
        /// </summary>
        public void StartWatching()
        {
            if (_isWatching)
            {
                Log.Warning("Type1GameWatcher already watching for {ProcessName}", _processName);
                return;
            }

            Log.Information("Type1GameWatcher: Starting to watch for process: {ProcessName}", _processName);
            _isWatching = true;
            // A fresh source on each start, whose token is captured by the lambda below.
            // StopWatching cancels this instance.
            _cancellationTokenSource = new CancellationTokenSource();

            // Start watcher task in background
            _watcherTask = Task.Run(() => WatchForGameProcessAsync(_cancellationTokenSource.Token));
        }

        /// <summary>
        /// Stop watching for game process
        /// </summary>
        public void StopWatching()
        {
            if (!_isWatching)
                return;

            Log.Information("Type1GameWatcher: Stopping watch for {ProcessName}", _processName);
            _isWatching = false;
            // Cancelling makes the pending Task.Delay throw OperationCanceledException, which ends
            // the loop within one poll cycle.
            _cancellationTokenSource?.Cancel();

            try
            {
                // Wait returns false after 5 s if the task is still running, for example mid-copy,
                // and the method returns anyway without a further check.
                _watcherTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error waiting for watcher task to complete");
            }
        }

        /// <summary>
        /// Background task that watches for game process
        /// </summary>
        private async Task WatchForGameProcessAsync(CancellationToken cancellationToken)
        {
            try
            {
                Log.Information("Type1GameWatcher: Monitoring for {ProcessName} to start...", _processName);

                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Get all processes with this name
                        var processes = Process.GetProcessesByName(_processName);

                        // Any count above zero counts as detection. Only the first PID is logged.
                        if (processes.Length > 0)
                        {
                            Log.Information("Type1GameWatcher: ✓ Game process detected: {ProcessName} (PID: {Pid})", 
                                _processName, processes[0].Id);
                            
                            // Dispose processes
                            foreach (var proc in processes)
                            {
                                // Each Process object holds OS resources. They are released right
                                // after the first Id has been read.
                                proc.Dispose();
                            }

                            // Game process detected!
                            // Copy mod files to game directory
                            await OnGameDetectedAsync();

                            // Stop watching
                            _isWatching = false;
                            // Ends the loop after a single detection. IsWatching then reads false,
                            // so a later StartWatching begins a fresh watch.
                            break;
                        }

                        // Wait 2 seconds before checking again
                        await Task.Delay(2000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when cancellation is requested
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Type1GameWatcher: Error checking for process");
                        // This delay also takes the token. A cancellation here is not caught by
                        // the sibling catch above, so it reaches the outer catch and is logged
                        // there as a critical error.
                        await Task.Delay(2000, cancellationToken);
                    }
                }

                Log.Information("Type1GameWatcher: Stopped watching for {ProcessName}", _processName);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Type1GameWatcher: Critical error in watcher task");
            }
        }

        /// <summary>
        /// Called when game process is detected
        /// </summary>
        private async Task OnGameDetectedAsync()
        {
            try
            {
                // The process name is passed both as the mod key and as the name argument, so two
                // watchers for the same process share one key.
                Log.Information("Type1GameWatcher: Game started - copying mod files");

                // Copy mod files to game directory
                await _modHandler.CopyModFilesToGameDirectoryAsync(
                    _gameDirectory,
                    _processName, // Use process name as mod key
                    _processName,
                    _modFiles);

                // Reached only when the copy finished without an exception. The event's
                // FilesCopied is the list length, not a count returned by the handler.
                Log.Information("Type1GameWatcher: Mod files copied successfully");

                // Fire event to notify listeners
                OnGameStarted?.Invoke(this, new GameStartedEventArgs
                {
                    ProcessName = _processName,
                    GameDirectory = _gameDirectory,
                    FilesCopied = _modFiles.Count
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Type1GameWatcher: Failed to copy mod files on game start");
            }
        }

        /// <summary>
        /// Reflects the last write from either StopWatching or the background loop, without
        /// synchronization.
        /// </summary>
        public bool IsWatching => _isWatching;
    }

    /// <summary>
    /// Event args for game started event
    /// </summary>
    public class GameStartedEventArgs : EventArgs
    {
        public string ProcessName { get; set; } = string.Empty;
        public string GameDirectory { get; set; } = string.Empty;
        /// <summary>
        /// Taken from the mod file list's Count when the event is raised.
        /// </summary>
        public int FilesCopied { get; set; }
    }
}
