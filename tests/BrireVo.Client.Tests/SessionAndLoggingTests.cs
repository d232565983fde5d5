using System.Reflection;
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

    [Fact]
    public async Task DownloadManagerSavesExtractsAndReportsDownloads()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        string folder = TestEnvironment.NewFolder();
        var manager = new DownloadManager(new ModService(user.ApiClient), user.ApiClient, folder, new DebugLogCollector(), _backend.Url);
        var completed = new List<DownloadCompletedEventArgs>();
        var errors = new List<DownloadErrorEventArgs>();
        manager.OnDownloadCompleted += (_, e) => completed.Add(e);
        manager.OnDownloadError += (_, e) => errors.Add(e);

        // What StartDownloadAsync does for the task, whose body shows a WPF message box.
        async Task Download(int modId, string modName)
        {
            Type taskType = typeof(DownloadManager).GetNestedType("DownloadTask", BindingFlags.NonPublic)!;
            object task = Activator.CreateInstance(taskType)!;
            taskType.GetProperty("ModId")!.SetValue(task, modId);
            taskType.GetProperty("ModName")!.SetValue(task, modName);
            taskType.GetProperty("Status")!.SetValue(task, DownloadStatus.Downloading);
            taskType.GetProperty("StartTime")!.SetValue(task, DateTime.Now);
            taskType.GetProperty("CancellationTokenSource")!.SetValue(task, new CancellationTokenSource());
            taskType.GetProperty("DownloadPath")!.SetValue(task, folder);
            var activeTasks = (System.Collections.IDictionary)typeof(DownloadManager).GetField("_activeTasks", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager)!;
            activeTasks[modId] = task;
            await (Task)typeof(DownloadManager).GetMethod("DownloadSingleFileAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(manager, new[] { task })!;
        }

        await Download(1, "Realistic Graphics Pack");
        await Download(3, "Space Miners");
        await Download(999, "Unknown");

        string saved = Path.Combine(folder, "Realistic Graphics Pack.zip");
        Assert.Equal(_backend.Server.Store.GetZip("realistic-graphics"), File.ReadAllBytes(saved));
        Assert.Equal(saved, completed[0].FilePath);
        Assert.Contains(_backend.Server.Store.DownloadLogs, log => log.ModId == 1 && log.FileSize == new FileInfo(saved).Length);
        string game = Directory.GetDirectories(folder, "Space Miners_*").Single();
        Assert.Equal(game, completed[1].FilePath);
        Assert.True(File.Exists(Path.Combine(game, "start-game.bat")));
        Assert.False(File.Exists(Path.Combine(folder, "Space Miners.zip")));
        Assert.Equal(2, completed.Count);
        Assert.Equal(999, errors.Single().ModId);
        Assert.Empty(manager.GetActiveDownloads());
    }

    private sealed class StubSessionProbe
    {
        private readonly BackendStub.StubSession _session;

        public StubSessionProbe(BackendFixture backend, LoggedInUser user) =>
            _session = backend.Server.Store.FindSession(user.ApiClient.GetAuthToken())!;

        public DateTime LastActivity => _session.LastActivity;
    }
}
