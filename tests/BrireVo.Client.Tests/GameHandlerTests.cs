/*
 * Covers GameSessionManager's forced cleanup of the shared temp game folders, and
 * Type3GameHandler, which switches an installed game off and on by renaming its folder with a
 * "_disabled" suffix. Type3Game builds an install whose launcher is a shell script that exits with
 * code 3, so a test can tell from the exit event that this launch ran and then check that the
 * handler disabled the game again.
 */
using BrireVo.Client.Services;
using Xunit;

namespace BrireVo.Client.Tests;

public class GameHandlerTests
{
    /// <summary>
    /// The real shared folders under temp/BrireVo, not per-test folders, because ForceCleanup works
    /// on those.
    /// </summary>
    private static string TempGameFolder(string name) => Path.Combine(Path.GetTempPath(), "BrireVo", name);

    [Fact]
    public void ForceCleanupEmptiesTheGameFolders()
    {
        string games = TempGameFolder("Games");
        string mods = TempGameFolder("TYPE1_Mods");
        // A nested folder checks that cleanup also removes subfolders, not just files.
        Directory.CreateDirectory(Path.Combine(games, "Space_Miners_1234", "bin"));
        File.WriteAllText(Path.Combine(games, "Space_Miners_1234", "bin", "server.txt"), "x");
        Directory.CreateDirectory(mods);
        File.WriteAllText(Path.Combine(mods, "mod.ini"), "x");

        var manager = new GameSessionManager();
        manager.ForceCleanup();
        // A second call on folders that are already empty must not throw.
        manager.ForceCleanup();

        Assert.Empty(Directory.GetFileSystemEntries(games));
        Assert.Empty(Directory.GetFileSystemEntries(mods));
    }

    private static (Type3GameHandler Handler, string Root) Type3Game(bool withRequiredFile)
    {
        string root = TestEnvironment.NewFolder();
        string gameFolder = Path.Combine(root, "OnlyClimbTogether");
        Directory.CreateDirectory(Path.Combine(gameFolder, "bin"));
        if (withRequiredFile)
        {
            // This entry's presence is what NeedsDownload checks.
            Directory.CreateDirectory(Path.Combine(gameFolder, "onlyclimbtogether"));
        }
        string launcher = Path.Combine(gameFolder, "bin", "ocbt.exe");
        // Named .exe but is a shell script; exit code 3 identifies this launch.
        File.WriteAllText(launcher, "#!/bin/sh\nexit 3\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var handler = new Type3GameHandler(root);
        // Game folder name, required entry, then launcher name searched for under the game folder.
        handler.Configure("OnlyClimbTogether", "onlyclimbtogether", "ocbt.exe");
        return (handler, root);
    }

    [Fact]
    public async Task Type3GameIsDisabledEnabledLaunchedAndDisabledOnExit()
    {
        var (handler, root) = Type3Game(withRequiredFile: true);
        string enabled = Path.Combine(root, "OnlyClimbTogether");
        string disabled = enabled + "_disabled";
        var exited = new TaskCompletionSource<GameExitedEventArgs>();
        handler.OnGameExited += (_, e) => exited.TrySetResult(e);

        Assert.False(handler.NeedsDownload());
        Assert.True(handler.DisableGame());
        Assert.False(Directory.Exists(enabled));
        // A disabled install with its required entry still doesn't need a download.
        Assert.False(handler.NeedsDownload());
        Assert.True(handler.EnableGame());
        // After this launch the handler renames the folder back to disabled when the game exits.
        Assert.True(handler.LaunchGame());

        GameExitedEventArgs args = await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(3, args.ExitCode);
        Assert.True(Directory.Exists(disabled));
        Assert.False(Directory.Exists(enabled));
    }

    [Fact]
    public void Type3GameWithoutItsRequiredFileNeedsDownload()
    {
        var (handler, root) = Type3Game(withRequiredFile: false);

        Assert.True(handler.NeedsDownload());
        // ForceCleanup leaves the game disabled even when its required entry is missing.
        handler.ForceCleanup();
        Assert.True(Directory.Exists(Path.Combine(root, "OnlyClimbTogether_disabled")));
    }

    [Fact]
    public void Type3EnableAndLaunchFailWhenNothingIsInstalled()
    {
        // An empty root, so no enabled or disabled folder exists.
        var handler = new Type3GameHandler(TestEnvironment.NewFolder());
        handler.Configure("Missing", "onlyclimbtogether", "ocbt.exe");

        Assert.True(handler.NeedsDownload());
        Assert.False(handler.EnableGame());
        Assert.False(handler.LaunchGame());
        // Must not throw when there is nothing to rename.
        handler.ForceCleanup();
    }
}
