using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Reports the start and end of a game session to the backend for its statistics.
    /// </summary>
    public class GameSessionService
    {
        private readonly ApiClient _apiClient;
        private int? _currentSessionId;

        public GameSessionService(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        public async Task<GameSessionResult> StartSessionAsync(int modId, string gameName, string installPath)
        {
            var response = await _apiClient.PostAsync<GameSessionData>(
                "/api/game-sessions/start",
                new { modId, gameName, installPath });

            if (!response.Success || response.Data == null)
            {
                Log.Warning("Failed to start game session: {Error}", response.Error);
                return new GameSessionResult { Success = false, Error = response.Error };
            }

            _currentSessionId = response.Data.SessionId;
            Log.Information("Game session {SessionId} started for mod {ModId}", _currentSessionId, modId);
            return new GameSessionResult { Success = true, SessionId = response.Data.SessionId };
        }

        /// <summary>
        /// Ends the session that StartSessionAsync keeps; without one the server is not called.
        /// </summary>
        public async Task<GameSessionResult> EndSessionAsync(string cleanupMethod, string cleanupStatus, int filesDeleted)
        {
            if (_currentSessionId == null)
            {
                return new GameSessionResult { Success = false, Error = "No active game session" };
            }

            int sessionId = _currentSessionId.Value;
            var response = await _apiClient.PostAsync<GameSessionData>(
                $"/api/game-sessions/{sessionId}/end",
                new { cleanupMethod, cleanupStatus, filesDeleted });

            if (!response.Success)
            {
                Log.Warning("Failed to end game session {SessionId}: {Error}", sessionId, response.Error);
                return new GameSessionResult { Success = false, SessionId = sessionId, Error = response.Error };
            }

            _currentSessionId = null;
            Log.Information("Game session {SessionId} ended ({Method}, {Status})", sessionId, cleanupMethod, cleanupStatus);
            return new GameSessionResult { Success = true, SessionId = sessionId };
        }
    }

    public class GameSessionData
    {
        public int SessionId { get; set; }
    }

    public class GameSessionResult
    {
        public bool Success { get; set; }
        public int SessionId { get; set; }
        public string? Error { get; set; }
    }
}
