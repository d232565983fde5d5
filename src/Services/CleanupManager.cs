/*
 * Keeps an in-memory list of downloaded mod files as (mod id, mod name, path) entries and mirrors
 * it to a pipe-delimited manifest in the download directory, so that files recorded in one run can
 * be deleted in a later one. Each change made through TrackFileAsync, TrackFilesAsync,
 * UntrackFileAsync and CleanupOnAppCloseAsync rewrites the whole manifest via SaveManifestAsync,
 * while ClearAllAsync deletes the manifest instead. LoadManifestAsync replaces the list with the
 * manifest's contents and is the only way entries from an earlier run come back, so it has to run
 * before cleanup if those files are to be removed. Failures are logged and returned as false, zero
 * or counts rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Manages file cleanup operations
    /// Tracks downloaded files and handles automatic deletion on app close
    /// </summary>
    public class CleanupManager
    {
        /// <summary>
        /// Full path of the manifest, always named .cleanup_manifest inside the directory given to
        /// the constructor.
        /// </summary>
        private readonly string _downloadTrackingFile;
        /// <summary>
        /// Entries are not deduplicated: tracking the same path twice adds two entries, and cleanup
        /// then counts the second one as already deleted.
        /// </summary>
        private List<(int ModId, string ModName, string FilePath)> _trackedFiles;

        public CleanupManager(string downloadDirectory)
        {
            // The directory is not created here; if it does not exist, later manifest writes throw
            // and SaveManifestAsync returns false.
            _downloadTrackingFile = Path.Combine(downloadDirectory, ".cleanup_manifest");
            _trackedFiles = new List<(int, string, string)>();
        }

        /// <summary>
        /// Track a downloaded file for cleanup
        /// </summary>
        public async Task<bool> TrackFileAsync(int modId, string modName, string filePath)
        {
            try
            {
                Log.Information("[CLEANUP] Tracking file for cleanup");
                Log.Information("[CLEANUP] Mod ID: {ModId}, Mod Name: {ModName}", modId, modName);
                Log.Information("[CLEANUP] File path: {FilePath}", filePath);

                // A missing file is rejected before it enters the list, and the manifest is not
                // rewritten in that case.
                if (!File.Exists(filePath))
                {
                    Log.Warning("[CLEANUP] File not found for tracking: {FilePath}", filePath);
                    return false;
                }

                var fileInfo = new FileInfo(filePath);
                // The size is read only for the log line below and is not stored with the entry.
                long fileSize = fileInfo.Length;

                _trackedFiles.Add((modId, modName, filePath));

                Log.Information("[CLEANUP] ✓ File tracked. Size: {FileSize} bytes", fileSize);
                Log.Information("[CLEANUP] Total tracked files: {Count}", _trackedFiles.Count);

                // Save tracking manifest
                await SaveManifestAsync();
                // The result of SaveManifestAsync is not checked, so true means the entry is in
                // memory even if the manifest write failed.
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Failed to track file: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Track multiple files (for multi-file mods)
        /// </summary>
        public async Task<bool> TrackFilesAsync(int modId, string modName, List<string> filePaths)
        {
            try
            {
                // A null list throws here, and the catch turns that into false.
                Log.Information("[CLEANUP] Tracking {FileCount} files for cleanup", filePaths.Count);
                Log.Information("[CLEANUP] Mod ID: {ModId}, Mod Name: {ModName}", modId, modName);

                // Missing paths are skipped one by one rather than failing the call; the method
                // still rewrites the manifest and returns true even when every path was missing.
                foreach (var filePath in filePaths)
                {
                    if (File.Exists(filePath))
                    {
                        _trackedFiles.Add((modId, modName, filePath));
                        Log.Information("[CLEANUP]   Added: {FilePath}", filePath);
                    }
                    else
                    {
                        Log.Warning("[CLEANUP]   Skipped (not found): {FilePath}", filePath);
                    }
                }

                Log.Information("[CLEANUP] ✓ Files tracked. Total: {Count}", _trackedFiles.Count);

                // Save tracking manifest
                await SaveManifestAsync();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Failed to track files: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Remove file from tracking (called after file deletion)
        /// </summary>
        public async Task<bool> UntrackFileAsync(int modId)
        {
            try
            {
                Log.Information("[CLEANUP] Untracking files for mod ID: {ModId}", modId);

                int before = _trackedFiles.Count;
                // Removes every entry for the mod id, whatever its path, and deletes nothing from
                // disk; an id with no entries removes 0 and still rewrites the manifest and
                // returns true.
                _trackedFiles.RemoveAll(f => f.ModId == modId);
                int after = _trackedFiles.Count;

                // Example: 5 entries, 2 of them for this mod, give before 5, after 3, removed 2.
                var removedCount = before - after;
                Log.Information("[CLEANUP] ✓ Removed {RemovedCount} tracked files", removedCount);

                await SaveManifestAsync();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Failed to untrack file: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Delete all tracked files on app close
        /// </summary>
        public async Task<(int deletedCount, int failedCount, long freedBytes)> CleanupOnAppCloseAsync()
        {
            try
            {
                Log.Information("[CLEANUP] === APPLICATION CLEANUP START ===");
                Log.Information("[CLEANUP] Tracked files: {Count}", _trackedFiles.Count);

                // Returning here skips the manifest save, so an existing manifest on disk is left
                // as it is.
                if (_trackedFiles.Count == 0)
                {
                    Log.Information("[CLEANUP] No tracked files to cleanup");
                    return (0, 0, 0);
                }

                int deletedCount = 0;
                int failedCount = 0;
                long freedBytes = 0;

                // Deletion runs on a thread-pool thread; the three counters are captured locals
                // updated only inside this one lambda.
                await Task.Run(() =>
                {
                    foreach (var (modId, modName, filePath) in _trackedFiles)
                    {
                        try
                        {
                            if (!File.Exists(filePath))
                            {
                                Log.Warning("[CLEANUP] File already deleted: {FilePath}", filePath);
                                // Already-missing files count as deleted but add nothing to
                                // freedBytes.
                                deletedCount++; // Count as deleted even if already gone
                                continue;
                            }

                            var fileInfo = new FileInfo(filePath);
                            // The size has to be read before the delete, because it cannot be read
                            // afterwards; it is added to freedBytes only once the existence check
                            // confirms the file is gone.
                            long fileSize = fileInfo.Length;

                            File.Delete(filePath);

                            // Verify deletion
                            if (!File.Exists(filePath))
                            {
                                Log.Information("[CLEANUP] ✓ Deleted: {FilePath} ({FileSize} bytes)",
                                    filePath, fileSize);
                                deletedCount++;
                                freedBytes += fileSize;
                            }
                            else
                            {
                                // A file that still exists after File.Delete returned is counted
                                // as failed, not deleted.
                                Log.Error("[CLEANUP] Failed to delete (file still exists): {FilePath}", filePath);
                                failedCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("[CLEANUP] Error deleting {FilePath}: {Message}",
                                filePath, ex.Message);
                            // Per-file errors are caught so that one locked or inaccessible file
                            // does not stop the rest of the loop.
                            failedCount++;
                        }
                    }
                });

                Log.Information("[CLEANUP] === CLEANUP RESULTS ===");
                Log.Information("[CLEANUP] Deleted: {DeletedCount}", deletedCount);
                Log.Information("[CLEANUP] Failed: {FailedCount}", failedCount);
                Log.Information("[CLEANUP] Freed space: {FreedBytes} bytes ({FreedMB} MB)",
                    freedBytes, freedBytes / 1048576);
                Log.Information("[CLEANUP] === APPLICATION CLEANUP END ===");

                // Clear tracking
                _trackedFiles.Clear();
                // The list is cleared even when some deletions failed, so failed paths drop out of
                // tracking and the rewritten manifest is empty.
                await SaveManifestAsync();

                return (deletedCount, failedCount, freedBytes);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Application cleanup failed: {Message}", ex.Message);
                // If the outer block throws, the whole list size is reported as failed and the
                // list is left uncleared.
                return (0, _trackedFiles.Count, 0);
            }
        }

        /// <summary>
        /// Load tracking manifest from disk
        /// </summary>
        public async Task<bool> LoadManifestAsync()
        {
            try
            {
                Log.Information("[CLEANUP] Loading cleanup manifest from: {ManifestPath}", _downloadTrackingFile);

                // A missing manifest is not an error: the list is reset to empty and the call
                // succeeds.
                if (!File.Exists(_downloadTrackingFile))
                {
                    Log.Information("[CLEANUP] No existing manifest found");
                    _trackedFiles = new List<(int, string, string)>();
                    return true;
                }

                // The list is replaced, not merged, so entries tracked before this call are
                // dropped.
                _trackedFiles = new List<(int, string, string)>();

                await Task.Run(() =>
                {
                    try
                    {
                        // Simple format: {ModId}|{ModName}|{FilePath}
                        var lines = File.ReadAllLines(_downloadTrackingFile);
                        Log.Information("[CLEANUP] Loading {LineCount} entries from manifest", lines.Length);

                        foreach (var line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line))
                                continue;

                            try
                            {
                                var parts = line.Split('|');
                                // Lines with fewer than three fields or a non-numeric id are
                                // skipped without a warning. A path holds no '|', so the last
                                // field is the path and a '|' in the mod name stays in the name.
                                if (parts.Length >= 3 && int.TryParse(parts[0], out int modId))
                                {
                                    // Example: for 12|My|Mod|C:\mods\a.pak the parts are 12, My,
                                    // Mod and C:\mods\a.pak; the middle range gives the name
                                    // My|Mod and the last part is the path.
                                    string modName = string.Join("|", parts[1..^1]);
                                    string filePath = parts[^1];

                                    _trackedFiles.Add((modId, modName, filePath));
                                    Log.Information("[CLEANUP]   Loaded: {FilePath}", filePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Warning("[CLEANUP] Skipped corrupted entry: {Message}", ex.Message);
                            }
                        }

                        Log.Information("[CLEANUP] ✓ Loaded {Count} tracked files", _trackedFiles.Count);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("[CLEANUP] Error reading manifest: {Message}", ex.Message);
                        // Rethrowing lets the outer catch return false; entries added before the
                        // error stay in the list.
                        throw;
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Failed to load manifest: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Save tracking manifest to disk
        /// </summary>
        private async Task<bool> SaveManifestAsync()
        {
            try
            {
                Log.Information("[CLEANUP] Saving cleanup manifest: {ManifestPath}", _downloadTrackingFile);

                await Task.Run(() =>
                {
                    try
                    {
                        // Simple format: {ModId}|{ModName}|{FilePath}
                        var lines = _trackedFiles
                            .Select(f => $"{f.ModId}|{f.ModName}|{f.FilePath}")
                            .ToList();

                        // The whole manifest is overwritten on each save; an empty list writes an
                        // empty manifest rather than deleting it.
                        File.WriteAllLines(_downloadTrackingFile, lines);
                        Log.Information("[CLEANUP] ✓ Saved {Count} entries to manifest", lines.Count);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("[CLEANUP] Error writing manifest: {Message}", ex.Message);
                        throw;
                    }
                });

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Failed to save manifest: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get list of tracked files
        /// </summary>
        public List<(int ModId, string ModName, string FilePath)> GetTrackedFiles()
        {
            Log.Information("[CLEANUP] Getting tracked files list. Count: {Count}", _trackedFiles.Count);
            // ToList returns a new list, so callers can change it without touching the tracked
            // entries.
            return _trackedFiles.ToList();
        }

        /// <summary>
        /// Get total size of tracked files
        /// </summary>
        public async Task<long> GetTrackedFilesTotalSizeAsync()
        {
            try
            {
                long totalSize = 0;

                await Task.Run(() =>
                {
                    // Files that no longer exist are skipped, so the total covers only files
                    // present at the time of the call.
                    foreach (var (_, _, filePath) in _trackedFiles)
                    {
                        if (File.Exists(filePath))
                        {
                            var fileInfo = new FileInfo(filePath);
                            totalSize += fileInfo.Length;
                        }
                    }
                });

                Log.Information("[CLEANUP] Tracked files total size: {TotalSize} bytes ({TotalMB} MB)",
                    totalSize, totalSize / 1048576);

                return totalSize;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Failed to calculate total size: {Message}", ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Clear all tracking (called after manual cleanup)
        /// </summary>
        public async Task<bool> ClearAllAsync()
        {
            try
            {
                Log.Information("[CLEANUP] Clearing all tracked files");

                // Unlike the other mutators, this deletes the manifest instead of rewriting it and
                // removes no tracked files from disk; with no await in the method, all of this
                // runs synchronously before the returned task completes.
                _trackedFiles.Clear();

                if (File.Exists(_downloadTrackingFile))
                {
                    File.Delete(_downloadTrackingFile);
                    Log.Information("[CLEANUP] ✓ Manifest deleted");
                }

                Log.Information("[CLEANUP] ✓ All tracking cleared");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[CLEANUP] Failed to clear all tracking: {Message}", ex.Message);
                return false;
            }
        }
    }
}
