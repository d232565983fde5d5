// The in-memory state of the backend stand-in: users, sessions, 2FA, download tokens, game
// sessions, client logs, the latest client version and the mod catalogue read from Data/.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using OtpNet;

namespace BackendStub;

/// <summary>
/// Every dictionary and counter here is read and changed only under the one lock object, so each
/// method acts as a single step even with parallel requests. The zip cache is the exception and
/// relies on its own concurrent dictionary. Ids for users, sessions and game sessions count up from
/// 1 per store. All tokens (session, 2FA login, download) are 32 random bytes written as 64
/// lowercase hex characters. User names are looked up case-insensitively.
/// </summary>
public class StubUser
{
    public int Id { get; init; }
    public string Username { get; init; } = "";
    public string Email { get; init; } = "";
    public string Password { get; init; } = "";
    public string? HardwareId { get; set; }
    public bool IsAdmin { get; set; }
    public DateTime? SubscriptionStartDate { get; set; }
    public DateTime? SubscriptionEndDate { get; set; }
    public string? PendingTwoFactorSecret { get; set; }
    public string? TwoFactorSecret { get; set; }
    public DateTime? TwoFactorEnabledAt { get; set; }
    public List<string> BackupCodes { get; set; } = new();
}

public class StubSession
{
    public int Id { get; init; }
    public string Token { get; init; } = "";
    public StubUser User { get; init; } = null!;
    public string? HardwareId { get; init; }
    public string? IpAddress { get; init; }
    public string? UserAgent { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime LastActivity { get; set; }
    public DateTime ExpiresAt { get; init; }
    public bool Ended { get; set; }
}

public class StubMod
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string GameName { get; init; } = "";
    public string ModType { get; init; } = "";
    public string? Description { get; init; }
    public string? ImageUrl { get; init; }
    public string? InstallationVideoUrl { get; init; }
    public string? JavaVersion { get; init; }
    public string? LaunchCommand { get; init; }
    public string Folder { get; init; } = "";
    public string? ExtrasFolder { get; init; }
    public string? ExtrasFileName { get; init; }
}

public class StubAnnouncement
{
    public int Id { get; init; }
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public int Priority { get; init; }
}

public class StubGameSession
{
    public int Id { get; init; }
    public int UserId { get; init; }
    public int ModId { get; init; }
    public string GameName { get; init; } = "";
    public string InstallPath { get; init; } = "";
    public string? CleanupMethod { get; set; }
    public string? CleanupStatus { get; set; }
    public int FilesDeleted { get; set; }
    public DateTime? EndedAt { get; set; }
}

public class StubCatalogue
{
    public List<StubMod> Mods { get; init; } = new();
    public List<StubAnnouncement> Announcements { get; init; } = new();
}

public class StubStore
{
    public const int ChunkSize = 128;
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(24);

    private readonly object _lock = new();
    private readonly Dictionary<string, StubUser> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StubSession> _sessions = new();
    private readonly Dictionary<string, StubUser> _twoFactorTempTokens = new();
    private readonly Dictionary<string, (int ModId, DateTime ExpiresAt)> _downloadTokens = new();
    private readonly Dictionary<int, StubGameSession> _gameSessions = new();
    private readonly ConcurrentDictionary<string, byte[]> _zips = new();
    private int _nextUserId = 1;
    private int _nextSessionId = 1;
    private int _nextGameSessionId = 1;

    public StubStore(string dataDirectory)
    {
        DataDirectory = dataDirectory;
        Catalogue = JsonSerializer.Deserialize<StubCatalogue>(
            File.ReadAllText(Path.Combine(dataDirectory, "catalog.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    public string DataDirectory { get; }
    public StubCatalogue Catalogue { get; }
    public string LatestVersion { get; private set; } = "1.0.0";
    public bool LatestVersionMandatory { get; private set; }
    public ConcurrentQueue<JsonElement> ClientLogs { get; } = new();
    public ConcurrentQueue<(int UserId, int ModId, long FileSize)> DownloadLogs { get; } = new();

    // ---- calls a test makes itself ----

    /// <summary>
    /// Billing stand-in: nothing but a test's own call gives a user a subscription.
    /// </summary>
    public void GrantSubscription(string username, DateTime startUtc, DateTime endUtc)
    {
        lock (_lock)
        {
            StubUser user = _users[username];
            user.SubscriptionStartDate = startUtc;
            user.SubscriptionEndDate = endUtc;
        }
    }

    public void SetAdmin(string username, bool isAdmin)
    {
        lock (_lock) _users[username].IsAdmin = isAdmin;
    }

    public void SetLatestVersion(string version, bool mandatory)
    {
        lock (_lock)
        {
            LatestVersion = version;
            LatestVersionMandatory = mandatory;
        }
    }

    // ---- users and sessions ----

    public StubUser? Register(string username, string email, string password, string? hardwareId)
    {
        lock (_lock)
        {
            if (_users.ContainsKey(username))
                return null;
            var user = new StubUser { Id = _nextUserId++, Username = username, Email = email, Password = password, HardwareId = hardwareId };
            _users[username] = user;
            return user;
        }
    }

    public StubUser? CheckPassword(string username, string password)
    {
        lock (_lock)
        {
            return _users.TryGetValue(username, out StubUser? user) && user.Password == password ? user : null;
        }
    }

    public StubSession CreateSession(StubUser user, string? hardwareId, string? ipAddress, string? userAgent)
    {
        lock (_lock)
        {
            if (hardwareId != null)
                user.HardwareId = hardwareId;
            DateTime now = DateTime.UtcNow;
            var session = new StubSession
            {
                Id = _nextSessionId++,
                Token = NewToken(),
                User = user,
                HardwareId = user.HardwareId,
                IpAddress = ipAddress,
                UserAgent = userAgent,
                CreatedAt = now,
                LastActivity = now,
                ExpiresAt = now + SessionLifetime
            };
            _sessions[session.Token] = session;
            return session;
        }
    }

    /// <summary>
    /// The live session of a bearer token, or null when it is unknown, ended or expired.
    /// </summary>
    public StubSession? FindSession(string? token)
    {
        lock (_lock)
        {
            return token != null && _sessions.TryGetValue(token, out StubSession? session)
                && !session.Ended && session.ExpiresAt > DateTime.UtcNow
                ? session
                : null;
        }
    }

    public List<StubSession> ActiveSessions(StubUser user)
    {
        lock (_lock)
        {
            return _sessions.Values
                .Where(s => s.User == user && !s.Ended && s.ExpiresAt > DateTime.UtcNow)
                .OrderBy(s => s.Id)
                .ToList();
        }
    }

    public bool EndSession(StubUser user, int sessionId)
    {
        lock (_lock)
        {
            StubSession? session = _sessions.Values.FirstOrDefault(s => s.Id == sessionId && s.User == user && !s.Ended);
            if (session == null)
                return false;
            session.Ended = true;
            return true;
        }
    }

    // ---- two-factor authentication ----

    public string BeginTwoFactorSetup(StubUser user)
    {
        lock (_lock)
        {
            user.PendingTwoFactorSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            return user.PendingTwoFactorSecret;
        }
    }

    /// <summary>
    /// Turns 2FA on when the code fits the pending secret; returns fresh backup codes.
    /// </summary>
    public List<string>? EnableTwoFactor(StubUser user, string? code)
    {
        lock (_lock)
        {
            if (user.PendingTwoFactorSecret == null || !IsValidTotp(user.PendingTwoFactorSecret, code))
                return null;
            user.TwoFactorSecret = user.PendingTwoFactorSecret;
            user.PendingTwoFactorSecret = null;
            user.TwoFactorEnabledAt = DateTime.UtcNow;
            user.BackupCodes = Enumerable.Range(0, 8)
                .Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant())
                .ToList();
            return new List<string>(user.BackupCodes);
        }
    }

    public bool DisableTwoFactor(StubUser user, string? password, string? code)
    {
        lock (_lock)
        {
            if (user.TwoFactorSecret == null || user.Password != password || !IsValidTotp(user.TwoFactorSecret, code))
                return false;
            user.TwoFactorSecret = null;
            user.TwoFactorEnabledAt = null;
            user.BackupCodes.Clear();
            return true;
        }
    }

    public string IssueTwoFactorTempToken(StubUser user)
    {
        lock (_lock)
        {
            string token = NewToken();
            _twoFactorTempTokens[token] = user;
            return token;
        }
    }

    /// <summary>
    /// The user of a temporary login token when the TOTP code or an unused backup code fits;
    /// the temporary token and the backup code are used up.
    /// </summary>
    public StubUser? CompleteTwoFactorLogin(string? tempToken, string? code, string? backupCode)
    {
        lock (_lock)
        {
            if (tempToken == null || !_twoFactorTempTokens.TryGetValue(tempToken, out StubUser? user) || user.TwoFactorSecret == null)
                return null;

            bool valid = code != null
                ? IsValidTotp(user.TwoFactorSecret, code)
                : backupCode != null && user.BackupCodes.Remove(backupCode);
            if (!valid)
                return null;

            _twoFactorTempTokens.Remove(tempToken);
            return user;
        }
    }

    private static bool IsValidTotp(string secret, string? code)
    {
        return code != null
            && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, new VerificationWindow(previous: 1, future: 1));
    }

    // ---- mods and downloads ----

    public StubMod? FindMod(int id) => Catalogue.Mods.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// A mod folder zipped once and kept, so its size, hash and chunks agree between requests.
    /// </summary>
    public byte[] GetZip(string folder)
    {
        return _zips.GetOrAdd(folder, f =>
        {
            using var buffer = new MemoryStream();
            ZipFile.CreateFromDirectory(Path.Combine(DataDirectory, "mods", f), buffer);
            return buffer.ToArray();
        });
    }

    public (string Token, DateTime ExpiresAt) IssueDownloadToken(int modId)
    {
        lock (_lock)
        {
            string token = NewToken();
            DateTime expiresAt = DateTime.UtcNow.AddHours(1);
            _downloadTokens[token] = (modId, expiresAt);
            return (token, expiresAt);
        }
    }

    public (int ModId, DateTime ExpiresAt)? FindDownloadToken(string token)
    {
        lock (_lock)
        {
            return _downloadTokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTime.UtcNow ? entry : null;
        }
    }

    // ---- game sessions ----

    public StubGameSession StartGameSession(StubUser user, int modId, string gameName, string installPath)
    {
        lock (_lock)
        {
            var gameSession = new StubGameSession { Id = _nextGameSessionId++, UserId = user.Id, ModId = modId, GameName = gameName, InstallPath = installPath };
            _gameSessions[gameSession.Id] = gameSession;
            return gameSession;
        }
    }

    public StubGameSession? EndGameSession(StubUser user, int id, string? cleanupMethod, string? cleanupStatus, int filesDeleted)
    {
        lock (_lock)
        {
            if (!_gameSessions.TryGetValue(id, out StubGameSession? gameSession) || gameSession.UserId != user.Id || gameSession.EndedAt != null)
                return null;
            gameSession.CleanupMethod = cleanupMethod;
            gameSession.CleanupStatus = cleanupStatus;
            gameSession.FilesDeleted = filesDeleted;
            gameSession.EndedAt = DateTime.UtcNow;
            return gameSession;
        }
    }

    public StubGameSession? FindGameSession(int id)
    {
        lock (_lock) return _gameSessions.GetValueOrDefault(id);
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}
