/*
 * Records each log entry that passes the level filter in three places at once: a dated local text
 * file, Serilog, and a queue that a background loop posts to the server every ten seconds. The
 * constructor fixes the file path and starts that loop, so logging works as soon as the object
 * exists. LogOperationAsync wraps an awaited operation with start, completion or failure entries.
 * FlushAsync drains the queue on demand, and Dispose cancels the loop and waits up to five seconds
 * for it to stop.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrireVo.Client.Services;

/// <summary>
/// Logging service for client application
/// Logs to both local file and server for automatic debugging
/// </summary>
public class LoggingService : IDisposable
{
    private readonly ApiClient _apiClient;
    /// <summary>
    /// Fixed at construction from the local date, so a session running past midnight keeps writing
    /// to the file of the day it started.
    /// </summary>
    private readonly string _localLogPath;
    private readonly bool _debugMode;
    /// <summary>
    /// Shared by Log, the background loop and FlushAsync. ConcurrentQueue lets these enqueue and
    /// dequeue from different threads without further locking.
    /// </summary>
    private readonly ConcurrentQueue<LogEntry> _logQueue;
    /// <summary>
    /// One append at a time, so lines from parallel callers do not collide on the open file.
    /// </summary>
    private readonly object _localLogLock = new object();
    private readonly CancellationTokenSource _cancellationTokenSource;
    private Task? _syncTask;

    public LoggingService(ApiClient apiClient, bool debugMode = false)
    {
        _apiClient = apiClient;
        _debugMode = debugMode;
        _logQueue = new ConcurrentQueue<LogEntry>();
        _cancellationTokenSource = new CancellationTokenSource();

        // Setup local log file path
        _localLogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrireVo",
            "Logs",
            $"log_{DateTime.Now:yyyy-MM-dd}.txt");

        // Ensure directory exists
        Directory.CreateDirectory(Path.GetDirectoryName(_localLogPath)!);

        // Start background sync task
        _syncTask = Task.Run(() => SyncLogsToServer(_cancellationTokenSource.Token));
    }

    /// <summary>
    /// Log an operation with automatic timing
    /// </summary>
    public void Log(
        LogLevel level,
        string module,
        string action,
        string message,
        object? requestData = null,
        object? responseData = null,
        int executionTimeMs = 0)
    {
        // Skip if debug mode is off and this is not an error log
        if (!_debugMode && level != LogLevel.ERROR && level != LogLevel.CRITICAL)
        {
            // With debug mode off, only DEBUG and INFO are dropped. WARNING still passes, along
            // with ERROR and CRITICAL.
            if (level == LogLevel.DEBUG || level == LogLevel.INFO)
                return;
        }

        // The timestamp is UTC, while the file name uses the local date.
        var logEntry = new LogEntry
        {
            LogLevel = level.ToString(),
            Module = module,
            Action = action,
            Message = message,
            RequestData = requestData,
            ResponseData = responseData,
            ExecutionTimeMs = executionTimeMs,
            Timestamp = DateTime.UtcNow
        };

        // Write to local log file
        WriteToLocalLog(logEntry);

        // Queue for server sync
        _logQueue.Enqueue(logEntry);

        // Also write to Serilog
        switch (level)
        {
            case LogLevel.DEBUG:
                Serilog.Log.Debug("[{Module}.{Action}] {Message}", module, action, message);
                break;
            case LogLevel.INFO:
                Serilog.Log.Information("[{Module}.{Action}] {Message}", module, action, message);
                break;
            case LogLevel.WARNING:
                Serilog.Log.Warning("[{Module}.{Action}] {Message}", module, action, message);
                break;
            case LogLevel.ERROR:
                Serilog.Log.Error("[{Module}.{Action}] {Message}", module, action, message);
                break;
            case LogLevel.CRITICAL:
                Serilog.Log.Fatal("[{Module}.{Action}] {Message}", module, action, message);
                break;
        }
    }

    /// <summary>
    /// Log operation with automatic timing
    /// </summary>
    public async Task<T> LogOperationAsync<T>(
        LogLevel level,
        string module,
        string action,
        string message,
        Func<Task<T>> operation,
        object? requestData = null)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Logged at DEBUG, so with debug mode off only the completion or failure entry is
            // recorded.
            Log(LogLevel.DEBUG, module, action, $"Starting: {message}", requestData);

            var result = await operation();

            stopwatch.Stop();
            // The completion entry uses the caller's level and stores elapsed whole milliseconds
            // as an int.
            Log(level, module, action, $"Completed: {message}", requestData, new { success = true }, (int)stopwatch.ElapsedMilliseconds);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Log(LogLevel.ERROR, module, action, $"Failed: {message} - {ex.Message}", requestData, new { error = ex.Message, stackTrace = ex.StackTrace }, (int)stopwatch.ElapsedMilliseconds);
            // A bare throw keeps the original stack trace, so the caller still sees the failure
            // after it has been logged.
            throw;
        }
    }

    /// <summary>
    /// Write log to local file
    /// </summary>
    private void WriteToLocalLog(LogEntry logEntry)
    {
        try
        {
            var logLine = $"[{logEntry.Timestamp:yyyy-MM-dd HH:mm:ss}] [{logEntry.LogLevel}] [{logEntry.Module}.{logEntry.Action}] {logEntry.Message}";

            if (logEntry.RequestData != null || logEntry.ResponseData != null)
            {
                // Added only when there is request or response data. A serialization exception is
                // caught below like a file error, and the line is not written.
                logLine += $" | Data: {JsonSerializer.Serialize(new { logEntry.RequestData, logEntry.ResponseData, logEntry.ExecutionTimeMs })}";
            }

            logLine += Environment.NewLine;

            lock (_localLogLock)
            {
                File.AppendAllText(_localLogPath, logLine);
            }
        }
        catch (Exception ex)
        {
            // Fail silently for logging errors to avoid infinite loops
            Serilog.Log.Warning(ex, "Failed to write to local log file");
        }
    }

    /// <summary>
    /// Background task to sync logs to server
    /// </summary>
    private async Task SyncLogsToServer(CancellationToken token)
    {
        // Each pass waits ten seconds, then drains the queue until it is empty or a send throws.
        // Cancellation during the wait ends the loop through the TaskCanceledException handler.
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Sync every 10 seconds
                await Task.Delay(10000, token);

                // Send queued logs to server
                while (_logQueue.TryDequeue(out var logEntry))
                {
                    try
                    {
                        await SendLogToServer(logEntry);
                    }
                    catch (Exception ex)
                    {
                        // Re-queue if failed
                        _logQueue.Enqueue(logEntry);
                        // The failed entry goes to the back of the queue, so it is retried after
                        // any entries queued behind it. Breaking stops further sends until the
                        // next pass.
                        Serilog.Log.Warning(ex, "Failed to send log to server, will retry");
                        break;
                    }
                }
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any other error is logged, and the loop carries on with its next delay.
                Serilog.Log.Error(ex, "Error in log sync loop");
            }
        }
    }

    /// <summary>
    /// Send single log entry to server
    /// </summary>
    private async Task SendLogToServer(LogEntry logEntry)
    {
        try
        {
            var response = await _apiClient.PostAsync<object>("/api/logs/client", logEntry);
            // A rejected response is only logged and nothing is thrown, so the caller does not
            // re-queue that entry and it is lost.
            if (!response.Success)
            {
                Serilog.Log.Warning("Server rejected log: {Error}", response.Error);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to send log to server");
            // Rethrowing is what makes both the sync loop and FlushAsync re-queue the entry.
            throw;
        }
    }

    /// <summary>
    /// Flush remaining logs before shutdown
    /// </summary>
    public async Task FlushAsync()
    {
        // Send remaining logs
        int retryCount = 0;
        const int maxRetries = 3;

        // retryCount counts failures across all entries, not per entry. With three failed sends in
        // a row, the first two entries are re-queued at counts 1 and 2. At count 3 that entry is
        // discarded and the loop stops, leaving any others queued.
        while (!_logQueue.IsEmpty && retryCount < maxRetries)
        {
            if (_logQueue.TryDequeue(out var logEntry))
            {
                try
                {
                    await SendLogToServer(logEntry);
                }
                catch
                {
                    retryCount++;
                    if (retryCount < maxRetries)
                    {
                        _logQueue.Enqueue(logEntry);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cleanup resources
    /// </summary>
    public void Dispose()
    {
        // Cancelling interrupts the ten-second delay, but a send already in progress does not get
        // the token, so the wait is capped at five seconds.
        _cancellationTokenSource?.Cancel();
        _syncTask?.Wait(TimeSpan.FromSeconds(5));
        // Dispose does not call FlushAsync, so entries still queued at this point are not sent.
        _cancellationTokenSource?.Dispose();
    }
}

/// <summary>
/// Log entry for client-side logging
/// </summary>
internal class LogEntry
{
    /// <summary>
    /// Holds the enum member name as text, such as "ERROR". The whole object is the body posted to
    /// the server.
    /// </summary>
    public string LogLevel { get; set; }
    public string Module { get; set; }
    public string Action { get; set; }
    public string Message { get; set; }
    public object? RequestData { get; set; }
    public object? ResponseData { get; set; }
    public int ExecutionTimeMs { get; set; }
    public DateTime Timestamp { get; set; }
}
