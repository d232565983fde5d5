using System.Diagnostics;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// TYPE_3: a large game installed under C:\&lt;GameName&gt; (where DownloadManager extracts it)
    /// and protected by renaming its folder while it is not being played.
    /// </summary>
    public class Type3GameHandler
    {
        private const string DisabledSuffix = "_disabled";

        private readonly string _installRoot;
        private string? _gameName;
        private string? _requiredFile;
        private string? _launchCommand;
        private Process? _gameProcess;

        public event EventHandler<GameExitedEventArgs>? OnGameExited;

        public Type3GameHandler(string installRoot = "C:\\")
        {
            _installRoot = installRoot;
        }

        private string EnabledDirectory => Path.Combine(_installRoot, _gameName!);
        private string DisabledDirectory => EnabledDirectory + DisabledSuffix;

        public void Configure(string gameName, string requiredFile, string launchCommand)
        {
            _gameName = gameName;
            _requiredFile = requiredFile;
            _launchCommand = launchCommand;
            Log.Information("[TYPE_3] Configured {Game} (required: {File}, launch: {Command})", gameName, requiredFile, launchCommand);
        }

        /// <summary>
        /// False once the required file or folder is found in the game's folder, enabled or
        /// disabled.
        /// </summary>
        public bool NeedsDownload()
        {
            foreach (string directory in new[] { EnabledDirectory, DisabledDirectory })
            {
                if (Directory.Exists(directory)
                    && Directory.EnumerateFileSystemEntries(directory, _requiredFile!, SearchOption.AllDirectories).Any())
                {
                    return false;
                }
            }

            return true;
        }

        public bool EnableGame()
        {
            try
            {
                if (!Directory.Exists(EnabledDirectory) && Directory.Exists(DisabledDirectory))
                {
                    Directory.Move(DisabledDirectory, EnabledDirectory);
                    Log.Information("[TYPE_3] Game enabled: {Dir}", EnabledDirectory);
                }

                return Directory.Exists(EnabledDirectory);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TYPE_3] Could not enable {Game}", _gameName);
                return false;
            }
        }

        public bool DisableGame()
        {
            try
            {
                if (Directory.Exists(EnabledDirectory) && !Directory.Exists(DisabledDirectory))
                {
                    Directory.Move(EnabledDirectory, DisabledDirectory);
                    Log.Information("[TYPE_3] Game disabled: {Dir}", DisabledDirectory);
                }

                return Directory.Exists(DisabledDirectory) && !Directory.Exists(EnabledDirectory);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TYPE_3] Could not disable {Game}", _gameName);
                return false;
            }
        }

        /// <summary>
        /// Starts the launch command found in the enabled folder; when it exits the game is
        /// disabled again and OnGameExited is raised.
        /// </summary>
        public bool LaunchGame()
        {
            try
            {
                string? executablePath = Directory.Exists(EnabledDirectory)
                    ? Directory.GetFiles(EnabledDirectory, _launchCommand!, SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                if (executablePath == null)
                {
                    Log.Error("[TYPE_3] Executable {Command} not found in {Dir}", _launchCommand, EnabledDirectory);
                    return false;
                }

                _gameProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath),
                    UseShellExecute = false
                });
                if (_gameProcess == null)
                {
                    return false;
                }

                _gameProcess.EnableRaisingEvents = true;
                _gameProcess.Exited += OnProcessExited;
                Log.Information("[TYPE_3] Game started. PID: {Pid}", _gameProcess.Id);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TYPE_3] Error launching {Game}", _gameName);
                return false;
            }
        }

        private void OnProcessExited(object? sender, EventArgs e)
        {
            var args = new GameExitedEventArgs
            {
                ExitCode = _gameProcess?.ExitCode ?? -1,
                GameDirectory = EnabledDirectory
            };
            Log.Information("[TYPE_3] Game exited. Exit code: {ExitCode}", args.ExitCode);

            DisableGame();
            OnGameExited?.Invoke(this, args);
        }

        /// <summary>
        /// Ends the game's process if it still runs and disables the game.
        /// </summary>
        public void ForceCleanup()
        {
            try
            {
                if (_gameProcess != null && !_gameProcess.HasExited)
                {
                    Log.Warning("[TYPE_3] Killing game process {Pid}", _gameProcess.Id);
                    _gameProcess.Kill(true);
                    _gameProcess.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[TYPE_3] Could not end the game process");
            }

            if (_gameName != null)
            {
                DisableGame();
            }
        }
    }
}
