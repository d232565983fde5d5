/*
 * Builds a dependency container wired the same way as the app and runs ModService, UserService,
 * GameSessionService, AuthService and UpdateService against the shared backend from
 * BackendFixture. Every service is a singleton, so within one test the token LoginAsync sets on
 * the ApiClient is the one all other services send. xUnit creates a new class instance, and so a
 * new container, per test, so each test starts logged out. Assertions rely on the backend's seeded
 * data: five mods with ids 1 to 5 across five games, plus ZIPs and installers in its data
 * directory.
 */
using BrireVo.Client.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrireVo.Client.Tests;

/// <summary>
/// The services as App.ConfigureServices registers them, against the backend stand-in.
/// </summary>
public class ServiceTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;
    private readonly ServiceProvider _services;

    public ServiceTests(BackendFixture backend)
    {
        _backend = backend;
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(TestEnvironment.Configuration(backend.Url));
        services.AddSingleton<BackendDiscoveryService>();
        // A factory because ApiClient's constructor needs these three services; DebugLogCollector
        // is registered further down, which works because resolution happens on first request.
        services.AddSingleton<ApiClient>(sp => new ApiClient(
            sp.GetRequiredService<BackendDiscoveryService>(),
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<DebugLogCollector>()));
        services.AddSingleton<AuthService>();
        services.AddSingleton<ModService>();
        services.AddSingleton<UserService>();
        services.AddSingleton<GameSessionService>();
        // A ready-made instance, registered as the one singleton everyone resolves.
        services.AddSingleton<DebugLogCollector>(new DebugLogCollector());
        _services = services.BuildServiceProvider();
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private async Task LoginAsync()
    {
        string name = "user" + Guid.NewGuid().ToString("N")[..8];
        await Get<AuthService>().RegisterAsync(name, name + "@example.com", "pw");
        // An 11-day window around now, so the login below is allowed.
        _backend.Server.Store.GrantSubscription(name, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(10));
        Assert.True((await Get<AuthService>().LoginAsync(name, "pw")).Success);
    }

    [Fact]
    public async Task ModsComeInPagesWithThePageCount()
    {
        await LoginAsync();

        // Page 2 at 2 per page yields ids 3 and 4; 5 mods give ceil(5 / 2) = 3 pages.
        ModListResponse? page = await Get<ModService>().GetModsAsync(new ModSearchParams { Page = 2, Limit = 2 });

        Assert.Equal(new[] { 3, 4 }, page!.Mods!.Select(m => m.Id));
        Assert.Equal((5, 3), (page.Pagination!.Total, page.Pagination.TotalPages));
    }

    [Fact]
    public async Task CategoryFilterNamesAGameOtherOrNone()
    {
        await LoginAsync();
        var modService = Get<ModService>();

        // Returns the distinct game names of all mods matching a filter, with a limit of 100 large
        // enough to cover every seeded mod.
        async Task<string[]> GamesOf(string? gameName) =>
            (await modService.GetModsAsync(new ModSearchParams { Page = 1, Limit = 100, GameName = gameName }))!
                .Mods!.Select(m => m.GameName!).Distinct().ToArray();

        Assert.Equal(new[] { "Minecraft" }, await GamesOf("Minecraft"));
        // "other" matches every game except Minecraft in the seeded data.
        Assert.Equal(new[] { "Space Miners", "OnlyClimbTogether", "Stardew Valley" }, await GamesOf("other"));
        // No filter returns mods of all five games.
        Assert.Equal(5, (await GamesOf(null)).Length);
    }

    [Fact]
    public async Task ModListFailureThrowsTheServerText()
    {
        // No login, so the server refuses and ModService throws an Exception carrying the server's
        // message.
        var exception = await Assert.ThrowsAsync<Exception>(() => Get<ModService>().GetModsAsync(new ModSearchParams()));

        Assert.Equal("Oturum geçersiz veya süresi dolmuş", exception.Message);
    }

    [Fact]
    public async Task DetailsOfAKnownAndAnUnknownMod()
    {
        await LoginAsync();

        ModDetails? known = await Get<ModService>().GetModByIdAsync(4);
        ModDetails? unknown = await Get<ModService>().GetModByIdAsync(999);

        Assert.Equal(("TYPE_3", "ocbt.exe", "OnlyClimbTogether"), (known!.ModType, known.LaunchCommand, known.GameName));
        // FileSizeBytes equals the length of the stored ZIP.
        Assert.Equal(_backend.Server.Store.GetZip("only-climb-together").Length, known.FileSizeBytes);
        // An unknown id gives null rather than an exception.
        Assert.Null(unknown);
    }

    [Fact]
    public async Task ExtrasAreWrittenWithProgress()
    {
        await LoginAsync();
        string savePath = Path.Combine(TestEnvironment.NewFolder(), "extras.zip");
        double lastPercent = 0;

        // The callback's first argument is the percentage; its last value must be 100 once the
        // file is written.
        bool saved = await Get<ModService>().DownloadExtrasWithProgressAsync(1, savePath, (percent, _, _) => lastPercent = percent);
        // Mod 2 has no extras, so the download reports false.
        bool missing = await Get<ModService>().DownloadExtrasWithProgressAsync(2, savePath + ".none", (_, _, _) => { });

        Assert.True(saved);
        Assert.Equal(100, lastPercent);
        Assert.Equal(_backend.Server.Store.GetZip("realistic-graphics-extras"), File.ReadAllBytes(savePath));
        Assert.False(missing);
    }

    [Fact]
    public async Task JavaInstallerBytes()
    {
        await LoginAsync();

        byte[] installer = await Get<ModService>().DownloadJavaInstallerAsync(2);

        Assert.Equal(File.ReadAllBytes(Path.Combine(_backend.Server.Store.DataDirectory, "installers", "java-installer.exe")), installer);
    }

    [Fact]
    public async Task ProfileOfTheLoggedInUser()
    {
        // Before any login the profile call returns null.
        Assert.Null(await Get<UserService>().GetProfileAsync());
        await LoginAsync();

        UserData? profile = await Get<UserService>().GetProfileAsync();

        Assert.Equal(Get<AuthService>().CurrentUser!.Username, profile!.Username);
        Assert.NotNull(profile.SubscriptionEndDate);
    }

    [Fact]
    public async Task GameSessionStartsAndEnds()
    {
        await LoginAsync();
        var gameSessions = Get<GameSessionService>();

        // Ending with no started session fails.
        GameSessionResult noneStarted = await gameSessions.EndSessionAsync("TYPE_3_FOLDER_RENAME", "DISABLED", 0);
        GameSessionResult started = await gameSessions.StartSessionAsync(4, "OnlyClimbTogether", "C:\\OnlyClimbTogether");
        GameSessionResult ended = await gameSessions.EndSessionAsync("TYPE_3_FOLDER_RENAME", "DISABLED", 3);
        // The session was already closed by the previous call, so a second end fails.
        GameSessionResult endedTwice = await gameSessions.EndSessionAsync("TYPE_3_FOLDER_RENAME", "DISABLED", 0);

        Assert.False(noneStarted.Success);
        Assert.True(started.Success);
        Assert.Equal(started.SessionId, ended.SessionId);
        Assert.True(ended.Success);
        Assert.False(endedTwice.Success);
        var stored = _backend.Server.Store.FindGameSession(started.SessionId)!;
        // The stored record keeps the status and deleted count from the first end call.
        Assert.Equal(("DISABLED", 3), (stored.CleanupStatus, stored.FilesDeleted));
    }

    [Fact]
    public async Task UpdateFoundOnlyWhenTheLatestVersionIsHigher()
    {
        // Built directly on the container's ApiClient, with no login beforehand.
        var updateService = new UpdateService(Get<ApiClient>());

        // "1.0.0" must not be reported as an update.
        _backend.Server.Store.SetLatestVersion("1.0.0", mandatory: false);
        UpdateInfo? same = await updateService.CheckForUpdatesAsync();
        _backend.Server.Store.SetLatestVersion("1.2.0", mandatory: true);
        UpdateInfo? newer = await updateService.CheckForUpdatesAsync();
        // Downloads the installer and returns the path it was written to.
        string installerPath = await updateService.DownloadUpdateAsync(newer!);

        Assert.False(same!.UpdateAvailable);
        Assert.True(newer!.UpdateAvailable);
        Assert.True(newer.IsMandatory);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_backend.Server.Store.DataDirectory, "installers", "BrireVo_Setup.exe")), File.ReadAllBytes(installerPath));
    }
}
