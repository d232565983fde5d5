/*
 * Unpacks a ZIP archive into a folder and then locates the file to launch inside the result. Each
 * step is logged to Serilog and, when one is supplied, to a DebugLogCollector. ExtractZipAsync
 * sends every entry through GetEntryDestinationPath, which rejects paths that land outside the
 * target folder, and it overwrites files already present. FindExecutableAsync then maps a launch
 * command onto the extracted tree through a chain of fallbacks. The other methods list .exe and
 * .bat files, check that an archive opens, and report its size and entry count. Each public method
 * does its file work inside Task.Run and reports failure as false, null, an empty list or (0, 0)
 * rather than throwing.
 */
namespace BrireVo.Client.Services;

using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Serilog;

/// <summary>
/// Handles ZIP archive extraction and executable discovery
/// Supports large file extraction with intelligent path resolution
/// </summary>
public class ArchiveExtractor
{
    /// <summary>
    /// Optional; when null, LogToAll writes only to Serilog.
    /// </summary>
    private readonly DebugLogCollector? _debugLogCollector;

    public ArchiveExtractor(DebugLogCollector? debugLogCollector = null)
    {
        _debugLogCollector = debugLogCollector;
    }

    /// <summary>
    /// Helper method to log to both file and debug window
    /// </summary>
    private void LogToAll(string message, DebugLogLevel level = DebugLogLevel.Info)
    {
        _debugLogCollector?.AddLog(message, level);
        // A level other than Info, Warning or Error still reaches the collector above but matches
        // no case here, so Serilog does not get it.
        switch (level)
        {
            case DebugLogLevel.Info:
                Serilog.Log.Information(message);
                break;
            case DebugLogLevel.Warning:
                Serilog.Log.Warning(message);
                break;
            case DebugLogLevel.Error:
                Serilog.Log.Error(message);
                break;
        }
    }

    /// <summary>
    /// Resolve a ZIP entry name to a full path inside the extraction folder
    /// </summary>
    internal static string GetEntryDestinationPath(string baseFullPath, string entryName)
    {
        // GetFullPath collapses ".." segments. Under C:\out\, the entry "..\x.txt" resolves to
        // C:\x.txt, fails the prefix test and throws. A rooted entry name makes Combine drop the
        // base and fails the same way. The caller passes a base ending in a separator, so a
        // sibling such as C:\out2 cannot pass the prefix test for C:\out.
        var fullPath = Path.GetFullPath(Path.Combine(baseFullPath, entryName));
        if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"ZIP entry '{entryName}' resolves outside the extraction folder");
        return fullPath;
    }

    /// <summary>
    /// Extract ZIP file to specified folder with progress reporting
    /// </summary>
    public async Task<bool> ExtractZipAsync(string zipFilePath, string extractPath)
    {
        // A single failing entry, including one rejected by the path check, aborts the loop and
        // returns false. Files written before that entry stay on disk.
        try
        {
            LogToAll("[EXTRACT] Starting ZIP extraction", DebugLogLevel.Info);
            LogToAll($"[EXTRACT] ZIP file: {zipFilePath}", DebugLogLevel.Info);
            LogToAll($"[EXTRACT] Extract to: {extractPath}", DebugLogLevel.Info);

            if (!File.Exists(zipFilePath))
            {
                LogToAll($"[EXTRACT] ❌ ZIP file does not exist: {zipFilePath}", DebugLogLevel.Error);
                return false;
            }

            LogToAll($"[EXTRACT] ZIP file exists, size: {new FileInfo(zipFilePath).Length} bytes", DebugLogLevel.Info);

            // Create extraction directory
            if (!Directory.Exists(extractPath))
            {
                // CreateDirectory also creates any missing parent folders of extractPath.
                Directory.CreateDirectory(extractPath);
                LogToAll($"[EXTRACT] Created extraction directory: {extractPath}", DebugLogLevel.Info);
            }

            // Extract on background thread
            await Task.Run(() =>
            {
                using (var archive = ZipFile.OpenRead(zipFilePath))
                {
                    LogToAll($"[EXTRACT] ZIP contains {archive.Entries.Count} entries", DebugLogLevel.Info);

                    // The trailing separator is what GetEntryDestinationPath's prefix comparison
                    // needs to tell C:\out\ apart from C:\out2.
                    var baseFullPath = Path.GetFullPath(extractPath);
                    if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar))
                        baseFullPath += Path.DirectorySeparatorChar;
                    
                    int extractedFiles = 0;
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries have an empty Name because their FullName ends with a
                        // slash.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // Directory
                            Directory.CreateDirectory(GetEntryDestinationPath(baseFullPath, entry.FullName));
                            LogToAll($"[EXTRACT] Created directory: {entry.FullName}", DebugLogLevel.Info);
                        }
                        else
                        {
                            // File
                            var destinationPath = GetEntryDestinationPath(baseFullPath, entry.FullName);
                            var directory = Path.GetDirectoryName(destinationPath);
                            
                            // Archives may list files without separate directory entries, so the
                            // parent folder is created on demand for each file.
                            if (!Directory.Exists(directory))
                                Directory.CreateDirectory(directory!);

                            // overwrite: true replaces files from an earlier extraction into the
                            // same folder instead of throwing.
                            entry.ExtractToFile(destinationPath, overwrite: true);
                            extractedFiles++;

                            // Log progress every 10 files
                            if (extractedFiles % 10 == 0)
                            {
                                LogToAll($"[EXTRACT] Extracted {extractedFiles} files so far...", DebugLogLevel.Info);
                            }
                        }
                    }

                    LogToAll($"[EXTRACT] Total files extracted: {extractedFiles}", DebugLogLevel.Info);
                }
            });

            LogToAll("[EXTRACT] ✓ ZIP extraction completed successfully", DebugLogLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            LogToAll($"[EXTRACT] ❌ ZIP extraction failed: {ex.Message}", DebugLogLevel.Error);
            Serilog.Log.Error(ex, "[EXTRACT] ZIP extraction failed: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Find executable in extracted folder using the launch command
    /// Supports both direct file paths and searching subdirectories
    /// </summary>
    public async Task<string?> FindExecutableAsync(string extractPath, string launchCommand)
    {
        // Tries the direct path, then a recursive filename match (the only one, or the first when
        // the command names no folder), then a file whose parent folder matches. Returns null,
        // never throws, when nothing matches or on error.
        try
        {
            LogToAll($"[EXTRACT] Looking for executable: {launchCommand}", DebugLogLevel.Info);
            LogToAll($"[EXTRACT] Search path: {extractPath}", DebugLogLevel.Info);

            if (!Directory.Exists(extractPath))
            {
                LogToAll($"[EXTRACT] ❌ Extract path does not exist: {extractPath}", DebugLogLevel.Error);
                return null;
            }

            // A blank or whitespace-only command would turn the search below into a search for an
            // empty file name, so it stops here.
            if (string.IsNullOrWhiteSpace(launchCommand))
            {
                LogToAll($"[EXTRACT] ❌ Launch command is empty", DebugLogLevel.Error);
                return null;
            }

            return await Task.Run(() =>
            {
                // Step 1: Normalize the launch command (ensure consistent separators)
                string normalizedCommand = launchCommand.Replace('/', Path.DirectorySeparatorChar);
                // On Windows this turns "bin/app.exe" into "bin\app.exe", so the separator checks
                // in later steps see the folder structure.
                Serilog.Log.Information("[EXTRACT] Normalized command: {NormalizedCommand}", normalizedCommand);

                // Step 2: Try direct path (original behavior)
                string directPath = Path.Combine(extractPath, normalizedCommand);
                // If the command is rooted, Combine ignores extractPath and this tests the
                // command's own path.
                if (File.Exists(directPath))
                {
                    Serilog.Log.Information("[EXTRACT] ✓ Found executable via direct path: {FilePath}", directPath);
                    return directPath;
                }

                Serilog.Log.Information("[EXTRACT] Direct path not found: {DirectPath}", directPath);

                // Step 3: Extract just the filename and search recursively
                string targetFileName = Path.GetFileName(normalizedCommand);
                Serilog.Log.Information("[EXTRACT] Searching recursively for filename: {FileName}", targetFileName);

                try
                {
                    // The file name is used as a search pattern, so any * or ? in it acts as a
                    // wildcard. Match order is not guaranteed, so when several files share the
                    // name and the command names their folder, step 4 chooses among them.
                    var foundFiles = Directory.GetFiles(extractPath, targetFileName, SearchOption.AllDirectories);
                    
                    // With the command "app.exe" and three matches, the first match is returned.
                    // With "bin\app.exe" and three matches, the search moves on to the folder
                    // check below. With no matches, control also moves on; a command without a
                    // separator then ends at null.
                    if (foundFiles.Length == 1 || (foundFiles.Length > 1 && !normalizedCommand.Contains(Path.DirectorySeparatorChar)))
                    {
                        Serilog.Log.Information("[EXTRACT] ✓ Found {FileCount} match(es) via recursive search", foundFiles.Length);
                        foreach (var file in foundFiles)
                        {
                            Serilog.Log.Information("[EXTRACT]   - {FilePath}", file);
                        }
                        
                        // Use the first match
                        var selectedFile = foundFiles[0];
                        Serilog.Log.Information("[EXTRACT] ✓ Using: {FilePath}", selectedFile);
                        return selectedFile;
                    }
                }
                catch (Exception ex)
                {
                    // A failed search, for example an unreadable subfolder, is only logged, and
                    // the folder-based step still runs.
                    Serilog.Log.Error("[EXTRACT] Recursive search failed: {Message}", ex.Message);
                }

                // Step 4: Try searching in likely subdirectories based on command structure
                // For commands like "folder/file.exe", search within "folder" subdirectories
                if (normalizedCommand.Contains(Path.DirectorySeparatorChar))
                {
                    var parts = normalizedCommand.Split(Path.DirectorySeparatorChar);
                    if (parts.Length >= 2)
                    {
                        // For "a\b\c.exe", folderName is "b" and fileName is "c.exe". Only the
                        // immediate parent folder is compared, so "a" plays no part.
                        var folderName = parts[parts.Length - 2];  // Second-to-last part is the folder
                        var fileName = parts[parts.Length - 1];     // Last part is the file

                        Serilog.Log.Information("[EXTRACT] Searching for folder '{Folder}' containing '{File}'", folderName, fileName);

                        try
                        {
                            // Repeats the recursive search from the previous step with the same
                            // name, then filters the results by the name of each file's parent
                            // folder.
                            var allFiles = Directory.GetFiles(extractPath, fileName, SearchOption.AllDirectories);
                            
                            foreach (var file in allFiles)
                            {
                                var parentDir = Path.GetFileName(Path.GetDirectoryName(file));
                                // The comparison ignores case. When no match sits in a folder of
                                // that name, the method returns null, even if the previous step
                                // found several candidates.
                                if (parentDir.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                                {
                                    Serilog.Log.Information("[EXTRACT] ✓ Found executable in correct folder: {FilePath}", file);
                                    return file;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error("[EXTRACT] Folder-based search failed: {Message}", ex.Message);
                        }
                    }
                }

                // Step 5: Nothing found - report and give up
                Serilog.Log.Warning("[EXTRACT] ⚠️ Executable not found after trying all search strategies");
                Serilog.Log.Warning("[EXTRACT] Original command: {LaunchCommand}", launchCommand);
                Serilog.Log.Warning("[EXTRACT] Normalized command: {NormalizedCommand}", normalizedCommand);
                return null;
            });
        }
        catch (Exception ex)
        {
            // Catches failures outside the inner tries, such as an exception thrown by a logging
            // call, so callers still get null rather than an exception.
            Serilog.Log.Error(ex, "[EXTRACT] Failed to find executable: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Get all executables in the extracted folder for selection
    /// </summary>
    public async Task<List<string>> GetExecutablesAsync(string extractPath)
    {
        try
        {
            Serilog.Log.Information("[EXTRACT] Scanning for executables in: {ExtractPath}", extractPath);

            if (!Directory.Exists(extractPath))
            {
                Serilog.Log.Error("[EXTRACT] Path does not exist: {ExtractPath}", extractPath);
                return new List<string>();
            }

            return await Task.Run(() =>
            {
                // All .exe results come before all .bat results. Paths are returned as GetFiles
                // builds them, prefixed with extractPath, not relative.
                var exeFiles = Directory.GetFiles(extractPath, "*.exe", SearchOption.AllDirectories).ToList();
                var batFiles = Directory.GetFiles(extractPath, "*.bat", SearchOption.AllDirectories).ToList();

                var allExecutables = exeFiles.Concat(batFiles).ToList();
                Serilog.Log.Information("[EXTRACT] Found {ExecutableCount} executables", allExecutables.Count);

                foreach (var exe in allExecutables)
                {
                    // The relative form is used only for the log line; the list keeps the longer
                    // paths.
                    var relativePath = Path.GetRelativePath(extractPath, exe);
                    Serilog.Log.Information("[EXTRACT]   - {ExecutableName}", relativePath);
                }

                return allExecutables;
            });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[EXTRACT] Failed to get executables: {Message}", ex.Message);
            return new List<string>();
        }
    }

    /// <summary>
    /// Validate ZIP file integrity
    /// </summary>
    public async Task<bool> ValidateZipAsync(string zipFilePath)
    {
        try
        {
            LogToAll($"[EXTRACT] Validating ZIP file: {zipFilePath}", DebugLogLevel.Info);

            if (!File.Exists(zipFilePath))
            {
                LogToAll($"[EXTRACT] ❌ ZIP file not found: {zipFilePath}", DebugLogLevel.Error);
                return false;
            }

            return await Task.Run(() =>
            {
                try
                {
                    // Opening reads the archive's central directory without decompressing entry
                    // data, so this checks structure, not the contents of each file.
                    using (var archive = ZipFile.OpenRead(zipFilePath))
                    {
                        var entryCount = archive.Entries.Count;
                        LogToAll($"[EXTRACT] ✓ ZIP is valid, contains {entryCount} entries", DebugLogLevel.Info);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // A file that exists but is not a ZIP makes OpenRead throw, which lands here
                    // and yields false.
                    LogToAll($"[EXTRACT] ❌ ZIP validation failed: {ex.Message}", DebugLogLevel.Error);
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            LogToAll($"[EXTRACT] ❌ ZIP validation error: {ex.Message}", DebugLogLevel.Error);
            Serilog.Log.Error(ex, "[EXTRACT] ZIP validation error: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Get ZIP file size and entry count
    /// </summary>
    public async Task<(long fileSize, int entryCount)> GetZipInfoAsync(string zipFilePath)
    {
        try
        {
            // A missing file gives the same (0, 0) as a failure, so callers cannot tell the two
            // apart from the result.
            if (!File.Exists(zipFilePath))
                return (0, 0);

            var result = await Task.Run(() =>
            {
                var fileInfo = new FileInfo(zipFilePath);
                using (var archive = ZipFile.OpenRead(zipFilePath))
                {
                    // Tuple element names are inferred as Length and Count, which the log line
                    // below reads.
                    return (fileInfo.Length, archive.Entries.Count);
                }
            });

            Serilog.Log.Information("[EXTRACT] ZIP info - Size: {FileSize} bytes, Entries: {EntryCount}", result.Length, result.Count);
            return result;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[EXTRACT] Failed to get ZIP info: {Message}", ex.Message);
            return (0, 0);
        }
    }
}
