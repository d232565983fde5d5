// The HTTP side of the backend stand-in: the paths of shared/backend-api.md over StubStore.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BackendStub;

public record RegisterBody(string? Username, string? Email, string? Password, string? HardwareId);
public record LoginBody(string? Username, string? Password, string? HardwareId);
public record CodeBody(string? Token, string? Password);
public record VerifyLoginBody(string? TempToken, string? TwoFactorCode, string? BackupCode);
public record GameSessionStartBody(int ModId, string? GameName, string? InstallPath);
public record GameSessionEndBody(string? CleanupMethod, string? CleanupStatus, int FilesDeleted);

public sealed class BackendServer : IAsyncDisposable
{
    private const string OtherExcluded1 = "Grand Theft Auto V";
    private const string OtherExcluded2 = "Minecraft";

    private readonly WebApplication _app;

    private BackendServer(WebApplication app, StubStore store)
    {
        _app = app;
        Store = store;
    }

    public StubStore Store { get; }

    /// <summary>
    /// The address it listens on, with the port it was given.
    /// </summary>
    public string Url => _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    /// <summary>
    /// Starts listening on url; "http://127.0.0.1:0" takes a free port.
    /// </summary>
    public static async Task<BackendServer> StartAsync(string url)
    {
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        WebApplication app = builder.Build();
        var store = new StubStore(Path.Combine(AppContext.BaseDirectory, "Data"));
        MapRoutes(app, store);
        await app.StartAsync();
        return new BackendServer(app, store);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static IResult Ok(object? data, string? message = null) =>
        Results.Json(new { success = true, data, message });

    private static IResult Fail(int statusCode, string error) =>
        Results.Json(new { success = false, data = (object?)null, error }, statusCode: statusCode);

    private static IResult Unauthorized() => Fail(401, "Oturum geçersiz veya süresi dolmuş");

    private static StubSession? Authenticate(HttpContext context, StubStore store)
    {
        string? header = context.Request.Headers.Authorization;
        return header != null && header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? store.FindSession(header["Bearer ".Length..].Trim())
            : null;
    }

    private static object UserJson(StubUser user) => new
    {
        id = user.Id,
        username = user.Username,
        email = user.Email,
        tiktok_username = (string?)null,
        is_admin = user.IsAdmin,
        is_active = true,
        subscription_start_date = user.SubscriptionStartDate,
        subscription_end_date = user.SubscriptionEndDate
    };

    private static object ModJson(StubStore store, StubMod mod, bool details)
    {
        long? extrasSize = mod.ExtrasFolder != null ? store.GetZip(mod.ExtrasFolder).LongLength : null;
        var summary = new Dictionary<string, object?>
        {
            ["id"] = mod.Id,
            ["name"] = mod.Name,
            ["gameName"] = mod.GameName,
            ["modType"] = mod.ModType,
            ["imageUrl"] = mod.ImageUrl,
            ["installationVideoUrl"] = mod.InstallationVideoUrl,
            ["hasExtras"] = mod.ExtrasFolder != null,
            ["extrasFileSize"] = extrasSize,
            ["requiresJava"] = mod.JavaVersion != null
        };
        if (details)
        {
            summary["description"] = mod.Description;
            summary["javaVersion"] = mod.JavaVersion;
            summary["extrasFileName"] = mod.ExtrasFileName;
            summary["fileSizeBytes"] = store.GetZip(mod.Folder).LongLength;
            summary["launchCommand"] = mod.LaunchCommand;
        }
        return summary;
    }

    private static object SessionInfoJson(StubSession session, bool current)
    {
        DateTime now = DateTime.UtcNow;
        return new
        {
            id = session.Id,
            userId = session.User.Id,
            hardwareIdHash = session.HardwareId == null ? null : Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(session.HardwareId))).ToLowerInvariant(),
            ipAddress = session.IpAddress,
            userAgent = session.UserAgent,
            createdAt = session.CreatedAt,
            lastActivity = session.LastActivity,
            expiresAt = session.ExpiresAt,
            isActive = true,
            durationSeconds = (int)(now - session.CreatedAt).TotalSeconds,
            isExpired = false,
            timeRemaining = (int)(session.ExpiresAt - now).TotalSeconds,
            deviceName = session.UserAgent,
            isCurrentSession = current
        };
    }

    private static void MapRoutes(WebApplication app, StubStore store)
    {
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

        // ---- auth ----
        app.MapPost("/api/auth/register", (RegisterBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrWhiteSpace(body.Password))
                return Fail(400, "Kullanıcı adı, e-posta ve şifre gerekli");
            return store.Register(body.Username, body.Email, body.Password, body.HardwareId) == null
                ? Fail(409, "Bu kullanıcı adı zaten alınmış")
                : Ok(null, "Registration successful. Please login.");
        });

        app.MapPost("/api/auth/login", (LoginBody body, HttpContext context) =>
        {
            StubUser? user = body.Username == null || body.Password == null ? null : store.CheckPassword(body.Username, body.Password);
            if (user == null)
                return Fail(401, "Kullanıcı adı veya şifre hatalı");

            if (user.TwoFactorSecret != null)
            {
                return Ok(new { requires2FA = true, userId = user.Id, token = store.IssueTwoFactorTempToken(user), user = UserJson(user) });
            }

            StubSession session = store.CreateSession(user, body.HardwareId, context.Connection.RemoteIpAddress?.ToString(), context.Request.Headers.UserAgent);
            return Ok(new
            {
                token = session.Token,
                userId = user.Id,
                username = user.Username,
                isAdmin = user.IsAdmin,
                subscriptionStartDate = user.SubscriptionStartDate,
                subscriptionEndDate = user.SubscriptionEndDate,
                user = UserJson(user),
                requires2FA = false
            }, "Login successful");
        });

        app.MapPost("/api/auth/logout", (HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            store.EndSession(session.User, session.Id);
            return Ok(null, "Logged out");
        });

        // ---- two-factor authentication ----
        app.MapPost("/api/auth/2fa/setup", (HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            string secret = store.BeginTwoFactorSetup(session.User);
            return Ok(new
            {
                secret,
                qrCode = $"otpauth://totp/BrireVo:{Uri.EscapeDataString(session.User.Username)}?secret={secret}&issuer=BrireVo",
                manualEntryKey = secret
            });
        });

        app.MapPost("/api/auth/2fa/verify", (CodeBody body, HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            List<string>? backupCodes = store.EnableTwoFactor(session.User, body.Token);
            return backupCodes == null ? Fail(400, "Geçersiz doğrulama kodu") : Ok(new { backupCodes });
        });

        app.MapPost("/api/auth/2fa/disable", (CodeBody body, HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            return store.DisableTwoFactor(session.User, body.Password, body.Token)
                ? Ok(null, "2FA disabled")
                : Fail(400, "Şifre veya doğrulama kodu hatalı");
        });

        app.MapPost("/api/auth/2fa/verify-login", (VerifyLoginBody body, HttpContext context) =>
        {
            StubUser? user = store.CompleteTwoFactorLogin(body.TempToken, body.TwoFactorCode, body.BackupCode);
            if (user == null)
                return Fail(401, "Geçersiz doğrulama kodu");
            StubSession session = store.CreateSession(user, null, context.Connection.RemoteIpAddress?.ToString(), context.Request.Headers.UserAgent);
            return Ok(new { token = session.Token, user = UserJson(user) });
        });

        app.MapGet("/api/auth/2fa/status", (HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            StubUser user = session.User;
            return Ok(new { enabled = user.TwoFactorSecret != null, enabledAt = user.TwoFactorEnabledAt, remainingBackupCodes = user.BackupCodes.Count });
        });

        // ---- sessions ----
        app.MapPost("/api/session/heartbeat", (HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            session.LastActivity = DateTime.UtcNow;
            return Ok(new { message = "Session alive", serverTime = session.LastActivity });
        });

        app.MapGet("/api/session/info", (HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            return session == null ? Unauthorized() : Ok(SessionInfoJson(session, true));
        });

        app.MapGet("/api/session/active", (HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            List<StubSession> sessions = store.ActiveSessions(session.User);
            return Ok(new { sessions = sessions.Select(s => SessionInfoJson(s, s == session)), totalActive = sessions.Count });
        });

        app.MapDelete("/api/session/{id:int}", (int id, HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            return store.EndSession(session.User, id) ? Ok(null, "Session terminated") : Fail(404, "Oturum bulunamadı");
        });

        app.MapGet("/api/announcements/active", () => Results.Json(new
        {
            success = true,
            announcements = store.Catalogue.Announcements.Select(a => new { id = a.Id, title = a.Title, message = a.Message, priority = a.Priority })
        }));

        // ---- mods ----
        app.MapGet("/api/mods", (int? page, int? limit, string? gameName, HttpContext context) =>
        {
            if (Authenticate(context, store) == null)
                return Unauthorized();
            int pageNumber = page ?? 1;
            int pageSize = limit ?? 8;
            if (pageNumber < 1 || pageSize < 1)
                return Fail(400, "Geçersiz sayfa");

            IEnumerable<StubMod> mods = store.Catalogue.Mods;
            if (gameName == "other")
                mods = mods.Where(m => m.GameName != OtherExcluded1 && m.GameName != OtherExcluded2);
            else if (!string.IsNullOrEmpty(gameName))
                mods = mods.Where(m => m.GameName.Equals(gameName, StringComparison.OrdinalIgnoreCase));

            List<StubMod> matching = mods.ToList();
            return Ok(new
            {
                mods = matching.Skip((pageNumber - 1) * pageSize).Take(pageSize).Select(m => ModJson(store, m, false)),
                pagination = new
                {
                    page = pageNumber,
                    limit = pageSize,
                    total = matching.Count,
                    totalPages = Math.Max(1, (matching.Count + pageSize - 1) / pageSize)
                }
            });
        });

        app.MapGet("/api/mods/{id:int}", (int id, HttpContext context) =>
        {
            if (Authenticate(context, store) == null)
                return Unauthorized();
            StubMod? mod = store.FindMod(id);
            return mod == null ? Fail(404, "Mod bulunamadı") : Ok(ModJson(store, mod, true));
        });

        app.MapGet("/api/mods/{id:int}/download", (int id, HttpContext context) =>
        {
            if (Authenticate(context, store) == null)
                return Unauthorized();
            StubMod? mod = store.FindMod(id);
            if (mod == null)
                return Fail(404, "Mod bulunamadı");
            byte[] zip = store.GetZip(mod.Folder);
            context.Response.Headers["X-File-Hash"] = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
            return Results.Bytes(zip, "application/zip", $"{mod.Name}.zip");
        });

        app.MapGet("/api/mods/{id:int}/extras", (int id, HttpContext context) =>
        {
            if (Authenticate(context, store) == null)
                return Unauthorized();
            StubMod? mod = store.FindMod(id);
            return mod?.ExtrasFolder == null
                ? Fail(404, "Ekstra bulunamadı")
                : Results.Bytes(store.GetZip(mod.ExtrasFolder), "application/zip", mod.ExtrasFileName);
        });

        app.MapGet("/api/mods/{id:int}/java-installer", (int id, HttpContext context) =>
        {
            if (Authenticate(context, store) == null)
                return Unauthorized();
            StubMod? mod = store.FindMod(id);
            return mod?.JavaVersion == null
                ? Fail(404, "Bu mod Java gerektirmiyor")
                : Results.Bytes(File.ReadAllBytes(Path.Combine(store.DataDirectory, "installers", "java-installer.exe")), "application/octet-stream");
        });

        // ---- download logs, client logs and the chunked download ----
        app.MapPost("/api/download/log/{modId:int}", (int modId, JsonElement body, HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            long fileSize = body.TryGetProperty("fileSize", out JsonElement size) ? size.GetInt64() : 0;
            store.DownloadLogs.Enqueue((session.User.Id, modId, fileSize));
            return Ok(null, "Download logged");
        });

        app.MapPost("/api/logs/client", (JsonElement body) =>
        {
            store.ClientLogs.Enqueue(body.Clone());
            return Ok(null);
        });

        app.MapPost("/api/download/token/{modId:int}", (int modId, HttpContext context) =>
        {
            if (Authenticate(context, store) == null)
                return Unauthorized();
            if (store.FindMod(modId) == null)
                return Fail(404, "Mod bulunamadı");
            (string token, DateTime expiresAt) = store.IssueDownloadToken(modId);
            return Ok(new { token, expiresAt = expiresAt.ToString("O") });
        });

        app.MapGet("/api/download/{token}/progress", (string token) =>
        {
            var entry = store.FindDownloadToken(token);
            if (entry == null)
                return Fail(401, "İndirme anahtarı geçersiz");
            int length = store.GetZip(store.FindMod(entry.Value.ModId)!.Folder).Length;
            return Ok(new
            {
                modId = entry.Value.ModId,
                totalChunks = (length + StubStore.ChunkSize - 1) / StubStore.ChunkSize,
                expiresAt = entry.Value.ExpiresAt.ToString("O")
            });
        });

        app.MapGet("/api/download/{token}/{modId:int}/chunks/{index:int}", (string token, int modId, int index) =>
        {
            var entry = store.FindDownloadToken(token);
            if (entry == null || entry.Value.ModId != modId)
                return Fail(401, "İndirme anahtarı geçersiz");
            byte[] zip = store.GetZip(store.FindMod(modId)!.Folder);
            int offset = index * StubStore.ChunkSize;
            if (index < 0 || offset >= zip.Length)
                return Fail(404, "Parça bulunamadı");
            byte[] chunk = zip[offset..Math.Min(zip.Length, offset + StubStore.ChunkSize)];
            return Results.Bytes(chunk, "application/octet-stream", enableRangeProcessing: true);
        });

        // ---- profile, game sessions, updates ----
        app.MapGet("/api/user/profile", (HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            return session == null ? Unauthorized() : Ok(UserJson(session.User));
        });

        app.MapPost("/api/game-sessions/start", (GameSessionStartBody body, HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            if (store.FindMod(body.ModId) == null || string.IsNullOrEmpty(body.GameName))
                return Fail(400, "Geçersiz oyun oturumu");
            StubGameSession gameSession = store.StartGameSession(session.User, body.ModId, body.GameName, body.InstallPath ?? "");
            return Ok(new { sessionId = gameSession.Id });
        });

        app.MapPost("/api/game-sessions/{id:int}/end", (int id, GameSessionEndBody body, HttpContext context) =>
        {
            StubSession? session = Authenticate(context, store);
            if (session == null)
                return Unauthorized();
            StubGameSession? gameSession = store.EndGameSession(session.User, id, body.CleanupMethod, body.CleanupStatus, body.FilesDeleted);
            return gameSession == null ? Fail(404, "Oyun oturumu bulunamadı") : Ok(new { sessionId = gameSession.Id });
        });

        app.MapGet("/api/updates/latest", () => Ok(new
        {
            version = store.LatestVersion,
            isMandatory = store.LatestVersionMandatory,
            downloadUrl = "/api/updates/download",
            releaseNotes = $"BrireVo {store.LatestVersion}"
        }));

        app.MapGet("/api/updates/download", () =>
            Results.Bytes(File.ReadAllBytes(Path.Combine(store.DataDirectory, "installers", "BrireVo_Setup.exe")), "application/octet-stream"));
    }
}
