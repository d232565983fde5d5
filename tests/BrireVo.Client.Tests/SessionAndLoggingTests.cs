using BrireVo.Client.Services;
using BrireVo.Core.Models;
using Xunit;

namespace BrireVo.Client.Tests;

public class SessionAndLoggingTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public SessionAndLoggingTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task HeartbeatRunsUntilTheSessionEndsThenReportsExpiry()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        StubSessionProbe probe = new(_backend, user);
        using var sessionService = new SessionService(user.ApiClient, heartbeatIntervalSeconds: 1);
        var expired = new TaskCompletionSource();
        sessionService.OnSessionExpired += (_, _) => expired.TrySetResult();

        DateTime before = probe.LastActivity;
        sessionService.StartHeartbeat();
        await Task.Delay(2500);
        DateTime during = probe.LastActivity;
        SessionInfo? info = await sessionService.GetSessionInfoAsync();
        Assert.True(await sessionService.TerminateSessionAsync(info!.Id));

        Assert.True(during > before);
        Assert.Same(expired.Task, await Task.WhenAny(expired.Task, Task.Delay(5000)));
    }

    [Fact]
    public async Task SessionInfoAndActiveSessionsDescribeTheLiveSessions()
    {
        var first = await LoggedInUser.CreateAsync(_backend);
        var second = new AuthService(TestEnvironment.CreateApiClient(_backend.Url));
        await second.LoginAsync(first.Username, first.Password);
        var sessionService = new SessionService(first.ApiClient);

        SessionInfo? info = await sessionService.GetSessionInfoAsync();
        ActiveSessionsResponse? active = await sessionService.GetActiveSessionsAsync();
        int otherId = active!.Sessions!.Single(s => !s.IsCurrentSession).Id;
        bool terminated = await sessionService.TerminateSessionAsync(otherId);
        bool unknown = await sessionService.TerminateSessionAsync(987654);

        Assert.True(info!.TimeRemaining > 0);
        Assert.Equal(2, active.TotalActive);
        Assert.Equal(info.Id, active.Sessions!.Single(s => s.IsCurrentSession).Id);
        Assert.True(terminated);
        Assert.False(unknown);
        Assert.Equal(1, (await sessionService.GetActiveSessionsAsync())!.TotalActive);
    }

    [Fact]
    public async Task LoggingServiceWritesLocallyAndFlushesToTheServer()
    {
        var apiClient = TestEnvironment.CreateApiClient(_backend.Url);
        string marker = Guid.NewGuid().ToString("N");
        string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrireVo", "Logs", $"log_{DateTime.Now:yyyy-MM-dd}.txt");
        using var loggingService = new LoggingService(apiClient, debugMode: false);

        loggingService.Log(LogLevel.INFO, "Tests", "Info", "info " + marker);
        loggingService.Log(LogLevel.ERROR, "Tests", "Error", "error " + marker);
        await loggingService.FlushAsync();

        string local = File.ReadAllText(logFile);
        Assert.Contains("[ERROR] [Tests.Error] error " + marker, local);
        Assert.DoesNotContain("info " + marker, local);
        Assert.Single(_backend.Server.Store.ClientLogs, entry => entry.GetRawText().Contains(marker));
    }

    [Fact]
    public async Task ResumableDownloadAssemblesTheChunks()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        string folder = TestEnvironment.NewFolder();
        using var httpClient = new HttpClient();
        var manager = new ResumableDownloadManager(httpClient, _backend.Url, folder);
        var completed = new TaskCompletionSource<DownloadCompletedEventArgs>();
        manager.OnDownloadCompleted += (_, e) => completed.TrySetResult(e);
        manager.OnDownloadError += (_, e) => completed.TrySetException(new Exception(e.Error));

        Assert.True(await manager.StartDownloadAsync(1, user.ApiClient.GetAuthToken()));
        DownloadCompletedEventArgs result = await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));

        byte[] expected = _backend.Server.Store.GetZip("realistic-graphics");
        Assert.True(expected.Length > BackendStub.StubStore.ChunkSize);
        Assert.Equal(expected, File.ReadAllBytes(result.FilePath!));
        Assert.Equal(expected.Length, result.FileSize);
    }

    private sealed class StubSessionProbe
    {
        private readonly BackendStub.StubSession _session;

        public StubSessionProbe(BackendFixture backend, LoggedInUser user) =>
            _session = backend.Server.Store.FindSession(user.ApiClient.GetAuthToken())!;

        public DateTime LastActivity => _session.LastActivity;
    }
}
