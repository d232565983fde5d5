/*
 * Integration tests that drive the client's session, logging and download services against the
 * backend stub in BackendFixture, then check the results both on the client and in the stub's
 * Store. Each test logs in a fresh user with LoggedInUser.CreateAsync where it needs one.
 * Asynchronous outcomes are caught through TaskCompletionSource objects wired to the services'
 * events and awaited with timeouts. The DownloadManager test reaches private members by reflection
 * to run one download without the UI step.
 */
using System.Reflection;
using System.Text.Json;
using BrireVo.Client.Services;
using BrireVo.Core.Models;
using Xunit;

namespace BrireVo.Client.Tests;

/// <summary>
/// IClassFixture gives every test in this class the same BackendFixture instance, so sessions, logs
/// and download records pile up in one Store.
/// </summary>
public class SessionAndLoggingTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public SessionAndLoggingTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task HeartbeatRunsUntilTheSessionEndsThenReportsExpiry()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        // The probe must be built after login, because it looks up the stub session by the user's
        // current token.
        StubSessionProbe probe = new(_backend, user);
        // With a one-second interval, the 2.5-second delay below leaves room for about two
        // heartbeats, and these should move the stub's LastActivity forward.
        using var sessionService = new SessionService(user.ApiClient, heartbeatIntervalSeconds: 1);
        var expired = new TaskCompletionSource();
        // TrySetResult ignores any repeat of the event, so the source completes once.
        sessionService.OnSessionExpired += (_, _) => expired.TrySetResult();

        DateTime before = probe.LastActivity;
        sessionService.StartHeartbeat();
        await Task.Delay(2500);
        DateTime during = probe.LastActivity;
        SessionInfo? info = await sessionService.GetSessionInfoAsync();
        // Ending the session this client is using is what the next heartbeat should notice and
        // report as expiry.
        Assert.True(await sessionService.TerminateSessionAsync(info!.Id));

        Assert.True(during > before);
        // WhenAny returns whichever task finishes first, so Same proves expiry came within five
        // seconds.
        Assert.Same(expired.Task, await Task.WhenAny(expired.Task, Task.Delay(5000)));
    }

    [Fact]
    public async Task SessionInfoAndActiveSessionsDescribeTheLiveSessions()
    {
        var first = await LoggedInUser.CreateAsync(_backend);
        // A second client logging in with the same credentials opens a second live session for the
        // user.
        var second = new AuthService(TestEnvironment.CreateApiClient(_backend.Url));
        await second.LoginAsync(first.Username, first.Password);
        var sessionService = new SessionService(first.ApiClient);

        SessionInfo? info = await sessionService.GetSessionInfoAsync();
        ActiveSessionsResponse? active = await sessionService.GetActiveSessionsAsync();
        // Single throws unless exactly one listed session is not the caller's own.
        int otherId = active!.Sessions!.Single(s => !s.IsCurrentSession).Id;
        bool terminated = await sessionService.TerminateSessionAsync(otherId);
        // No session is expected to have this id, and the call must report false rather than
        // throw.
        bool unknown = await sessionService.TerminateSessionAsync(987654);

        Assert.True(info!.TimeRemaining > 0);
        Assert.Equal(2, active.TotalActive);
        Assert.Equal(info.Id, active.Sessions!.Single(s => s.IsCurrentSession).Id);
        Assert.True(terminated);
        Assert.False(unknown);
        // After the other session is ended, only the caller's session remains.
        Assert.Equal(1, (await sessionService.GetActiveSessionsAsync())!.TotalActive);
    }

    [Fact]
    public async Task LoggingServiceWritesLocallyAndFlushesToTheServer()
    {
        var apiClient = TestEnvironment.CreateApiClient(_backend.Url);
        string marker = Guid.NewGuid().ToString("N");
        // Rebuilt from the local date, this must match the daily file LoggingService writes under
        // ApplicationData.
        string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrireVo", "Logs", $"log_{DateTime.Now:yyyy-MM-dd}.txt");
        // With debugMode off, the INFO line is expected to stay out of the local file while the
        // ERROR line is written.
        using var loggingService = new LoggingService(apiClient, debugMode: false);

        // The GUID marker keeps this run's lines distinct in a log file and a Store that other
        // runs and tests also write to.
        loggingService.Log(LogLevel.INFO, "Tests", "Info", "info " + marker);
        loggingService.Log(LogLevel.ERROR, "Tests", "Error", "error " + marker);
        await loggingService.FlushAsync();

        string local = File.ReadAllText(logFile);
        Assert.Contains("[ERROR] [Tests.Error] error " + marker, local);
        Assert.DoesNotContain("info " + marker, local);
        // Exactly one stored client log entry may contain the marker after FlushAsync.
        Assert.Single(_backend.Server.Store.ClientLogs, entry => entry.GetRawText().Contains(marker));
    }

    [Fact]
    public async Task ResumableDownloadAssemblesTheChunks()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        string folder = TestEnvironment.NewFolder();
        using var httpClient = new HttpClient();
        DownloadCompletedEventArgs result = await DownloadAsync(new ResumableDownloadManager(httpClient, _backend.Url, folder));

        byte[] expected = _backend.Server.Store.GetZip("realistic-graphics");
        // The zip must exceed one chunk, or chunk assembly would go untested.
        Assert.True(expected.Length > BackendStub.StubStore.ChunkSize);
        Assert.Equal(expected, File.ReadAllBytes(result.FilePath!));
        Assert.Equal(expected.Length, result.FileSize);

        // The app closed mid-chunk: chunk 0 holds 100 bytes, the last saved progress says 64.
        string resumed = TestEnvironment.NewFolder();
        // Chunk files for mod 1 are expected under chunks_1 in the download folder.
        Directory.CreateDirectory(Path.Combine(resumed, "chunks_1"));
        File.WriteAllBytes(Path.Combine(resumed, "chunks_1", "chunk_0.dat"), expected[..100]);
        // The saved progress is keyed by mod id. TotalChunks is a ceiling division: with a length
        // of 250 and a ChunkSize of 100, (250 + 99) / 100 = 3.
        var saved = new Dictionary<int, object>
        {
            [1] = new
            {
                ModId = 1,
                DownloadToken = "expired",
                TokenExpiresAt = DateTime.Now.AddHours(1),
                TotalChunks = (expected.Length + BackendStub.StubStore.ChunkSize - 1) / BackendStub.StubStore.ChunkSize,
                CompletedChunks = Array.Empty<int>(),
                ChunkProgress = new Dictionary<int, object> { [0] = new { ChunkIndex = 0, DownloadedBytes = 64 } },
                StartTime = DateTime.Now
            }
        };
        // Writing over the shared progress file lets the next manager load this state. A correct
        // result then shows that the 36 bytes past the recorded 64 did not corrupt the output.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrireVo", "download_progress.json"), JsonSerializer.Serialize(saved));
        Assert.Equal(expected, File.ReadAllBytes((await DownloadAsync(new ResumableDownloadManager(httpClient, _backend.Url, resumed))).FilePath!));

        // The connection drops for every chunk until the download fails; starting it again works.
        var dropping = new DroppingChunksHandler();
        using var droppingClient = new HttpClient(dropping);
        var retried = new ResumableDownloadManager(droppingClient, _backend.Url, TestEnvironment.NewFolder());
        var failed = new TaskCompletionSource<DownloadErrorEventArgs>();
        retried.OnDownloadError += (_, e) => failed.TrySetResult(e);
        // The start is still accepted, because the failures happen later, inside the chunk
        // requests.
        Assert.True(await retried.StartDownloadAsync(1, user.ApiClient.GetAuthToken()));
        // WaitAsync throws a TimeoutException if no error arrives within 60 seconds.
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(60));
        // Three chunks run at once and each is tried five times; the last tries may end after the error.
        while (dropping.Dropped < 15)
            await Task.Delay(100);
        dropping.Drop = false;
        // The same manager instance is started again, this time with a working connection.
        Assert.Equal(expected, File.ReadAllBytes((await DownloadAsync(retried)).FilePath!));

        // Each call adds new handlers. On a reused manager, earlier handlers fire too, but their
        // sources are already set, so their Try calls do nothing.
        async Task<DownloadCompletedEventArgs> DownloadAsync(ResumableDownloadManager downloads)
        {
            var done = new TaskCompletionSource<DownloadCompletedEventArgs>();
            downloads.OnDownloadCompleted += (_, e) => done.TrySetResult(e);
            // Turning the error into an exception makes the awaited result throw with the
            // service's error text.
            downloads.OnDownloadError += (_, e) => done.TrySetException(new Exception(e.Error));
            Assert.True(await downloads.StartDownloadAsync(1, user.ApiClient.GetAuthToken()));
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
    }

    [Fact]
    public async Task DownloadManagerSavesExtractsAndReportsDownloads()
    {
        var user = await LoggedInUser.CreateAsync(_backend);
        string folder = TestEnvironment.NewFolder();
        // Each download here runs against a fresh folder, so file and directory checks see only
        // this test's output.
        var manager = new DownloadManager(new ModService(user.ApiClient), user.ApiClient, folder, new DebugLogCollector(), _backend.Url);
        var completed = new List<DownloadCompletedEventArgs>();
        var errors = new List<DownloadErrorEventArgs>();
        manager.OnDownloadCompleted += (_, e) => completed.Add(e);
        manager.OnDownloadError += (_, e) => errors.Add(e);

        // What StartDownloadAsync does for the task, whose body shows a WPF message box.
        async Task Download(int modId, string modName)
        {
            // If a private member is renamed, these reflection lookups return null, and the
            // null-forgiving operators turn that into a NullReferenceException.
            Type taskType = typeof(DownloadManager).GetNestedType("DownloadTask", BindingFlags.NonPublic)!;
            object task = Activator.CreateInstance(taskType)!;
            taskType.GetProperty("ModId")!.SetValue(task, modId);
            taskType.GetProperty("ModName")!.SetValue(task, modName);
            taskType.GetProperty("Status")!.SetValue(task, DownloadStatus.Downloading);
            taskType.GetProperty("StartTime")!.SetValue(task, DateTime.Now);
            taskType.GetProperty("CancellationTokenSource")!.SetValue(task, new CancellationTokenSource());
            taskType.GetProperty("DownloadPath")!.SetValue(task, folder);
            // Registering the task in _activeTasks mirrors the start path, so the final
            // GetActiveDownloads check can show that the manager removed it.
            var activeTasks = (System.Collections.IDictionary)typeof(DownloadManager).GetField("_activeTasks", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager)!;
            activeTasks[modId] = task;
            // Invoke returns the method's Task as an object, so it is cast and awaited to run the
            // download to its end.
            await (Task)typeof(DownloadManager).GetMethod("DownloadSingleFileAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(manager, new[] { task })!;
        }

        await Download(1, "Realistic Graphics Pack");
        await Download(3, "Space Miners");
        // Mod 999 should produce one error event and no completion.
        await Download(999, "Unknown");

        // The non-game mod is expected to be saved as a zip named after the mod.
        string saved = Path.Combine(folder, "Realistic Graphics Pack.zip");
        Assert.Equal(_backend.Server.Store.GetZip("realistic-graphics"), File.ReadAllBytes(saved));
        Assert.Equal(saved, completed[0].FilePath);
        Assert.Contains(_backend.Server.Store.DownloadLogs, log => log.ModId == 1 && log.FileSize == new FileInfo(saved).Length);
        // The game is expected to be extracted to a folder named with the mod name and a suffix,
        // with its zip removed afterwards.
        string game = Directory.GetDirectories(folder, "Space Miners_*").Single();
        Assert.Equal(game, completed[1].FilePath);
        Assert.True(File.Exists(Path.Combine(game, "start-game.bat")));
        Assert.False(File.Exists(Path.Combine(folder, "Space Miners.zip")));
        Assert.Equal(2, completed.Count);
        Assert.Equal(999, errors.Single().ModId);
        Assert.Empty(manager.GetActiveDownloads());
    }

    /// <summary>
    /// Fails every chunk request as a dropped connection would, while Drop is set.
    /// </summary>
    private sealed class DroppingChunksHandler : DelegatingHandler
    {
        /// <summary>
        /// Concurrent chunk requests all increment this counter, so it is changed only through
        /// Interlocked.
        /// </summary>
        private int _dropped;

        /// <summary>
        /// Requests that are not dropped go on to a real HttpClientHandler.
        /// </summary>
        public DroppingChunksHandler() : base(new HttpClientHandler()) { }

        /// <summary>
        /// Volatile makes the test thread's clearing of Drop visible to request threads.
        /// </summary>
        public volatile bool Drop = true;

        public int Dropped => Volatile.Read(ref _dropped);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only chunk requests fail, so the token and other calls still reach the stub.
            if (Drop && request.RequestUri!.AbsolutePath.Contains("/chunks/"))
            {
                Interlocked.Increment(ref _dropped);
                // Throwing, rather than returning an error status, makes the client see a
                // transport failure.
                throw new HttpRequestException("Connection reset");
            }
            return base.SendAsync(request, cancellationToken);
        }
    }

    private sealed class StubSessionProbe
    {
        private readonly BackendStub.StubSession _session;

        /// <summary>
        /// The session is looked up once by the user's token, and the null-forgiving operator
        /// assumes the stub has it.
        /// </summary>
        public StubSessionProbe(BackendFixture backend, LoggedInUser user) =>
            _session = backend.Server.Store.FindSession(user.ApiClient.GetAuthToken())!;

        /// <summary>
        /// The property reads the live stub session on every access, which is why two reads can
        /// show the heartbeat's effect.
        /// </summary>
        public DateTime LastActivity => _session.LastActivity;
    }
}
