/*
 * Tests the local file handling: ZIP validation and extraction, copying Type 1 mods into a game
 * folder and rolling them back, extracting and running a Type 2 game and deleting it on exit, the
 * persisted cleanup manifest, the Serilog debug sink and its bounded collector, and a watcher that
 * copies a mod when a named process starts. Every test builds its inputs in fresh folders from
 * TestEnvironment.NewFolder, so nothing is shared between tests. Several tests start real
 * processes from a copy of /bin/sleep or shell scripts with Unix file modes set, so they need a
 * Unix host.
 */
using System.Diagnostics;
using System.IO.Compression;
using BrireVo.Client.Services;
using Serilog;
using Xunit;

namespace BrireVo.Client.Tests;

public class FileJobTests
{
    /// <summary>
    /// Owner read, write and execute, applied to .sh and .exe entries and to copied binaries so
    /// they can be started.
    /// </summary>
    private const UnixFileMode Executable = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>
    /// A ZIP of the given files (relative path to content) in a folder of the test's own.
    /// </summary>
    private static string MakeZip(params (string Path, string Content)[] files)
    {
        string source = TestEnvironment.NewFolder();
        foreach (var (path, content) in files)
        {
            string full = Path.Combine(source, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
            // Script and .exe entries are marked executable before zipping; every other entry
            // keeps its default mode.
            if (path.EndsWith(".sh") || path.EndsWith(".exe"))
                File.SetUnixFileMode(full, Executable);
        }
        // The ZIP is written to a separate folder so it is not picked up into its own archive.
        string zip = Path.Combine(TestEnvironment.NewFolder(), "archive.zip");
        // Entries are stored relative to source, e.g. "game/bin/server.exe".
        ZipFile.CreateFromDirectory(source, zip);
        return zip;
    }

    [Fact]
    public async Task ArchiveExtractorValidatesExtractsAndFindsExecutables()
    {
        string zip = MakeZip(("game/bin/server.exe", "s"), ("game/start.bat", "b"), ("readme.txt", "r"));
        string target = TestEnvironment.NewFolder();
        var extractor = new ArchiveExtractor();

        Assert.True(await extractor.ValidateZipAsync(zip));
        Assert.True(await extractor.ExtractZipAsync(zip, target));
        Assert.Equal("r", File.ReadAllText(Path.Combine(target, "readme.txt")));
        // GetZipInfoAsync returns the archive's size in bytes and its entry count, here 3 files.
        Assert.Equal((new FileInfo(zip).Length, 3), await extractor.GetZipInfoAsync(zip));

        // A command given as a relative path resolves to that path under the target folder.
        Assert.Equal(Path.Combine(target, "game", "start.bat"), await extractor.FindExecutableAsync(target, "game/start.bat"));
        // A bare file name is found by searching the subfolders.
        Assert.Equal(Path.Combine(target, "game", "bin", "server.exe"), await extractor.FindExecutableAsync(target, "server.exe"));
        // No "other" folder exists, yet the command still resolves by its file name to
        // game/bin/server.exe.
        Assert.Equal(Path.Combine(target, "game", "bin", "server.exe"), await extractor.FindExecutableAsync(target, "other/bin/server.exe"));
        Assert.Null(await extractor.FindExecutableAsync(target, "missing.exe"));
        // Only server.exe and start.bat count as executables; readme.txt does not.
        Assert.Equal(2, (await extractor.GetExecutablesAsync(target)).Count);

        // Two folders hold a file of the command's name: the command's folder decides.
        string twoServers = TestEnvironment.NewFolder();
        Assert.True(await extractor.ExtractZipAsync(MakeZip(("game/bin/server.exe", "1"), ("game/tools/server.exe", "2")), twoServers));
        // The trailing "bin" or "tools" folder of the command picks between the two copies.
        Assert.Equal(Path.Combine(twoServers, "game", "bin", "server.exe"), await extractor.FindExecutableAsync(twoServers, "bin/server.exe"));
        Assert.Equal(Path.Combine(twoServers, "game", "tools", "server.exe"), await extractor.FindExecutableAsync(twoServers, "tools/server.exe"));
    }

    [Fact]
    public async Task ArchiveExtractorRejectsAFileThatIsNotAZip()
    {
        string notZip = Path.Combine(TestEnvironment.NewFolder(), "fake.zip");
        // Plain text under a .zip name, so only the content can reveal it is not an archive.
        File.WriteAllText(notZip, "not a zip");
        var extractor = new ArchiveExtractor();

        Assert.False(await extractor.ValidateZipAsync(notZip));
        Assert.False(await extractor.ExtractZipAsync(notZip, TestEnvironment.NewFolder()));
        // An unreadable archive yields (0, 0) rather than an exception.
        Assert.Equal((0L, 0), await extractor.GetZipInfoAsync(notZip));
    }

    [Fact]
    public async Task Type1ModIsExtractedCountedAndCleanedUpAlone()
    {
        string gameFolder = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(gameFolder, "game.exe"), "the game");
        Directory.CreateDirectory(Path.Combine(gameFolder, "mods"));
        // The game's own version of the file the mod will overwrite.
        File.WriteAllText(Path.Combine(gameFolder, "mods", "graphics.ini"), "the game's own");
        string zip = MakeZip(("mods/graphics.ini", "a"), ("mods/textures.ini", "b"));
        var handler = new Type1ModHandler(new GameSessionManager());
        // deletedCount starts at -1 so a cleanup event that never fires can't pass as zero
        // deletions.
        int readyCount = 0, deletedCount = -1;
        handler.OnModReady += (_, e) => readyCount = e.FileCount;
        handler.OnModCleanedUp += (_, e) => deletedCount = e.FilesDeleted;

        // Copies both entries into gameFolder, overwriting graphics.ini, and raises OnModReady
        // with a count of 2.
        await handler.ExtractModToDirectoryAsync(1, "Graphics", zip, gameFolder);
        Assert.Equal(2, readyCount);
        Assert.Equal("a", File.ReadAllText(Path.Combine(gameFolder, "mods", "graphics.ini")));

        handler.Cleanup();

        // The game file that the mod replaced is back; only the mod's own files are gone.
        Assert.Equal(2, deletedCount);
        // Sorted so the check doesn't depend on enumeration order; textures.ini must be gone and
        // graphics.ini must still exist.
        Assert.Equal(
            new[] { Path.Combine(gameFolder, "game.exe"), Path.Combine(gameFolder, "mods", "graphics.ini") },
            Directory.GetFiles(gameFolder, "*", SearchOption.AllDirectories).Order());
        Assert.Equal("the game's own", File.ReadAllText(Path.Combine(gameFolder, "mods", "graphics.ini")));
    }

    [Fact]
    public async Task Type1ModFromBytes()
    {
        string gameFolder = TestEnvironment.NewFolder();
        // The archive is read into memory to exercise the byte-array path; "b/c.ini" checks that
        // nested folders are created.
        byte[] zipBytes = File.ReadAllBytes(MakeZip(("a.ini", "a"), ("b/c.ini", "c")));
        var handler = new Type1ModHandler(new GameSessionManager());

        await handler.ExtractModFromBytesAsync(2, "Bytes", zipBytes, gameFolder);

        // CopiedFilesCount counts every file copied so far, across mods.
        Assert.Equal(2, handler.CopiedFilesCount);
        Assert.Equal("c", File.ReadAllText(Path.Combine(gameFolder, "b", "c.ini")));

        // A second mod adds to the tracked files, and cleanup removes both mods' files.
        await handler.ExtractModFromBytesAsync(3, "More", File.ReadAllBytes(MakeZip(("d.ini", "d"))), gameFolder);
        Assert.Equal(3, handler.CopiedFilesCount);
        handler.Cleanup();
        // Only files are checked; empty folders left behind would still pass.
        Assert.Empty(Directory.GetFiles(gameFolder, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Type2GameIsExtractedLaunchedAndCleanedUpOnExit()
    {
        // The script exits with code 0 as soon as it starts.
        string zip = MakeZip(("server/run.sh", "#!/bin/sh\nexit 0\n"), ("data.txt", "d"));
        // A python program of the user's, started just now from a folder of its own.
        string python = Path.Combine(TestEnvironment.NewFolder(), "python");
        // A copy of sleep running for 60 seconds, so the handler's exit cleanup can be shown to
        // leave other processes alive.
        File.Copy("/bin/sleep", python);
        File.SetUnixFileMode(python, Executable);
        using Process unrelated = Process.Start(python, "60");
        var handler = new Type2GameHandler();
        var exited = new TaskCompletionSource<GameExitedEventArgs>();
        // TrySetResult so a repeated event cannot throw.
        handler.OnGameExited += (_, e) => exited.TrySetResult(e);

        // Extracts under the temp "BrireVo/Games" folder into a directory named after the game
        // plus a suffix, and deletes the ZIP afterwards.
        string gameDirectory = await handler.ExtractGameAsync(zip, "Space Miners");
        Assert.StartsWith(Path.Combine(Path.GetTempPath(), "BrireVo", "Games", "Space Miners_"), gameDirectory);
        Assert.False(File.Exists(zip));

        handler.SetGameDirectory(gameDirectory);
        // LaunchGame looks the script up inside the directory set just before.
        Assert.True(handler.LaunchGame("run.sh"));

        // The wait is capped at 30 seconds so a game that never exits fails the test instead of
        // hanging it.
        GameExitedEventArgs args = await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(0, args.ExitCode);
        // The handler deletes the game directory once the process exits.
        Assert.False(Directory.Exists(gameDirectory));
        Assert.False(unrelated.HasExited);
        unrelated.Kill();
    }

    [Fact]
    public void Type2LaunchFailsWithoutAGameDirectory()
    {
        // No SetGameDirectory call came first, so the launch has nowhere to look.
        Assert.False(new Type2GameHandler().LaunchGame("run.sh"));
    }

    [Fact]
    public async Task CleanupManagerTracksSavesLoadsAndDeletes()
    {
        string folder = TestEnvironment.NewFolder();
        string kept = Path.Combine(folder, "kept.zip");
        string first = Path.Combine(folder, "first.zip");
        string second = Path.Combine(folder, "second.zip");
        File.WriteAllText(kept, "k");
        File.WriteAllText(first, "12345");
        // Five and three bytes, so freeing both must report 8 bytes.
        File.WriteAllText(second, "123");
        // The manager keeps its manifest in this folder, which a second instance reads back below.
        var manager = new CleanupManager(folder);

        Assert.True(await manager.TrackFileAsync(1, "First", first));
        // Returns true even though one path is missing; the reload below shows the missing one is
        // not tracked.
        Assert.True(await manager.TrackFilesAsync(2, "Second", new List<string> { second, Path.Combine(folder, "missing.zip") }));
        // A single missing file cannot be tracked.
        Assert.False(await manager.TrackFileAsync(3, "Missing", Path.Combine(folder, "missing.zip")));
        Assert.True(await manager.TrackFileAsync(4, "Kept", kept));
        // Untracking removes kept.zip from the manifest, so the cleanup below leaves it on disk.
        Assert.True(await manager.UntrackFileAsync(4));

        // A fresh instance proves the tracking was written to disk, not just held in memory.
        var reloaded = new CleanupManager(folder);
        Assert.True(await reloaded.LoadManifestAsync());
        Assert.Equal(new[] { first, second }, reloaded.GetTrackedFiles().Select(f => f.FilePath));

        var (deleted, failed, freed) = await reloaded.CleanupOnAppCloseAsync();

        // Two deleted, none failed, 5 + 3 bytes freed.
        Assert.Equal((2, 0, 8L), (deleted, failed, freed));
        Assert.False(File.Exists(first) || File.Exists(second));
        Assert.True(File.Exists(kept));
        // Cleanup also empties the tracked list.
        Assert.Empty(reloaded.GetTrackedFiles());
    }

    [Fact]
    public void DebugLogSinkMapsLevelsAndExceptions()
    {
        var collector = new DebugLogCollector();
        // Verbose minimum so every level reaches the sink; disposing the logger before reading
        // ensures all events were emitted.
        using (var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(new DebugLogSink(collector)).CreateLogger())
        {
            logger.Verbose("verbose {Value}", 1);
            logger.Information("info");
            logger.Warning(new InvalidOperationException("boom"), "warning with exception");
            logger.Fatal("fatal");
        }

        var entries = collector.GetAllLogs();
        // Verbose maps to Debug, Information to Info, and Warning and Fatal to Error; the message
        // is the rendered template with its value filled in.
        Assert.Equal(
            new[] { (DebugLogLevel.Debug, "verbose 1"), (DebugLogLevel.Info, "info"), (DebugLogLevel.Error, "warning with exception"), (DebugLogLevel.Error, "fatal") },
            entries.Select(e => (e.Level, e.Message)));
        // The exception's text is kept in the entry's StackTrace field.
        Assert.Contains("boom", entries[2].StackTrace);

        string export = collector.ExportAsText();
        Assert.Contains("Total Entries: 4", export);
        Assert.Contains("[Error] warning with exception", export);
        Assert.Contains("StackTrace: System.InvalidOperationException: boom", export);
    }

    [Fact]
    public void DebugLogCollectorKeepsTheNewestFiveThousand()
    {
        var collector = new DebugLogCollector();
        // 5001 entries, one over the limit, so the oldest, "entry 0", must be dropped.
        for (int i = 0; i < 5001; i++)
            collector.AddLog("entry " + i);

        Assert.Equal(5000, collector.GetLogCount());
        Assert.Equal("entry 1", collector.GetAllLogs()[0].Message);
        Assert.Equal("entry 5000", collector.GetLastLogs(1).Single().Message);
    }

    [Fact]
    public async Task Type1GameWatcherCopiesTheModWhenTheGameStarts()
    {
        // A random process name, so the watcher only sees the process this test starts.
        string processName = "brv" + Guid.NewGuid().ToString("N")[..8];
        string gameExecutable = Path.Combine(TestEnvironment.NewFolder(), processName);
        // A copy of sleep under that name, so the running process carries the name the watcher
        // looks for.
        File.Copy("/bin/sleep", gameExecutable);
        File.SetUnixFileMode(gameExecutable, Executable);
        string modFolder = TestEnvironment.NewFolder();
        string modFile = Path.Combine(modFolder, "mod.ini");
        File.WriteAllText(modFile, "mod");
        string gameFolder = TestEnvironment.NewFolder();
        // The watcher gets the process name, the folder to copy into, the mod files and a
        // Type1ModHandler.
        var watcher = new Type1GameWatcher(processName, gameFolder, new List<string> { modFile }, new Type1ModHandler(new GameSessionManager()));
        var started = new TaskCompletionSource<GameStartedEventArgs>();
        watcher.OnGameStarted += (_, e) => started.TrySetResult(e);

        // Watching starts before the process is launched, so its start cannot be missed.
        watcher.StartWatching();
        Assert.True(watcher.IsWatching);
        using Process game = Process.Start(gameExecutable, "30");
        try
        {
            GameStartedEventArgs args = await started.Task.WaitAsync(TimeSpan.FromSeconds(15));

            Assert.Equal(1, args.FilesCopied);
            Assert.Equal("mod", File.ReadAllText(Path.Combine(gameFolder, "mod.ini")));
        }
        finally
        {
            // Killing the game and stopping the watcher in finally keeps a failed assertion from
            // leaving the process running or the watcher active.
            game.Kill();
            watcher.StopWatching();
        }
        Assert.False(watcher.IsWatching);
    }
}
