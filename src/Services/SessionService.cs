/*
 * Keeps a client session alive by posting a heartbeat on a repeating timer, and offers calls
 * through the shared ApiClient to read session info, list active sessions and end a session.
 * StartHeartbeat creates a System.Timers.Timer whose ticks run SendHeartbeat on a thread-pool
 * thread, and StopHeartbeat and Dispose tear that timer down. When a heartbeat comes back with 401
 * or 403, the tick stops the heartbeat under a lock and then raises OnSessionExpired. The read and
 * terminate methods catch every exception and return null or false, so callers see failures only
 * as empty results. The classes after the service are plain shapes for the server's responses.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Service for managing user sessions and heartbeat
    /// </summary>
    public class SessionService : IDisposable
    {
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Null before StartHeartbeat and again after StopHeartbeat. SendHeartbeat compares its own
        /// snapshot against this field to tell whether its timer is still the current one.
        /// </summary>
        private System.Timers.Timer? _heartbeatTimer;
        /// <summary>
        /// Seconds, multiplied by 1000 for the timer, so the default of 30 sends the first
        /// heartbeat 30 s after start. A zero or negative value makes the Timer constructor throw
        /// an ArgumentException.
        /// </summary>
        private readonly int _heartbeatIntervalSeconds;
        /// <summary>
        /// Guards against a double start or stop. It is read and written without a lock, except on
        /// the expiry path inside SendHeartbeat.
        /// </summary>
        private bool _isHeartbeatActive = false;
        /// <summary>
        /// Lets only one of several overlapping ticks end the heartbeat it was sent for.
        /// </summary>
        private readonly object _expiryLock = new object();

        /// <summary>
        /// Event fired when session heartbeat fails (session expired or invalid)
        /// </summary>
        public event EventHandler? OnSessionExpired;

        /// <summary>
        /// Event fired when session info is updated
        /// </summary>
        public event EventHandler<SessionInfo>? OnSessionInfoReceived;

        public SessionService(ApiClient apiClient, int heartbeatIntervalSeconds = 30)
        {
            _apiClient = apiClient;
            _heartbeatIntervalSeconds = heartbeatIntervalSeconds;
        }

        /// <summary>
        /// Start heartbeat to keep session alive
        /// </summary>
        public void StartHeartbeat()
        {
            // A second start while running is only logged. The existing timer keeps ticking
            // unchanged.
            if (_isHeartbeatActive)
            {
                Log.Warning("Heartbeat already active");
                return;
            }

            Log.Information("Starting heartbeat (interval: {Interval}s)", _heartbeatIntervalSeconds);

            // Start timer for periodic heartbeat
            _heartbeatTimer = new System.Timers.Timer(_heartbeatIntervalSeconds * 1000);
            // The async lambda is an async void handler. SendHeartbeat catches its own exceptions,
            // so none escape to the timer thread. The timer does not wait for a previous handler,
            // so ticks overlap when a request takes longer than the interval.
            _heartbeatTimer.Elapsed += async (sender, e) => await SendHeartbeat();
            _heartbeatTimer.AutoReset = true;
            _heartbeatTimer.Start();

            _isHeartbeatActive = true;
            Log.Debug("Heartbeat timer started, first heartbeat will be sent after {Interval}s", _heartbeatIntervalSeconds);
        }

        /// <summary>
        /// Stop heartbeat
        /// </summary>
        public void StopHeartbeat()
        {
            if (!_isHeartbeatActive)
                return;

            Log.Information("Stopping heartbeat");

            // Nulling the field after Dispose makes an in-flight tick's snapshot differ from the
            // field, so that tick skips the expiry handling.
            _heartbeatTimer?.Stop();
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;

            _isHeartbeatActive = false;
        }

        /// <summary>
        /// Get current session information
        /// </summary>
        public async Task<SessionInfo?> GetSessionInfoAsync()
        {
            try
            {
                // A failure response, a null payload and an exception all produce null, so a null
                // result does not tell the caller which one happened.
                var response = await _apiClient.GetAsync<SessionInfo>("/api/session/info");

                if (response.Success && response.Data != null)
                {
                    Log.Debug("Session info retrieved: Duration {Duration}s, Remaining: {Remaining}s",
                        response.Data.DurationSeconds, response.Data.TimeRemaining);

                    // Handlers run synchronously before the value is returned. An exception thrown
                    // by a handler lands in the catch below, and the method returns null.
                    OnSessionInfoReceived?.Invoke(this, response.Data);

                    return response.Data;
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get session info");
                return null;
            }
        }

        /// <summary>
        /// Get user's active sessions
        /// </summary>
        public async Task<ActiveSessionsResponse?> GetActiveSessionsAsync()
        {
            try
            {
                var response = await _apiClient.GetAsync<ActiveSessionsResponse>("/api/session/active");

                // Success with null Data also returns null here, and unlike GetSessionInfoAsync no
                // event is raised.
                if (response.Success)
                {
                    return response.Data;
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get active sessions");
                return null;
            }
        }

        /// <summary>
        /// Terminate a specific session
        /// </summary>
        public async Task<bool> TerminateSessionAsync(int sessionId)
        {
            try
            {
                Log.Information("Terminating session: {SessionId}", sessionId);

                // The id goes straight into the path. The body type is object because only Success
                // and Error are read.
                var response = await _apiClient.DeleteAsync<object>($"/api/session/{sessionId}");

                if (response.Success)
                {
                    Log.Information("Session terminated successfully");
                    return true;
                }

                Log.Warning("Failed to terminate session: {Error}", response.Error);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error terminating session");
                return false;
            }
        }

        private async Task SendHeartbeat()
        {
            // Snapshot of the timer taken when the tick starts, before the request is awaited, so
            // the check below can tell whether the heartbeat was stopped or restarted in the
            // meantime.
            var timer = _heartbeatTimer;
            try
            {
                Log.Verbose("Sending heartbeat to server...");

                var response = await _apiClient.PostAsync<HeartbeatResponse>("/api/session/heartbeat", null);

                // A null response goes to the failure branch. Having no 401 or 403 code, it is
                // only logged, and the timer keeps running.
                if (response?.Success == true)
                {
                    Log.Verbose("Heartbeat acknowledged. Server time: {ServerTime}", response.Data?.ServerTime);
                }
                else
                {
                    Log.Warning("Heartbeat failed - Response: {Response}, StatusCode: {StatusCode}, Error: {Error}",
                        response?.Success, response?.StatusCode, response?.Error);

                    // Check if it's a session error (401/403 indicates session invalid/expired)
                    if (response?.StatusCode == 401 || response?.StatusCode == 403)
                    {
                        Log.Error("Session expired or invalid (StatusCode: {StatusCode}). Stopping heartbeat and notifying application.", response?.StatusCode);
                        // The timer is stopped before the event is raised, so handlers see the
                        // heartbeat as stopped and may call StartHeartbeat again. A tick whose
                        // heartbeat was already stopped (or restarted) does nothing. The event
                        // fires on the timer thread, so WPF handlers must marshal to the UI thread.
                        lock (_expiryLock)
                        {
                            // Example: two overlapping ticks both get 401. The first nulls
                            // _heartbeatTimer through StopHeartbeat, so the second sees timer !=
                            // _heartbeatTimer and returns without raising the event again.
                            if (timer == null || timer != _heartbeatTimer)
                                return;
                            StopHeartbeat();
                        }
                        // Raised after the lock is released, so other ticks waiting on _expiryLock
                        // are not held up by handler work.
                        OnSessionExpired?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // Timeouts and network errors are only logged. The timer stays active, so the next
                // tick retries after one interval.
                Log.Warning(ex, "Heartbeat timeout - connection took too long");
            }
            catch (HttpRequestException ex)
            {
                Log.Warning(ex, "Heartbeat network error");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Heartbeat error - Exception type: {ExceptionType}, Message: {Message}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Only stops the heartbeat. Event subscriptions stay attached.
        /// </summary>
        public void Dispose()
        {
            StopHeartbeat();
        }
    }

    /// <summary>
    /// Heartbeat response
    /// </summary>
    public class HeartbeatResponse
    {
        public string? Message { get; set; }
        /// <summary>
        /// Read only for the verbose log line in SendHeartbeat.
        /// </summary>
        public DateTime ServerTime { get; set; }

        public HeartbeatResponse() { }
    }

    /// <summary>
    /// Session info response
    /// </summary>
    public class SessionInfo
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string? HardwareIdHash { get; set; }
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastActivity { get; set; }
        public DateTime ExpiresAt { get; set; }
        public bool IsActive { get; set; }
        public int DurationSeconds { get; set; }
        public bool IsExpired { get; set; }
        /// <summary>
        /// Seconds. The Remaining property below turns, for example, 90 into a TimeSpan of
        /// 00:01:30.
        /// </summary>
        public int TimeRemaining { get; set; }

        // Convenience properties
        public TimeSpan Duration => TimeSpan.FromSeconds(DurationSeconds);
        public TimeSpan Remaining => TimeSpan.FromSeconds(TimeRemaining);

        public SessionInfo() { }
    }

    /// <summary>
    /// Active sessions list response
    /// </summary>
    public class ActiveSessionsResponse
    {
        /// <summary>
        /// Null when the payload carries no session list. TotalActive is a separate field and is
        /// not derived from this array's length.
        /// </summary>
        public SessionData[]? Sessions { get; set; }
        public int TotalActive { get; set; }

        public ActiveSessionsResponse() { }
    }

    /// <summary>
    /// Session data
    /// </summary>
    public class SessionData
    {
        public int Id { get; set; }
        public string? HardwareIdHash { get; set; }
        public string? IpAddress { get; set; }
        public string? UserAgent { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastActivity { get; set; }
        public DateTime ExpiresAt { get; set; }
        public string? DeviceName { get; set; }
        public object? DeviceInfo { get; set; }
        public int DurationSeconds { get; set; }
        public int TimeRemaining { get; set; }
        public bool IsCurrentSession { get; set; }

        public SessionData() { }
    }
}
