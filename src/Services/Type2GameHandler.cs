/*
 * Runs downloaded ZIP games from a per-instance folder under the user's temp directory and deletes
 * those folders when the game ends. ExtractGameAsync unpacks the archive and records the folder,
 * SetGameDirectory can register further folders, and LaunchGame uses FindExecutable to pick an
 * executable inside the current folder and starts it through the shell. When the started process
 * exits, OnProcessExited calls CleanupGame. CleanupGame kills the recorded process trees and then
 * processes tied to the folders by executable path or command line, overwrites and deletes the
 * files, and resets all state before OnGameExited is raised. Extraction or SetGameDirectory must
 * come before LaunchGame, which fails while no existing folder is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Handles TYPE_2 games (3rd party ZIP games)
    /// Extracts to temp, runs with Process.Start(), cleans up after exit
    /// </summary>
    public class Type2GameHandler
    {
        /// <summary>
        /// The most recently started game process; its Exited event drives cleanup, and CleanupGame
        /// disposes it and sets it back to null.
        /// </summary>
        private Process? _gameProcess;
        /// <summary>
        /// The folder that LaunchGame and FindExecutable search. ExtractGameAsync and
        /// SetGameDirectory set it, and CleanupGame resets it to null.
        /// </summary>
        private string? _gameDirectory;
        /// <summary>
        /// Root under the system temp path that holds one subfolder per extracted game instance.
        /// </summary>
        private readonly string _tempBaseDir;
        /// <summary>
        /// Only SetGameDirectory adds entries here, so a folder created by ExtractGameAsync alone
        /// is not listed; CleanupGame adds the current _gameDirectory to its own copy of the list
        /// to cover that case.
        /// </summary>
        private List<string> _allGameDirectories; // Track all directories for nested ZIPs
        /// <summary>
        /// Every PID that LaunchGame started since the last cleanup; CleanupGame kills the whole
        /// process tree of each one.
        /// </summary>
        private List<int> _launchedProcessIds; // Track PIDs of launched processes

        /// <summary>
        /// Raised at the end of OnProcessExited, after CleanupGame has finished, on the same thread
        /// that raised the process's Exited event.
        /// </summary>
        public event EventHandler<GameExitedEventArgs>? OnGameExited;

        public Type2GameHandler()
        {
            // Resolves to <temp>\BrireVo\Games; nested folders are created in one call below when
            // it is missing.
            _tempBaseDir = Path.Combine(Path.GetTempPath(), "BrireVo", "Games");
            _allGameDirectories = new List<string>();
            _launchedProcessIds = new List<int>();

            // Directory.CreateDirectory does nothing for an existing folder, so this check only
            // decides whether the creation is logged.
            if (!Directory.Exists(_tempBaseDir))
            {
                Directory.CreateDirectory(_tempBaseDir);
                Log.Information("Created TYPE_2 temp directory: {Dir}", _tempBaseDir);
            }
        }

        /// <summary>
        /// Extract ZIP to a unique temp folder and delete ZIP
        /// </summary>
        public async Task<string> ExtractGameAsync(string zipFilePath, string gameName)
        {
            // Any failure is logged, the new folder is removed, and the exception is rethrown, so
            // callers either get a populated folder path or an exception.
            try
            {
                Log.Information("Extracting TYPE_2 game: {Game}", gameName);

                // Create unique folder for this game instance
                var uniqueId = Guid.NewGuid().ToString("N").Substring(0, 8);
                // Example: gameName "My:Game" is sanitized to "My_Game", giving a folder like
                // My_Game_ followed by the first eight hex characters of a new GUID, so two
                // instances of the same game never share a folder.
                _gameDirectory = Path.Combine(_tempBaseDir, $"{SanitizeFileName(gameName)}_{uniqueId}");

                // Created before extraction so the catch block below has a concrete folder to
                // remove if unpacking fails part way.
                Directory.CreateDirectory(_gameDirectory);
                Log.Information("Game directory created: {Dir}", _gameDirectory);

                // Extract ZIP
                await Task.Run(() =>
                {
                    // Runs on a thread-pool thread so large archives don't block the caller; the
                    // freshly created folder is empty, so no entry can collide with an existing
                    // file.
                    ZipFile.ExtractToDirectory(zipFilePath, _gameDirectory);
                });

                Log.Information("ZIP extracted successfully to {Dir}", _gameDirectory);

                // Delete ZIP file immediately
                File.Delete(zipFilePath);
                // Reached only after a complete extraction. If this delete throws, the catch below
                // still removes the extracted folder, so the caller never gets a path after a
                // failure.
                Log.Information("Deleted ZIP file: {File}", zipFilePath);

                // Also stored in _gameDirectory, which is what LaunchGame reads next.
                return _gameDirectory;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to extract TYPE_2 game: {Game}", gameName);
                
                // Cleanup on error
                if (Directory.Exists(_gameDirectory))
                {
                    try
                    {
                        // Best-effort removal; a failure here is swallowed so the original
                        // extraction error is the one rethrown.
                        Directory.Delete(_gameDirectory, true);
                    }
                    catch { }
                }
                
                // Rethrows with the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Set game directory (for additional directories from nested ZIPs)
        /// </summary>
        public void SetGameDirectory(string gameDirectory)
        {
            // Always becomes the launch target, even when the folder is already tracked; the list
            // below only grows with folders not yet in it, so CleanupGame never processes one
            // twice.
            _gameDirectory = gameDirectory;
            
            // Track all directories (for nested ZIPs that create multiple folders)
            if (!_allGameDirectories.Contains(gameDirectory))
            {
                _allGameDirectories.Add(gameDirectory);
                Log.Information("[TYPE_2] Game directory added to tracking: {Dir} (Total: {Count})", 
                    _gameDirectory, _allGameDirectories.Count);
            }
            else
            {
                Log.Information("[TYPE_2] Game directory set to: {Dir}", _gameDirectory);
            }
        }

        /// <summary>
        /// Launch the extracted game
        /// </summary>
        public bool LaunchGame(string launchCommand)
        {
            // Returns false on every failure instead of throwing, including errors thrown by
            // Process.Start, which the catch at the end turns into false.
            try
            {
                // Guards FindExecutable, which uses _gameDirectory with a null-forgiving operator
                // and searches it recursively.
                if (string.IsNullOrEmpty(_gameDirectory) || !Directory.Exists(_gameDirectory))
                {
                    Log.Error("Game directory not set or doesn't exist");
                    return false;
                }

                // Find executable in the extracted directory
                var executablePath = FindExecutable(launchCommand);
                
                // The second check matters for the path branch of FindExecutable only in theory,
                // since every path it returns was found by File.Exists or a directory search.
                if (string.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
                {
                    Log.Error("Game executable not found: {Command}", launchCommand);
                    return false;
                }

                Log.Information("Launching game: {Exe}", executablePath);

                // Launch process with proper isolation
                var processInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath),
                    UseShellExecute = true // Use shell to properly handle .bat/.cmd files
                };

                // With UseShellExecute the shell may not create a new process, in which case
                // Process.Start returns null; that case is handled right below.
                _gameProcess = Process.Start(processInfo);

                if (_gameProcess == null)
                {
                    Log.Error("Failed to start game process");
                    return false;
                }

                // Track process ID for cleanup
                _launchedProcessIds.Add(_gameProcess.Id);
                // The PID is recorded before the exit handler is attached, so even a very
                // short-lived process has its tree killed by the next cleanup.
                Log.Information("Game started successfully. PID: {Pid} (tracked for cleanup)", _gameProcess.Id);

                // Without this, the Exited event is never raised and automatic cleanup would not
                // run.
                _gameProcess.EnableRaisingEvents = true;
                // Exited is raised on a thread-pool thread, so cleanup and OnGameExited run there
                // rather than on the caller's thread.
                _gameProcess.Exited += OnProcessExited;

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error launching game");
                return false;
            }
        }

        /// <summary>
        /// Find executable in game directory
        /// </summary>
        private string? FindExecutable(string launchCommand)
        {
            // A bare file name is matched anywhere under the game folder; a command with a
            // separator is tried as a relative path first, then by its file name alone. Every
            // exception becomes a null result, for example a null launchCommand, which fails on
            // Contains.
            try
            {
                Log.Information("[TYPE_2] Finding executable for launch command: {Command}", launchCommand);
                Log.Information("[TYPE_2] Game directory: {Dir}", _gameDirectory);

                // If launchCommand doesn't contain path separators, it's just a filename
                if (!launchCommand.Contains("\\") && !launchCommand.Contains("/"))
                {
                    // Exact match takes priority (megaserver-win64.bat vs megaserver-linux.sh)
                    Log.Information("[TYPE_2] Step 1: Searching for exact filename match: {Command}", launchCommand);
                    // The command is used as a search pattern, so the first hit at any depth wins,
                    // and the order among several matches depends on the file system enumeration.
                    var exactMatches = Directory.GetFiles(_gameDirectory!, launchCommand, SearchOption.AllDirectories);
                    
                    if (exactMatches.Length > 0)
                    {
                        Log.Information("[TYPE_2] ✓ Found executable (exact match): {Path}", exactMatches[0]);
                        return exactMatches[0];
                    }

                    // Fallback: Try different extensions and partial matches
                    Log.Information("[TYPE_2] Exact match not found, trying fallback patterns...");
                    
                    // Collect ALL executable files
                    var allExecutables = new List<string>();
                    // Files are collected in the order .exe, then .bat, then .cmd, which decides
                    // which file wins when several match the name hints below.
                    allExecutables.AddRange(Directory.GetFiles(_gameDirectory!, "*.exe", SearchOption.AllDirectories));
                    allExecutables.AddRange(Directory.GetFiles(_gameDirectory!, "*.bat", SearchOption.AllDirectories));
                    allExecutables.AddRange(Directory.GetFiles(_gameDirectory!, "*.cmd", SearchOption.AllDirectories));

                    Log.Information("[TYPE_2] Found {Count} executable files (.exe, .bat, .cmd) in directory", allExecutables.Count);

                    // Example: for "game.exe" with no exact match and files tool.exe and
                    // server_start.bat, tool.exe matches none of the hints and server_start.bat
                    // contains "start", so it is chosen. With no hint matches, tool.exe, as the
                    // first collected file, is used.
                    if (allExecutables.Count > 0)
                    {
                        foreach (var exe in allExecutables)
                        {
                            Log.Debug("[TYPE_2] Found executable: {Path}", exe);
                        }

                        // Try to find one that contains the launch command name
                        var matchingExe = allExecutables.FirstOrDefault(f =>
                            Path.GetFileName(f).Equals(launchCommand, StringComparison.OrdinalIgnoreCase) ||
                            Path.GetFileName(f).Contains("launcher", StringComparison.OrdinalIgnoreCase) ||
                            Path.GetFileName(f).Contains("start", StringComparison.OrdinalIgnoreCase) ||
                            Path.GetFileName(f).Contains("baslat", StringComparison.OrdinalIgnoreCase));

                        if (matchingExe != null)
                        {
                            Log.Information("[TYPE_2] ✓ Found preferred executable: {Path}", matchingExe);
                            return matchingExe;
                        }

                        // If no preferred executable, use the first one
                        Log.Warning("[TYPE_2] Using first executable found: {Path}", allExecutables[0]);
                        return allExecutables[0];
                    }
                    else
                    {
                        // Falls through to the shared not-found log and a null result at the end.
                        Log.Error("[TYPE_2] No executable files (.exe, .bat, .cmd) found in game directory");
                    }
                }
                else
                {
                    // Launch command has path, try to find it directly
                    Log.Information("[TYPE_2] Launch command appears to be a path, trying combined path");
                    // Resolves a relative command such as "bin/run.bat" against the game folder.
                    var executablePath = Path.Combine(_gameDirectory!, launchCommand);
                    Log.Information("[TYPE_2] Trying: {Path}", executablePath);
                    
                    if (File.Exists(executablePath))
                    {
                        Log.Information("[TYPE_2] ✓ Found executable at: {Path}", executablePath);
                        return executablePath;
                    }

                    // Try recursive search for the filename
                    var fileName = Path.GetFileName(launchCommand);
                    Log.Information("[TYPE_2] Trying recursive search for: {FileName}", fileName);
                    // Matches only the file name, so "bin/run.bat" can resolve to run.bat in any
                    // other subfolder if the exact relative path doesn't exist.
                    var matches = Directory.GetFiles(_gameDirectory!, fileName, SearchOption.AllDirectories);
                    if (matches.Length > 0)
                    {
                        Log.Information("[TYPE_2] ✓ Found via recursive search: {Path}", matches[0]);
                        return matches[0];
                    }
                }

                // Both branches reach this point when nothing matched, so LaunchGame reports the
                // executable as missing.
                Log.Error("[TYPE_2] Executable not found for command: {Command} in {Dir}", launchCommand, _gameDirectory);
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[TYPE_2] Error finding executable: {Command}", launchCommand);
                return null;
            }
        }

        /// <summary>
        /// Handle game process exit
        /// </summary>
        private void OnProcessExited(object? sender, EventArgs e)
        {
            // Reads the exit data from the stored field rather than sender; -1 stands in when no
            // process is stored.
            Log.Information("Game process exited. Exit code: {ExitCode}", _gameProcess?.ExitCode ?? -1);

            // Exit code and folder are captured before CleanupGame, which disposes the process and
            // sets _gameDirectory to null; reading them afterwards would give -1 and null.
            var args = new GameExitedEventArgs
            {
                ExitCode = _gameProcess?.ExitCode ?? -1,
                GameDirectory = _gameDirectory
            };

            // Cleanup game directory
            CleanupGame();

            // CleanupGame removes this handler, so after a manual cleanup this no longer fires for
            // the disposed process.
            OnGameExited?.Invoke(this, args);
        }

        /// <summary>
        /// Kill all processes running from a directory (including subdirectories)
        /// </summary>
        private void KillAllProcessesFromDirectory(string directory)
        {
            // Two passes: executable paths first, then command lines through WMI, with a
            // name-based fallback when WMI throws. All errors are logged and none reach the
            // caller.
            try
            {
                Log.Information("[CLEANUP] Scanning for processes running from: {Dir}", directory);

                int killedCount = 0;
                // Full path and lower case so the StartsWith and Contains checks below compare the
                // same form regardless of how the folder was spelled or cased.
                var normalizedDir = Path.GetFullPath(directory).ToLowerInvariant();

                // Method 1: Check executable file path
                Log.Information("[CLEANUP] Method 1: Checking executable paths...");
                var allProcesses = Process.GetProcesses();

                foreach (var process in allProcesses)
                {
                    try
                    {
                        // A process that exits between the snapshot and this check is skipped.
                        // Because continue stays inside the try, the finally still disposes it.
                        if (process.HasExited)
                            continue;

                        string? processPath = null;
                        try
                        {
                            // Reading MainModule throws for processes this client may not inspect;
                            // those are skipped rather than counted as errors.
                            processPath = process.MainModule?.FileName;
                        }
                        catch
                        {
                            continue; // Skip processes we can't access (system processes, etc.)
                        }

                        if (string.IsNullOrEmpty(processPath))
                            continue;

                        var processDir = Path.GetFullPath(processPath).ToLowerInvariant();

                        // Matches any executable inside the folder or its subfolders, for example
                        // <games>\foo_x\bin\game.exe for the folder <games>\foo_x.
                        if (processDir.StartsWith(normalizedDir))
                        {
                            Log.Warning("[CLEANUP] Killing process (exe path match): {ProcessName} (PID: {Pid})", 
                                process.ProcessName, process.Id);

                            try
                            {
                                process.Kill();
                                // Waits up to two seconds so the file handles are more likely to
                                // be released before deletion; a timeout is not treated as a
                                // failure.
                                process.WaitForExit(2000);
                                killedCount++;
                                Log.Information("[CLEANUP] ✓ Process killed: {ProcessName}", process.ProcessName);
                            }
                            catch (Exception killEx)
                            {
                                Log.Warning(killEx, "[CLEANUP] Failed to kill process: {ProcessName}", process.ProcessName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "[CLEANUP] Error checking process");
                    }
                    finally
                    {
                        // Every Process from GetProcesses is disposed here, whether it was killed,
                        // skipped or failed.
                        process?.Dispose();
                    }
                }

                // Method 2: Check command line arguments (for servers started with java -jar, python, node, etc.)
                Log.Information("[CLEANUP] Method 2: Checking process command lines via WMI...");
                try
                {
                    // Catches programs whose executable lives elsewhere but whose arguments point
                    // into the folder, such as a runtime started with a script path.
                    killedCount += KillProcessesByCommandLine(normalizedDir);
                }
                catch (Exception wmiEx)
                {
                    Log.Warning(wmiEx, "[CLEANUP] WMI command line check failed, trying fallback method");
                    // Fallback: Kill known server processes that might be running from this directory
                    killedCount += KillKnownServerProcesses(normalizedDir);
                }

                if (killedCount > 0)
                {
                    Log.Information("[CLEANUP] ✓ Total killed: {Count} processes", killedCount);
                }
                else
                {
                    Log.Information("[CLEANUP] No processes found running from game directory");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Error scanning/killing processes");
            }
        }

        /// <summary>
        /// Kill processes by checking their command line arguments via WMI
        /// </summary>
        private int KillProcessesByCommandLine(string normalizedGameDir)
        {
            // Returns how many processes were killed. Problems with single WMI rows are logged and
            // skipped; only a failing query or enumeration is rethrown, so the caller can switch
            // to its fallback.
            int killedCount = 0;

            try
            {
                // Query WMI for all processes with their command lines
                using var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, CommandLine FROM Win32_Process");
                using var results = searcher.Get();

                foreach (ManagementObject obj in results)
                {
                    try
                    {
                        // CommandLine is null for processes whose details WMI can't read, so those
                        // rows are skipped below.
                        var commandLine = obj["CommandLine"]?.ToString();
                        var processName = obj["Name"]?.ToString();
                        var processId = Convert.ToInt32(obj["ProcessId"]);

                        if (string.IsNullOrEmpty(commandLine))
                            continue;

                        // Check if command line contains the game directory
                        var normalizedCmd = commandLine.ToLowerInvariant();
                        // Also tests the forward-slash form of the folder. Example: "java -jar
                        // c:/.../games/foo_x/server.jar" matches even though the folder was
                        // normalized with backslashes.
                        if (normalizedCmd.Contains(normalizedGameDir) || 
                            normalizedCmd.Contains(normalizedGameDir.Replace("\\", "/")))
                        {
                            Log.Warning("[CLEANUP] Found process with game dir in command line: {ProcessName} (PID: {Pid})", 
                                processName, processId);
                            Log.Debug("[CLEANUP] Command line: {CommandLine}", commandLine);

                            try
                            {
                                // Throws ArgumentException when the PID is no longer running,
                                // which the catch below logs as a failed kill.
                                using var process = Process.GetProcessById(processId);
                                if (!process.HasExited)
                                {
                                    process.Kill();
                                    // Up to three seconds per process; the count goes up even when
                                    // the wait times out.
                                    process.WaitForExit(3000);
                                    killedCount++;
                                    Log.Information("[CLEANUP] ✓ Killed via command line match: {ProcessName}", processName);
                                }
                            }
                            catch (Exception killEx)
                            {
                                Log.Warning(killEx, "[CLEANUP] Failed to kill process: {ProcessName} (PID: {Pid})", 
                                    processName, processId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "[CLEANUP] Error processing WMI result");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CLEANUP] WMI query failed");
                // Rethrown so KillAllProcessesFromDirectory falls back to
                // KillKnownServerProcesses.
                throw;
            }

            return killedCount;
        }

        /// <summary>
        /// Fallback method: Kill known server processes (java, node, python)
        /// </summary>
        private int KillKnownServerProcesses(string normalizedGameDir)
        {
            int killedCount = 0;
            // Names without the .exe extension, as GetProcessesByName expects.
            var knownProcessNames = new[] { "java", "javaw", "node", "python", "minecraft_server" };

            foreach (var processName in knownProcessNames)
            {
                try
                {
                    // A failure for one name is logged and skipped without stopping the loop over
                    // the other names.
                    var processes = Process.GetProcessesByName(processName);
                    
                    foreach (var process in processes)
                    {
                        try
                        {
                            // Only a server whose executable lies in the game folder, such as a
                            // bundled runtime, can be ours; an inaccessible one throws into the
                            // catch below and is skipped.
                            if (process.HasExited || !(process.MainModule?.FileName ?? "").ToLowerInvariant().StartsWith(normalizedGameDir))
                                continue;

                            // Heuristic: of those, recently started server processes are treated as ours
                            Log.Warning("[CLEANUP] Found potential server process: {ProcessName} (PID: {Pid})", 
                                process.ProcessName, process.Id);
                            
                            // Check process start time and kill if recent
                            try
                            {
                                // StartTime is local time, so it is compared with DateTime.Now
                                // rather than UTC.
                                var startTime = process.StartTime;
                                var age = DateTime.Now - startTime;
                                
                                // Beyond the folder, only the start time is checked here. Example:
                                // a java process started 90 minutes ago (1.5 h) is killed, and one
                                // started 130 minutes ago is left running. When StartTime cannot
                                // be read for another user's process, the catch below skips it
                                // without killing it.
                                if (age.TotalHours < 2) // Started within last 2 hours
                                {
                                    Log.Warning("[CLEANUP] Killing recent {ProcessName} process (started {Minutes} min ago)", 
                                        processName, (int)age.TotalMinutes);
                                    process.Kill();
                                    // Waits up to three seconds; the process counts as killed once
                                    // Kill returns, whether or not the wait finished.
                                    process.WaitForExit(3000);
                                    killedCount++;
                                    Log.Information("[CLEANUP] ✓ Killed: {ProcessName}", processName);
                                }
                            }
                            catch (Exception timeEx)
                            {
                                Log.Debug(timeEx, "[CLEANUP] Could not check process start time");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Debug(ex, "[CLEANUP] Error handling process");
                        }
                        finally
                        {
                            // Each Process from GetProcessesByName is disposed, including the ones
                            // skipped by continue.
                            process?.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[CLEANUP] Error getting processes by name: {Name}", processName);
                }
            }

            // Added to the total of KillAllProcessesFromDirectory in place of the WMI count.
            return killedCount;
        }

        /// <summary>
        /// Kill process tree (parent + children)
        /// Useful for killing entire process chains (e.g., server.bat → java.exe → child processes)
        /// </summary>
        private void KillProcessTree(int parentPid)
        {
            // Kills the descendants before the root, so the root can't start replacements while
            // its children are being killed. Every failure is logged and swallowed.
            Log.Information("[CLEANUP] Killing process tree for PID: {Pid}", parentPid);

            try
            {
                // Depth-first order: each child is followed by its own descendants, so a child is
                // killed before its grandchildren.
                var childPids = GetChildProcessIds(parentPid);
                Log.Information("[CLEANUP] Found {Count} child processes for PID {ParentPid}", childPids.Count, parentPid);

                // Kill children first
                foreach (var childPid in childPids)
                {
                    try
                    {
                        // GetProcessById throws ArgumentException for a PID that is no longer
                        // running, which is handled as already exited below.
                        using var childProcess = Process.GetProcessById(childPid);
                        if (!childProcess.HasExited)
                        {
                            Log.Warning("[CLEANUP] Killing child process: {Name} (PID: {Pid})", childProcess.ProcessName, childPid);
                            childProcess.Kill();
                            childProcess.WaitForExit(2000);
                            Log.Information("[CLEANUP] ✓ Child process killed: PID {Pid}", childPid);
                        }
                    }
                    catch (ArgumentException)
                    {
                        // Process already exited
                        Log.Debug("[CLEANUP] Child process already exited: PID {Pid}", childPid);
                    }
                    catch (Exception ex)
                    {
                        // Covers errors such as access denied or Kill on a process that exited in
                        // between; the loop goes on with the next child.
                        Log.Warning(ex, "[CLEANUP] Failed to kill child process: PID {Pid}", childPid);
                    }
                }

                // Kill parent last
                try
                {
                    // Looked up again by PID because the caller passes only the number, not a
                    // Process object.
                    using var parentProcess = Process.GetProcessById(parentPid);
                    if (!parentProcess.HasExited)
                    {
                        Log.Warning("[CLEANUP] Killing parent process: {Name} (PID: {Pid})", parentProcess.ProcessName, parentPid);
                        parentProcess.Kill();
                        parentProcess.WaitForExit(2000);
                        Log.Information("[CLEANUP] ✓ Parent process killed: PID {Pid}", parentPid);
                    }
                }
                catch (ArgumentException)
                {
                    Log.Debug("[CLEANUP] Parent process already exited: PID {Pid}", parentPid);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[CLEANUP] Failed to kill parent process: PID {Pid}", parentPid);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Error killing process tree for PID: {Pid}", parentPid);
            }
        }

        /// <summary>
        /// Get all child process IDs recursively for a parent process
        /// </summary>
        private List<int> GetChildProcessIds(int parentPid)
        {
            // Example: for a tree 100 → 200 → 300 and 100 → 400, calling with 100 returns 200, 300
            // and 400, each child followed by its descendants, though WMI may list the siblings in
            // either order.
            var childPids = new List<int>();

            try
            {
                // The PID is an int, so inserting it straight into the WQL text can only produce a
                // number.
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {parentPid}");
                using var results = searcher.Get();

                foreach (ManagementObject obj in results)
                {
                    try
                    {
                        var childPid = Convert.ToInt32(obj["ProcessId"]);
                        childPids.Add(childPid);

                        // Recursively get grandchildren
                        var grandchildren = GetChildProcessIds(childPid);
                        childPids.AddRange(grandchildren);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "[CLEANUP] Error getting child PID");
                    }
                }
            }
            catch (Exception ex)
            {
                // On a failed query the list collected so far is returned, so callers get a
                // partial tree rather than an exception.
                Log.Warning(ex, "[CLEANUP] WMI query failed for parent PID: {Pid}", parentPid);
            }

            return childPids;
        }

        /// <summary>
        /// Cleanup game directory ALWAYS (hile/cheat önleme için)
        /// </summary>
        public void CleanupGame()
        {
            // Order matters: processes are killed before the files are deleted, because running
            // programs keep their files open. The finally block resets all state even when a step
            // throws, so a second call finds nothing to clean and only logs a warning.
            try
            {
                // Get all game directories to cleanup
                var directoriesToCleanup = new List<string>(_allGameDirectories);
                
                // Add current game directory if not already in list
                if (!string.IsNullOrEmpty(_gameDirectory) && !directoriesToCleanup.Contains(_gameDirectory))
                {
                    directoriesToCleanup.Add(_gameDirectory);
                }

                // Returning here still runs the finally block, so the process fields are reset
                // even when no folder was recorded.
                if (directoriesToCleanup.Count == 0)
                {
                    Log.Warning("No game directories to cleanup");
                    return;
                }

                Log.Information("[TYPE_2] Starting cleanup of {Count} game directories", directoriesToCleanup.Count);

                // STEP 1: Kill all tracked process trees (parent + children)
                Log.Information("[TYPE_2] Step 1: Killing {Count} tracked process trees...", _launchedProcessIds.Count);
                // A snapshot of the PIDs; every recorded launch is handled, including earlier
                // launches that were replaced in _gameProcess.
                foreach (var pid in _launchedProcessIds.ToList())
                {
                    try
                    {
                        KillProcessTree(pid);
                    }
                    catch (Exception trackEx)
                    {
                        Log.Warning(trackEx, "[TYPE_2] Error killing process tree for PID: {Pid}", pid);
                    }
                }

                // STEP 2: Force kill ALL processes from all game directories (including subdirectories)
                Log.Information("[TYPE_2] Step 2: Killing processes from game directories...");
                foreach (var gameDir in directoriesToCleanup)
                {
                    // Folders that are already gone are skipped, since no process can be running
                    // from them.
                    if (Directory.Exists(gameDir))
                    {
                        Log.Information("[TYPE_2] Killing processes from: {Dir}", gameDir);
                        KillAllProcessesFromDirectory(gameDir);
                    }
                }

                // STEP 3: Kill main game process if it's still running
                if (_gameProcess != null && !_gameProcess.HasExited)
                {
                    Log.Warning("Main game process still running, killing...");
                    try
                    {
                        _gameProcess.Kill();
                        _gameProcess.WaitForExit(5000);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Failed to kill main process");
                    }
                }

                // STEP 3: Wait for file handles to be fully released
                System.Threading.Thread.Sleep(1000);

                // STEP 4: Delete all game directories
                int cleanedCount = 0;
                // A folder whose removal threw counts as failed even when the standard delete
                // below then succeeds; a missing folder counts as cleaned.
                int failedCount = 0;

                foreach (var gameDir in directoriesToCleanup)
                {
                    try
                    {
                        if (Directory.Exists(gameDir))
                        {
                            Log.Information("[TYPE_2] Secure deleting: {Dir}", gameDir);
                            // Overwrites every file and removes the folder; it rethrows on
                            // failure, which sends the folder to the standard delete below.
                            SecureDeleteDirectory(gameDir);
                            cleanedCount++;
                        }
                        else
                        {
                            Log.Information("[TYPE_2] Directory already deleted: {Dir}", gameDir);
                            cleanedCount++;
                        }
                    }
                    catch (Exception dirEx)
                    {
                        Log.Error(dirEx, "[TYPE_2] Error cleaning up directory: {Dir}", gameDir);
                        failedCount++;
                        
                        // Try normal delete as fallback
                        try
                        {
                            if (Directory.Exists(gameDir))
                            {
                                // Plain recursive delete for whatever the overwrite pass left
                                // behind.
                                Directory.Delete(gameDir, true);
                                Log.Warning("[TYPE_2] Used standard delete for: {Dir}", gameDir);
                            }
                        }
                        catch (Exception fallbackEx)
                        {
                            Log.Error(fallbackEx, "[TYPE_2] Even standard delete failed for: {Dir}", gameDir);
                        }
                    }
                }

                Log.Information("[TYPE_2] Cleanup completed - {Cleaned} directories cleaned, {Failed} failed", 
                    cleanedCount, failedCount);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error during game cleanup");
            }
            finally
            {
                _gameDirectory = null;
                // The handler is detached before disposal so a later exit notification can't start
                // a second cleanup on cleared state.
                if (_gameProcess != null)
                    _gameProcess.Exited -= OnProcessExited;
                _gameProcess?.Dispose();
                _gameProcess = null;
                // After this, IsGameRunning reports false until a new folder is registered or a
                // new game is launched.
                _allGameDirectories.Clear();
                _launchedProcessIds.Clear();
            }
        }

        /// <summary>
        /// Anti-cheat: Secure delete directory by overwriting files before deletion
        /// </summary>
        private void SecureDeleteDirectory(string directory)
        {
            // Files that fail their overwrite are logged and skipped, so the recursive delete
            // still runs and takes whatever remains; only a failure of the listing or the final
            // delete is rethrown.
            try
            {
                // Taken once before any deletion, so it includes every file in every subfolder at
                // this moment.
                var allFiles = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
                
                Log.Information("Securely deleting {Count} files...", allFiles.Length);

                // Overwrite each file with random data before deletion (sequential for safety)
                foreach (var file in allFiles)
                {
                    try
                    {
                        // Also throws when its own fallback delete fails, which ends up in the
                        // warning below.
                        SecureDeleteFile(file);
                    }
                    catch (Exception fileEx)
                    {
                        Log.Warning(fileEx, "Failed to secure delete file: {File}", file);
                    }
                }

                // Now delete the directory structure
                Directory.Delete(directory, true);
                Log.Information("Secure deletion completed");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in secure delete directory");
                throw;
            }
        }

        /// <summary>
        /// Anti-cheat: Secure delete single file (3-pass overwrite)
        /// Pass 1: Write zeros
        /// Pass 2: Write ones (0xFF)
        /// Pass 3: Write random data
        /// </summary>
        private void SecureDeleteFile(string filePath)
        {
            // Three full-length passes, each opening, writing and flushing the file, then a
            // delete. If any step throws, a plain delete is tried instead, and a failure there
            // escapes to SecureDeleteDirectory.
            try
            {
                var fileInfo = new FileInfo(filePath);
                // Captured before the attribute change and the writes, so every pass covers
                // exactly the original size.
                long fileLength = fileInfo.Length;
                
                // Remove read-only attributes
                fileInfo.Attributes = FileAttributes.Normal;

                // Pass 1: Overwrite with zeros
                OverwriteFile(filePath, fileLength, 0x00);
                
                // Pass 2: Overwrite with ones
                OverwriteFile(filePath, fileLength, 0xFF);
                
                // Pass 3: Overwrite with random data
                OverwriteFileRandom(filePath, fileLength);

                // Now delete the file
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Secure delete failed for {File}, using normal delete", filePath);
                // If secure delete fails, fall back to normal delete
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Helper: Overwrite file with specific byte value
        /// </summary>
        private void OverwriteFile(string filePath, long length, byte value)
        {
            // Writes the same byte over exactly length bytes from the start of the file.
            // FileMode.Open neither truncates nor extends the file, so its size stays the same.
            const int bufferSize = 4096;
            byte[] buffer = new byte[bufferSize];
            
            // Fill buffer with the specified byte
            Array.Fill(buffer, value);

            // FileShare.None makes the open fail while another process still has the file open,
            // which makes the caller fall back to a plain delete.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                long remaining = length;
                while (remaining > 0)
                {
                    // Example: a 10,000-byte file is written in chunks of 4096, 4096 and 1808
                    // bytes; a zero-length file writes nothing and is only flushed.
                    int toWrite = (int)Math.Min(bufferSize, remaining);
                    fs.Write(buffer, 0, toWrite);
                    remaining -= toWrite;
                }
                // Passing true also flushes the operating system's buffers to disk before the next
                // pass reopens the file.
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Helper: Overwrite file with random data
        /// </summary>
        private void OverwriteFileRandom(string filePath, long length)
        {
            const int bufferSize = 4096;
            byte[] buffer = new byte[bufferSize];
            // A new System.Random per file; the bytes only have to differ from the earlier passes.
            Random random = new Random();

            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                long remaining = length;
                while (remaining > 0)
                {
                    int toWrite = (int)Math.Min(bufferSize, remaining);
                    // Refilled for every chunk, so the bytes differ from chunk to chunk; only the
                    // first toWrite bytes of the last chunk are used.
                    random.NextBytes(buffer);
                    fs.Write(buffer, 0, toWrite);
                    remaining -= toWrite;
                }
                // Passing true also flushes to disk before the file is deleted.
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Sanitize filename for folder creation
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            // Removes each invalid file name character and joins the remaining parts with
            // underscores.
            var invalidChars = Path.GetInvalidFileNameChars();
            // RemoveEmptyEntries collapses runs of invalid characters into one underscore and
            // drops leading and trailing ones. Example: "a??b" becomes "a_b" and "?x" becomes "x".
            return string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Also true while any folder from SetGameDirectory is still tracked, even after the
        /// process has exited, until CleanupGame clears the list.
        /// </summary>
        public bool IsGameRunning => (_gameProcess != null && !_gameProcess.HasExited) || _allGameDirectories.Count > 0;
        /// <summary>
        /// Null before a game is set up and again after every cleanup.
        /// </summary>
        public string? GameDirectory => _gameDirectory;
        /// <summary>
        /// Counts only folders added through SetGameDirectory, not one created by ExtractGameAsync
        /// alone.
        /// </summary>
        public int TrackedDirectoriesCount => _allGameDirectories.Count;
    }

    /// <summary>
    /// Event args for game exit
    /// </summary>
    public class GameExitedEventArgs : EventArgs
    {
        /// <summary>
        /// -1 when no process was stored when the exit was handled.
        /// </summary>
        public int ExitCode { get; set; }
        /// <summary>
        /// Path captured at exit; the folder has already been deleted when subscribers receive it.
        /// </summary>
        public string? GameDirectory { get; set; }
    }
}
