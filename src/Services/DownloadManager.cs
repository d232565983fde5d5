/*
 * Downloads a mod from the backend, saves it into a chosen folder, then keeps it as is, extracts
 * it into a new time-stamped folder, or extracts it into a folder under C:\, depending on the mod
 * type that ModService reports. StartDownloadAsync checks the target folder for TYPE_1 mods and
 * registers a DownloadTask in a concurrent table keyed by mod id. It then hands the work to a
 * background task. That task streams the body to a temp file with retries, checks an optional
 * SHA-256 header, handles the archive, reports the download to the backend and removes the table
 * entry. Outcomes reach callers only through the progress, completion and error events.
 * CancelDownload, GetProgress and GetActiveDownloads read the same table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrireVo.Core.Models;
using Serilog;
using Path = System.IO.Path;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// One instance owns one HttpClient and one table of running downloads, so every caller should
    /// share the same instance for the one-download-per-mod rule to hold.
    /// </summary>
    public class DownloadManager
    {
        /// <summary>
        /// Called twice per download: once in StartDownloadAsync for the folder check and again in
        /// the background task for type and launch command. The two reads are separate calls, so
        /// they can disagree if the backend data changes in between.
        /// </summary>
        private readonly ModService _modService;
        /// <summary>
        /// Supplies the bearer token at the start of every download attempt and posts the download
        /// log after success. The file body itself is fetched through _httpClient, not through this
        /// client.
        /// </summary>
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Keyed by mod id. An entry exists from the TryAdd in StartDownloadAsync until the
        /// background task ends, whether it succeeds or fails. Its presence is what blocks a second
        /// download of the same mod.
        /// </summary>
        private readonly ConcurrentDictionary<int, DownloadTask> _activeTasks;
        /// <summary>
        /// Used when no custom path is passed to StartDownloadAsync. The constructor creates it if
        /// it is missing.
        /// </summary>
        private readonly string _downloadDirectory;
        /// <summary>
        /// Combined with each endpoint through Uri resolution. Because endpoints start with '/',
        /// any path inside this base is replaced and only scheme, host and port survive.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// A single client is reused for every download attempt of every mod.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Optional. When null, LogToAll skips it and each ArchiveExtractor is built with null.
        /// </summary>
        private readonly DebugLogCollector _debugLogCollector;

        /// <summary>
        /// All three events are raised on the background thread that runs the download, not on the
        /// caller's thread, so handlers that touch WPF controls must marshal to the UI thread
        /// themselves. Progress fires once for every chunk written.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> OnDownloadProgress;
        public event EventHandler<DownloadCompletedEventArgs> OnDownloadCompleted;
        public event EventHandler<DownloadErrorEventArgs> OnDownloadError;

        /// <summary>
        /// Per-download state shared by StartDownloadAsync, the background worker and the query
        /// methods. The worker writes its fields without locking while GetProgress may read them.
        /// </summary>
        internal class DownloadTask
        {
            public int ModId { get; set; }
            public string ModName { get; set; }
            public DownloadStatus Status { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime? EndTime { get; set; }
            /// <summary>
            /// Holds the saved file for TYPE_1, the time-stamped extraction folder for TYPE_2, or
            /// the C:\ install folder for TYPE_3. It is reported as FilePath in the completion
            /// event.
            /// </summary>
            public string OutputFilePath { get; set; }
            public string DownloadPath { get; set; }
            /// <summary>
            /// Created per task and cancelled by CancelDownload. The token is checked only inside
            /// the write loop of DownloadFileWithRetryAsync.
            /// </summary>
            public CancellationTokenSource CancellationTokenSource { get; set; }
            public string ModType { get; set; }
            public string LaunchCommand { get; set; }
            /// <summary>
            /// Replaced with a new list at the start of the worker. TYPE_1 adds the saved file,
            /// TYPE_2 adds every extracted file, and TYPE_3 adds nothing.
            /// </summary>
            public System.Collections.Generic.List<string> DownloadedFiles { get; set; }
        }

        /// <summary>
        /// Only modService, apiClient and downloadDirectory are required. A null baseUrl falls back
        /// to a built-in default.
        /// </summary>
        public DownloadManager(ModService modService, ApiClient apiClient, string downloadDirectory, DebugLogCollector debugLogCollector = null, string baseUrl = null)
        {
            _modService = modService;
            _apiClient = apiClient;
            _downloadDirectory = downloadDirectory;
            _baseUrl = baseUrl ?? "https://203.0.113.10:3000";
            _activeTasks = new ConcurrentDictionary<int, DownloadTask>();
            _httpClient = new HttpClient();
            _debugLogCollector = debugLogCollector;

            // CreateDirectory also creates any missing parent folders. The Exists check only
            // decides whether the creation gets logged.
            if (!Directory.Exists(_downloadDirectory))
            {
                Directory.CreateDirectory(_downloadDirectory);
                Log.Information("Created download directory: {Directory}", _downloadDirectory);
            }
        }

        /// <summary>
        /// Sends one message to the console, to Serilog and, when a collector was given, to the
        /// debug collector. Any level other than Error or Warning is logged by Serilog as
        /// Information. The already-interpolated text is passed to Serilog as its template, so it
        /// carries no structured properties.
        /// </summary>
        private void LogToAll(string message, DebugLogLevel level = DebugLogLevel.Info)
        {
            Console.WriteLine(message);
            
            if (level == DebugLogLevel.Error)
                Log.Error(message);
            else if (level == DebugLogLevel.Warning)
                Log.Warning(message);
            else
                Log.Information(message);
            
            _debugLogCollector?.AddLog(message, level);
        }

        /// <summary>
        /// Returns true as soon as the work is queued, not when the file is on disk. It returns
        /// false when the mod is already active, when the TYPE_1 folder check fails, or when any
        /// exception occurs before queuing; only that last case also raises OnDownloadError. The
        /// final result arrives later through the events.
        /// </summary>
        public async Task<bool> StartDownloadAsync(int modId, string modName, string customDownloadPath = null)
        {
            try
            {
                LogToAll($"[DOWNLOAD] === START DOWNLOAD: Mod {modId} - {modName} ===", DebugLogLevel.Info);
                Log.Information("Starting download for mod {ModId}: {ModName}", modId, modName);

                // Early exit that avoids a network call for a mod already in the table. Two
                // concurrent callers can both pass this check, so the TryAdd further down is what
                // decides.
                if (_activeTasks.ContainsKey(modId))
                {
                    Log.Warning("Mod {ModId} is already being downloaded", modId);
                    return false;
                }

                // Fetch mod details to determine ModType for directory validation
                ModDetails modDetails = await _modService.GetModByIdAsync(modId);
                
                // TYPE_1 directory validation: Prevent downloading wrong mods to wrong game folders
                if (modDetails != null && modDetails.ModType == "TYPE_1" && !string.IsNullOrEmpty(customDownloadPath))
                {
                    // Trims trailing separators before taking the last segment. For example,
                    // "C:\Games\Foo\" becomes "C:\Games\Foo" and yields "Foo". Without the trim,
                    // GetFileName returns an empty string for a path ending in a separator, and
                    // the comparison would always fail.
                    string folderName = Path.GetFileName(customDownloadPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    LogToAll($"[DOWNLOAD] TYPE_1 Dizin Doğrulama: gameName='{modDetails.GameName}', downloadPath='{customDownloadPath}', folderName='{folderName}'", DebugLogLevel.Info);
                    
                    // The comparison ignores case, so "foo" matches a GameName of "Foo". The check
                    // runs only when details were fetched, the type is TYPE_1 and a custom path
                    // was given; the default directory is never checked.
                    if (!folderName.Equals(modDetails.GameName, StringComparison.OrdinalIgnoreCase))
                    {
                        string errorMessage = $"INDIRME ENGELLENDI!\n\n" +
                                            $"Secilen dizin hatali: {folderName}\n" +
                                            $"Olmasi gereken: {modDetails.GameName}\n\n" +
                                            $"Lutfen dogru oyun dizinini secin.";
                        
                        LogToAll($"[DOWNLOAD] ❌ TYPE_1 dizin doğrulaması BAŞARISIZ! {folderName} != {modDetails.GameName}", DebugLogLevel.Error);
                        Log.Error("[DOWNLOAD] TYPE_1 directory validation FAILED: {FolderName} != {GameName}", folderName, modDetails.GameName);
                        
                        // Shows a blocking modal dialog from inside this async method and returns
                        // false after it is dismissed. No OnDownloadError is raised for this case,
                        // so the dialog is the only signal the user gets.
                        System.Windows.MessageBox.Show(errorMessage, "Gecersiz Dizin - Indirme Engellendi", MessageBoxButton.OK, MessageBoxImage.Error);
                        
                        return false;
                    }
                    else
                    {
                        LogToAll($"[DOWNLOAD] ✓ TYPE_1 dizin doğrulaması BAŞARILI: {folderName} == {modDetails.GameName}", DebugLogLevel.Info);
                        Log.Information("[DOWNLOAD] TYPE_1 directory validation PASSED: {FolderName} == {GameName}", folderName, modDetails.GameName);
                    }
                }

                // Only a null custom path falls back to the default folder. An empty string is
                // used as given, so CreateDirectory throws and the catch below reports it through
                // OnDownloadError.
                var downloadPath = customDownloadPath ?? _downloadDirectory;
                
                if (!Directory.Exists(downloadPath))
                {
                    Directory.CreateDirectory(downloadPath);
                }

                // Status starts as Downloading, so GetProgress reports an active download even
                // before the background task begins. StartTime is the base for both ElapsedTime
                // and the completion Duration.
                var downloadTask = new DownloadTask
                {
                    ModId = modId,
                    ModName = modName,
                    Status = DownloadStatus.Downloading,
                    StartTime = DateTime.Now,
                    CancellationTokenSource = new CancellationTokenSource(),
                    DownloadPath = downloadPath
                };

                // TryAdd is atomic. A caller that loses a race with another start for the same mod
                // gets false here, and the CancellationTokenSource built above is simply dropped.
                if (!_activeTasks.TryAdd(modId, downloadTask))
                {
                    Log.Warning("Mod {ModId} is already being downloaded", modId);
                    return false;
                }

                // Fire-and-forget: the discarded task is never awaited. The worker wraps its whole
                // body in a catch that reports failures through OnDownloadError and removes the
                // table entry.
                _ = Task.Run(() => DownloadSingleFileAsync(downloadTask));

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error starting download for mod {ModId}", modId);
                // Reached only for exceptions thrown before the task was queued, such as a failed
                // details fetch or a directory that cannot be created. The table usually has no
                // entry for the mod at this point.
                OnDownloadError?.Invoke(this, new DownloadErrorEventArgs
                {
                    ModId = modId,
                    Error = ex.Message
                });
                return false;
            }
        }

        /// <summary>
        /// Runs the whole pipeline for one task: details, download, type detection, save, hash
        /// check, type-specific handling, temp cleanup, backend log, completion event. Any
        /// exception jumps to the single catch, which sets Failed, raises OnDownloadError and
        /// removes the entry. Files already written (temp file, saved archive, extracted folders)
        /// are left on disk in that case.
        /// </summary>
        private async Task DownloadSingleFileAsync(DownloadTask task)
        {
            try
            {
                Log.Information("[DOWNLOAD] Starting download for {ModName}", task.ModName);
                
                task.Status = DownloadStatus.Downloading;
                
                Log.Information("[DOWNLOAD] Step 1: Downloading mod file from backend");
                
                Log.Information("[DOWNLOAD] Using GET /api/mods/{ModId}/download endpoint", task.ModId);
                
                // STEP 0: Fetch mod details to get ModType
                LogToAll("[DOWNLOAD] Fetching mod details from API...", DebugLogLevel.Info);
                // A second, independent details fetch. If it returns null, the download proceeds
                // with TYPE_1 and an empty launch command, so the file is only saved.
                ModDetails modDetails = await _modService.GetModByIdAsync(task.ModId);
                // Any ModType other than TYPE_2 or TYPE_3, including null or an unknown string,
                // ends in the final else branch and is treated as TYPE_1.
                string modType = "TYPE_1";  // Default
                string launchCommand = "";
                
                if (modDetails != null)
                {
                    modType = modDetails.ModType ?? "TYPE_1";
                    launchCommand = modDetails.LaunchCommand ?? "";
                    LogToAll($"[DOWNLOAD] ✓ Mod details fetched: Type={modType}, LaunchCommand={launchCommand}", DebugLogLevel.Info);
                }
                else
                {
                    LogToAll("[DOWNLOAD] ⚠️ Failed to fetch mod details, using defaults", DebugLogLevel.Warning);
                }
                
                // Store in task for cleanup logic
                task.ModType = modType;
                task.LaunchCommand = launchCommand;
                task.DownloadedFiles = new List<string>(); // Initialize file tracking
                
                LogToAll($"[DOWNLOAD] Task ModType set to: {task.ModType}", DebugLogLevel.Info);

                Log.Information("[DOWNLOAD] Step 2: Downloading file");
                
                // Download file directly to disk (no memory stream issues)
                // Use %TEMP% for the temporary download
                string tempDownloadFile = Path.Combine(Path.GetTempPath(), $"mod_{task.ModId}.enc");
                // The temp name depends only on the mod id; mod 42, for example, uses "mod_42.enc"
                // in the user's temp folder. Because the table allows one active download per mod,
                // no two running downloads share this file.
                string endpoint = $"/api/mods/{task.ModId}/download";
                // Makes up to three attempts. It returns the size measured on disk, together with
                // the first value of each non-content response header, which is where X-File-Hash
                // is looked up.
                var (fileSize, responseHeaders) = await DownloadFileWithRetryAsync(endpoint, tempDownloadFile, task, maxRetries: 3);
                
                // A zero-byte body counts as a failed download. Exceptions from the retry method
                // skip this check and go straight to the catch.
                if (fileSize == 0)
                {
                    throw new Exception("Failed to download file");
                }

                Log.Information("[DOWNLOAD] File downloaded: {Size} bytes", fileSize);
                
                Log.Information("[DOWNLOAD] Step 3: Extracting response metadata");
                
                // Extract file info from response headers (if provided)
                string fileHash = responseHeaders?.ContainsKey("X-File-Hash") == true ? responseHeaders["X-File-Hash"] : null;
                Log.Information("[DOWNLOAD] File hash provided: {HasHash}", !string.IsNullOrEmpty(fileHash));
                
                Log.Information("[DOWNLOAD] Step 4: Saving file");
                
                // Read temp file to detect actual file type
                string fileExtension = ".zip";  // Default
                // The four-byte signature check only picks the extension of the saved copy. The
                // TYPE_2 and TYPE_3 branches validate the file as ZIP regardless of the extension
                // chosen here.
                try
                {
                    using (var fs = File.OpenRead(tempDownloadFile))
                    {
                        byte[] header = new byte[4];
                        // For a file shorter than four bytes, the unread header bytes stay zero.
                        // That matches neither signature, so the .zip default is kept.
                        fs.Read(header, 0, 4);
                        
                        // Check magic bytes (file signatures)
                        if (header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04)
                        {
                            fileExtension = ".zip";
                            Log.Information("[DOWNLOAD] Detected file type: ZIP");
                        }
                        else if (header[0] == 0x52 && header[1] == 0x61 && header[2] == 0x72 && header[3] == 0x21)
                        {
                            fileExtension = ".rar";
                            Log.Information("[DOWNLOAD] Detected file type: RAR");
                        }
                        else
                        {
                            Log.Warning("[DOWNLOAD] Unknown file type, using .zip as default");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[DOWNLOAD] Could not detect file type, using .zip");
                }
                
                // The saved name is ModName plus the detected extension inside the task's download
                // path, for example "Foo" with ".zip" giving "Foo.zip" there. An existing file
                // with that name is overwritten. Copying rather than moving keeps the temp file
                // until the cleanup step.
                string savedFile = Path.Combine(task.DownloadPath, $"{task.ModName}{fileExtension}");
                Log.Information("[DOWNLOAD] Saving downloaded file directly to: {Path}", savedFile);

                File.Copy(tempDownloadFile, savedFile, overwrite: true);
                Log.Information("[DOWNLOAD] ✓ File saved successfully");
                
                Log.Information("[DOWNLOAD] Step 5: Validating file hash");
                
                // When the server sent no X-File-Hash header, the whole integrity check is skipped
                // and the file is accepted as downloaded.
                if (!string.IsNullOrEmpty(fileHash))
                {
                    // The hash is computed over the saved copy. CalculateSHA256 yields lowercase
                    // hex and the comparison ignores case, so an uppercase header value also
                    // matches. On a mismatch the saved file stays on disk and the exception takes
                    // the failure path.
                    string calculatedHash = CalculateSHA256(savedFile);
                    
                    if (!calculatedHash.Equals(fileHash, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception($"File hash mismatch! Expected: {fileHash}, Got: {calculatedHash}");
                    }
                    
                    Log.Information("[DOWNLOAD] ✓ File hash validated successfully");
                }

                // STEP 6: Handle different mod types based on ModType
                LogToAll($"[DOWNLOAD] Step 6: Handling mod type-specific operations", DebugLogLevel.Info);
                LogToAll($"[DOWNLOAD] Mod Type: {task.ModType}", DebugLogLevel.Info);
                Log.Information("[DOWNLOAD] Step 6: Handling mod type-specific operations");
                Log.Information("[DOWNLOAD] Mod Type: {ModType}", task.ModType);

                // TYPE_2: validate as ZIP, extract into a new sibling folder, optionally look for
                // the executable, then track every extracted file. The saved archive is deleted
                // later, in the cleanup step.
                if (task.ModType == "TYPE_2")
                {
                    // TYPE_2: ZIP Archive - Extract to created directory
                    LogToAll($"[DOWNLOAD] TYPE_2 detected - extracting portable game...", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] TYPE_2 detected - extracting portable game...");
                    LogToAll($"[DOWNLOAD] Downloaded file: {savedFile}", DebugLogLevel.Info);
                    LogToAll($"[DOWNLOAD] File exists: {File.Exists(savedFile)}", DebugLogLevel.Info);
                    if (File.Exists(savedFile))
                    {
                        var fi = new FileInfo(savedFile);
                        LogToAll($"[DOWNLOAD] File size: {fi.Length} bytes", DebugLogLevel.Info);
                    }

                    // A fresh extractor is made for each download and shares the same debug
                    // collector as this manager.
                    ArchiveExtractor archiveExtractor = new ArchiveExtractor(_debugLogCollector);
                    
                    // Validate ZIP file
                    LogToAll($"[DOWNLOAD] Validating ZIP file...", DebugLogLevel.Info);
                    if (!await archiveExtractor.ValidateZipAsync(savedFile))
                    {
                        LogToAll($"[DOWNLOAD] ❌ ZIP validation failed!", DebugLogLevel.Error);
                        throw new Exception("Downloaded file is not a valid ZIP archive");
                    }
                    LogToAll($"[DOWNLOAD] ✓ ZIP validation passed", DebugLogLevel.Info);

                    // Create extraction directory with timestamp
                    var extractTimestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    // The folder name is ModName, an underscore and the local time to the second.
                    // Repeated downloads of a mod therefore land in new folders, unless two
                    // extractions start within the same second; that is the only case the delete
                    // below handles.
                    var extractPath = Path.Combine(task.DownloadPath, $"{task.ModName}_{extractTimestamp}");
                    LogToAll($"[DOWNLOAD] Extract path: {extractPath}", DebugLogLevel.Info);

                    // If directory exists from previous run, delete it first
                    if (Directory.Exists(extractPath))
                    {
                        LogToAll($"[DOWNLOAD] ⚠️ Extract path already exists, deleting: {extractPath}", DebugLogLevel.Warning);
                        Directory.Delete(extractPath, recursive: true);
                    }

                    Directory.CreateDirectory(extractPath);

                    // Extract ZIP to directory
                    LogToAll($"[DOWNLOAD] Starting ZIP extraction...", DebugLogLevel.Info);
                    if (!await archiveExtractor.ExtractZipAsync(savedFile, extractPath))
                    {
                        LogToAll($"[DOWNLOAD] ❌ ZIP extraction failed!", DebugLogLevel.Error);
                        throw new Exception("Failed to extract game archive");
                    }

                    LogToAll($"[DOWNLOAD] ✓ Game extracted to: {extractPath}", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] ✓ Game extracted to: {ExtractPath}", extractPath);

                    // Update output path to extracted directory
                    task.OutputFilePath = extractPath;

                    LogToAll($"[DOWNLOAD] ✓ Game extracted to directory: {extractPath}", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] ✓ TYPE_2 game extracted to: {ExtractPath}", extractPath);

                    // Verify executable exists
                    if (!string.IsNullOrEmpty(task.LaunchCommand))
                    {
                        LogToAll($"[DOWNLOAD] Launch command: {task.LaunchCommand}", DebugLogLevel.Info);
                        // The executable lookup result is only logged. A missing executable does
                        // not fail the download.
                        var executablePath = await archiveExtractor.FindExecutableAsync(extractPath, task.LaunchCommand);
                        
                        if (!string.IsNullOrEmpty(executablePath))
                        {
                            LogToAll($"[DOWNLOAD] ✓ Verified executable exists: {executablePath}", DebugLogLevel.Info);
                            Log.Information("[DOWNLOAD] ✓ Verified executable: {ExecutablePath}", executablePath);
                        }
                        else
                        {
                            LogToAll($"[DOWNLOAD] ⚠️ Could not find executable: {task.LaunchCommand}", DebugLogLevel.Warning);
                            Log.Warning("[DOWNLOAD] ⚠️ Could not find executable: {LaunchCommand}", task.LaunchCommand);
                        }
                    }
                    
                    // Track all extracted files for cleanup (so cleanup actually happens)
                    LogToAll($"[DOWNLOAD] Tracking extracted files...", DebugLogLevel.Info);
                    // Lists every file below the extraction folder, recursively, with full paths.
                    // The archive itself is not added because it is deleted in the cleanup step.
                    var allExtractedFiles = Directory.GetFiles(extractPath, "*", SearchOption.AllDirectories);
                    task.DownloadedFiles.AddRange(allExtractedFiles);
                    LogToAll($"[DOWNLOAD] Tracked {allExtractedFiles.Length} extracted files", DebugLogLevel.Info);
                }
                else if (task.ModType == "TYPE_3")
                {
                    // TYPE_3: Large Game with C:\ Drive Installation + Folder Renaming DRM
                    LogToAll($"[DOWNLOAD] TYPE_3 detected - installing large game...", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] TYPE_3 detected - installing large game to C:\\ drive");

                    // Determine install path based on mod's game name
                    string gameName = modDetails?.GameName ?? task.ModName;
                    // Path.Combine("C:\\", "Foo") gives "C:\Foo". The name comes from GameName, or
                    // from ModName when the details fetch returned null.
                    string installPath = Path.Combine("C:\\", gameName);
                    LogToAll($"[DOWNLOAD] TYPE_3 Install path: {installPath}", DebugLogLevel.Info);

                    ArchiveExtractor archiveExtractor = new ArchiveExtractor(_debugLogCollector);
                    
                    // Validate ZIP file
                    LogToAll($"[DOWNLOAD] Validating ZIP file...", DebugLogLevel.Info);
                    if (!await archiveExtractor.ValidateZipAsync(savedFile))
                    {
                        LogToAll($"[DOWNLOAD] ❌ ZIP validation failed!", DebugLogLevel.Error);
                        throw new Exception("Downloaded file is not a valid ZIP archive");
                    }
                    LogToAll($"[DOWNLOAD] ✓ ZIP validation passed", DebugLogLevel.Info);

                    // Ensure install directory exists
                    if (!Directory.Exists(installPath))
                    {
                        // An existing install folder is reused without clearing, unlike TYPE_2,
                        // which deletes a same-named folder before extracting.
                        Directory.CreateDirectory(installPath);
                        LogToAll($"[DOWNLOAD] Created TYPE_3 directory: {installPath}", DebugLogLevel.Info);
                    }

                    // Extract ZIP to C:\<GameName> (NO timestamp, simple directory)
                    LogToAll($"[DOWNLOAD] Starting ZIP extraction for TYPE_3...", DebugLogLevel.Info);
                    // Extracts into the fixed install folder rather than a time-stamped one, so
                    // repeated installs of a game target the same path.
                    if (!await archiveExtractor.ExtractZipAsync(savedFile, installPath))
                    {
                        LogToAll($"[DOWNLOAD] ❌ ZIP extraction failed!", DebugLogLevel.Error);
                        throw new Exception("Failed to extract game archive");
                    }

                    LogToAll($"[DOWNLOAD] ✓ TYPE_3 Game installed to: {installPath}", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] ✓ TYPE_3 game installed to: {InstallPath}", installPath);

                    // Update output path to installed directory
                    task.OutputFilePath = installPath;

                    // Verify executable exists
                    if (!string.IsNullOrEmpty(task.LaunchCommand))
                    {
                        var executablePath = await archiveExtractor.FindExecutableAsync(installPath, task.LaunchCommand);
                        
                        if (!string.IsNullOrEmpty(executablePath))
                        {
                            LogToAll($"[DOWNLOAD] ✓ Verified executable exists: {executablePath}", DebugLogLevel.Info);
                        }
                        else
                        {
                            LogToAll($"[DOWNLOAD] ⚠️ Could not find executable: {task.LaunchCommand}", DebugLogLevel.Warning);
                        }
                    }

                    // DO NOT track files for cleanup - folder renaming DRM manages it
                    LogToAll($"[DOWNLOAD] TYPE_3: Files not tracked for cleanup (folder renaming DRM)", DebugLogLevel.Info);
                }
                else
                {
                    // TYPE_1: EXE/Setup - Just save file
                    Log.Information("[DOWNLOAD] TYPE_1 detected - tracking for cleanup on app close");
                    // TYPE_1 keeps the saved archive as the final output, and it is the only
                    // tracked file for that type.
                    task.OutputFilePath = savedFile;
                    
                    // Track downloaded file for cleanup (TYPE_1 only)
                    task.DownloadedFiles.Add(savedFile);
                }

                Log.Information("[DOWNLOAD] Step 7: Cleaning up temporary files");
                
                // Always delete the temporary download; keep the saved file only for TYPE_1
                if (System.IO.File.Exists(tempDownloadFile))
                {
                    // The temp file is removed for every type once processing succeeds. On failure
                    // this line is not reached; the leftover is deleted by the next download
                    // attempt for the same mod before it writes.
                    File.Delete(tempDownloadFile);
                    Log.Information("[DOWNLOAD] ✓ Temporary encrypted file deleted");
                }
                
                // Must stay after extraction: TYPE_2 and TYPE_3 delete the saved archive here, so
                // they leave only the extracted folder behind.
                if (task.ModType == "TYPE_2" || task.ModType == "TYPE_3")
                {
                    // Delete the saved zip for TYPE_2 and TYPE_3 (files are extracted)
                    if (System.IO.File.Exists(savedFile))
                    {
                        File.Delete(savedFile);
                        Log.Information("[DOWNLOAD] ✓ Temporary ZIP file deleted");
                    }
                }

                // Completed is set before the backend call and before the event, so a GetProgress
                // call made from a completion handler sees Completed.
                task.Status = DownloadStatus.Completed;
                task.EndTime = DateTime.Now;
                
                Log.Information("[DOWNLOAD] Step 8: Logging download to backend");
                // The backend log has its own try, so a failed log cannot reach the outer catch
                // and turn a finished download into an error event.
                try
                {
                    // Backend endpoint: POST /api/download/log/:modId
                    // Logs the successful download (no response data)
                    var response = await _apiClient.PostAsync<object>($"/api/download/log/{task.ModId}", new { fileSize });
                    
                    // The request body is an anonymous object carrying only the downloaded size.
                    // Neither a failed response nor an exception here changes the download's
                    // outcome.
                    if (response.Success)
                    {
                        Log.Information("[DOWNLOAD] ✓ Download logged successfully");
                    }
                    else
                    {
                        Log.Warning("[DOWNLOAD] ⚠️ Failed to log download: {Error}", response.Error);
                        // Don't throw - download still succeeded even if logging failed
                    }
                }
                catch (Exception logEx)
                {
                    Log.Error(logEx, "[DOWNLOAD] Error logging download to backend");
                    // Don't throw - download still succeeded even if logging failed
                }
                
                Log.Information("[DOWNLOAD] ✓ Download completed successfully: {FilePath}", task.OutputFilePath);

                // The event fires while the entry is still in the table, so a handler that calls
                // StartDownloadAsync for the same mod gets false. If a handler throws, control
                // goes to the catch below, which marks the task Failed and raises OnDownloadError
                // as well. Duration runs from StartDownloadAsync's timestamp, so it includes the
                // details fetch and the extraction.
                OnDownloadCompleted?.Invoke(this, new DownloadCompletedEventArgs
                {
                    ModId = task.ModId,
                    ModName = task.ModName,
                    FilePath = task.OutputFilePath,
                    FileSize = fileSize,
                    Duration = task.EndTime.HasValue ? task.EndTime.Value - task.StartTime : TimeSpan.Zero
                });

                // Removal comes last, so GetProgress returns null for this mod only after all
                // completion handlers have run.
                _activeTasks.TryRemove(task.ModId, out _);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DOWNLOAD] Error downloading mod {ModId}: {Message}", task.ModId, ex.Message);
                // For a cancel, for example, the path is: CancelDownload signals, the write loop
                // throws, the retry method rethrows without retrying, and OnDownloadError here
                // carries the message "Download cancelled by user". The entry is removed right
                // after, so the Failed status is only briefly visible.
                task.Status = DownloadStatus.Failed;
                
                OnDownloadError?.Invoke(this, new DownloadErrorEventArgs
                {
                    ModId = task.ModId,
                    Error = ex.Message
                });

                _activeTasks.TryRemove(task.ModId, out _);
            }
        }

        /// <summary>
        /// Each attempt deletes any existing temp file, requests the whole body and streams it to
        /// disk, then returns the size on disk. HTTP errors and other exceptions lead to a wait and
        /// a new attempt until maxRetries is reached; cancellation is rethrown at once. The header
        /// dictionary is shared across attempts, and later attempts overwrite earlier keys.
        /// </summary>
        private async Task<(long fileSize, Dictionary<string, string> headers)> DownloadFileWithRetryAsync(string endpoint, string tempFile, DownloadTask task, int maxRetries = 3)
        {
            // Retry mekanizması - her başarısız denemede tam dosyayı yeniden indir
            var headers = new Dictionary<string, string>();
            // Counting from 1 makes the last-attempt checks compare equal to maxRetries and gives
            // the delay factor its value. With the default of 3, a third failure is rethrown
            // instead of waited on.
            int attempt = 1;
            
            while (attempt <= maxRetries)
            {
                try
                {
                    LogToAll($"[DOWNLOAD] İndirme denemesi {attempt}/{maxRetries}", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] Download attempt {Attempt}/{MaxAttempts}", attempt, maxRetries);
                    
                    // The token is read again on every attempt, so a token refreshed between
                    // attempts is used. Only whether it exists and its length are logged, never
                    // its value.
                    var token = _apiClient.GetAuthToken();
                    
                    // ENHANCED DEBUG: Token kontrolü
                    LogToAll($"[DOWNLOAD] JWT Token kontrolü: {(string.IsNullOrEmpty(token) ? "YOK ❌" : "VAR ✅")}", string.IsNullOrEmpty(token) ? DebugLogLevel.Error : DebugLogLevel.Info);
                    if (!string.IsNullOrEmpty(token))
                    {
                        LogToAll($"[DOWNLOAD] Token uzunluğu: {token.Length} karakter", DebugLogLevel.Info);
                        LogToAll("[DOWNLOAD] Token önizleme: ***", DebugLogLevel.Info);
                    }
                    else
                    {
                        LogToAll($"[DOWNLOAD] ⚠️ JWT TOKEN YOK! İndirme başarısız olacak.", DebugLogLevel.Error);
                    }

                    // DEBUG: Kontrol - Temp dosyası var mı?
                    LogToAll($"[DOWNLOAD] === DOSYA KONTROLÜ ===", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] === PRE-DOWNLOAD FILE CHECK ===");
                    Log.Information("[DOWNLOAD] Temp file path: {TempFile}", tempFile);
                    Log.Information("[DOWNLOAD] Temp directory: {TempDir}", Path.GetTempPath());
                    
                    // Removes a stale temp file left by an earlier attempt or an earlier run, so
                    // every attempt writes from byte zero.
                    if (System.IO.File.Exists(tempFile))
                    {
                        var existingFileInfo = new System.IO.FileInfo(tempFile);
                        LogToAll($"[DOWNLOAD] Eski geçici dosya bulundu: {existingFileInfo.Length} bytes - SİLİNİYOR", DebugLogLevel.Warning);
                        Log.Information("[DOWNLOAD] ⚠️ Old temp file found with size: {FileSize} bytes - DELETING", existingFileInfo.Length);
                        System.IO.File.Delete(tempFile);
                        Log.Information("[DOWNLOAD] ✓ Old temp file deleted, starting fresh download");
                    }
                    else
                    {
                        LogToAll($"[DOWNLOAD] Yeni indirme başlatılıyor", DebugLogLevel.Info);
                        Log.Information("[DOWNLOAD] ✓ Temp file does NOT exist. Starting fresh download from byte 0");
                    }
                    
                    LogToAll($"[DOWNLOAD] === DOSYA KONTROLÜ BİTTİ ===", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] === PRE-DOWNLOAD FILE CHECK END ===");
                    
                    // Resume is DISABLED - Always download fresh from byte 0
                    // This prevents corrupted partial files from being used for retry
                    long resumeFromByte = 0;
                    
                    string requestUrl = new Uri(new Uri(_baseUrl), endpoint).ToString();
                    var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                    LogToAll($"[DOWNLOAD] İstek gönderiliyor: {requestUrl}", DebugLogLevel.Info);
                    
                    // ENHANCED DEBUG: Request detayları
                    Log.Information("[DOWNLOAD] === REQUEST DEBUG ===");
                    Log.Information("[DOWNLOAD] Base URL: {BaseUrl}", _baseUrl);
                    Log.Information("[DOWNLOAD] Endpoint: {Endpoint}", endpoint);
                    Log.Information("[DOWNLOAD] Full URL: {FullUrl}", requestUrl);
                    Log.Information("[DOWNLOAD] Method: {Method}", request.Method);
                    
                    // Authorization header - JWT Token
                    if (!string.IsNullOrEmpty(token))
                    {
                        // The bearer header is added only when a token exists. Without it the
                        // request is still sent, and the server's error status then surfaces
                        // through EnsureSuccessStatusCode.
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        LogToAll($"[DOWNLOAD] Authorization header eklendi", DebugLogLevel.Info);
                        Log.Information("[DOWNLOAD] Authorization: Bearer ***");
                    }
                    
                    // Resume support
                    if (resumeFromByte > 0)
                    {
                        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(resumeFromByte, null);
                        Log.Information("[DOWNLOAD] Range Header: bytes={ResumeFromByte}-", resumeFromByte);
                    }

                    // DEBUG: Request gönderilmeden önce
                    LogToAll($"[DOWNLOAD] GET isteği gönderiliyor...", DebugLogLevel.Info);
                    Log.Information("[DOWNLOAD] Sending GET request to: {Url}", requestUrl);
                    
                    // ResponseHeadersRead makes SendAsync return once the headers arrive, so the
                    // body is read as a stream in the loop below instead of being buffered whole.
                    // Disposing the response at the end of this block releases the connection.
                    using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // DEBUG: Response alındı
                        LogToAll($"[DOWNLOAD] Yanıt alındı: {(int)response.StatusCode} {response.StatusCode}", response.IsSuccessStatusCode ? DebugLogLevel.Info : DebugLogLevel.Error);
                        Log.Information("[DOWNLOAD] === RESPONSE DEBUG ===");
                        Log.Information("[DOWNLOAD] Status Code: {StatusCode}", response.StatusCode);
                        Log.Information("[DOWNLOAD] Status Code (int): {StatusCodeInt}", (int)response.StatusCode);
                        Log.Information("[DOWNLOAD] Reason Phrase: {ReasonPhrase}", response.ReasonPhrase);
                        Log.Information("[DOWNLOAD] Content-Type: {ContentType}", response.Content.Headers.ContentType);
                        
                        // The error body is read only for logging. EnsureSuccessStatusCode then
                        // throws an HttpRequestException carrying the status code, which the first
                        // catch handles.
                        if (!response.IsSuccessStatusCode)
                        {
                            var errorBody = await response.Content.ReadAsStringAsync();
                            LogToAll($"[DOWNLOAD] ❌ HATA: {(int)response.StatusCode} - {errorBody}", DebugLogLevel.Error);
                            Log.Error("[DOWNLOAD] ERROR Response Body: {ErrorBody}", errorBody);
                            Log.Information("[DOWNLOAD] === REQUEST DEBUG END ===");
                        }
                        
                        response.EnsureSuccessStatusCode();

                        // Extract response headers (for metadata like file hash)
                        foreach (var header in response.Headers)
                        {
                            // Only response headers are copied; content headers such as
                            // Content-Length or Content-Type are not included. For a header with
                            // several values, only the first is kept.
                            if (response.Headers.TryGetValues(header.Key, out var values))
                            {
                                headers[header.Key] = values.FirstOrDefault();
                            }
                        }

                        // Write directly to disk (no buffering in memory - avoids stream corruption)
                        Log.Information("[DOWNLOAD] === DOWNLOAD WRITE DEBUG ===");
                        Log.Information("[DOWNLOAD] Temp file path: {TempFile}", tempFile);
                        Log.Information("[DOWNLOAD] Resume from byte: {ResumeFromByte}", resumeFromByte);
                        Log.Information("[DOWNLOAD] FileMode: {FileMode}", resumeFromByte > 0 ? "Append" : "Create");

                        // FileMode.Create truncates any existing file, and FileShare.None keeps
                        // other handles from opening it while this attempt writes.
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(
                            tempFile, 
                            resumeFromByte > 0 ? FileMode.Append : FileMode.Create, 
                            FileAccess.Write, 
                            FileShare.None))
                        {
                            Log.Information("[DOWNLOAD] FileStream created for: {TempFile}", tempFile);
                            Log.Information("[DOWNLOAD] FileStream CanWrite: {CanWrite}", fileStream.CanWrite);
                            
                            var buffer = new byte[8192];
                            long totalBytesRead = resumeFromByte;
                            // When the server sends no Content-Length, totalBytes is 0 and the
                            // progress value stays 0 for the whole download, while DownloadedBytes
                            // still grows.
                            var contentLength = response.Content.Headers.ContentLength ?? 0;
                            long totalBytes = resumeFromByte + contentLength;
                            
                            Log.Information("[DOWNLOAD] Content-Length header: {ContentLength}", contentLength);
                            Log.Information("[DOWNLOAD] Total bytes expected: {TotalBytes}", totalBytes);
                            
                            int bytesRead;
                            int writeCount = 0;
                            // ReadAsync returns 0 only at the end of the body. Individual reads
                            // may return fewer bytes than the 8192-byte buffer.
                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                // Cancellation is checked after a successful read and before the
                                // write, so the chunk just read is dropped. The exception goes to
                                // the general catch, which rethrows it without retrying.
                                if (task.CancellationTokenSource.Token.IsCancellationRequested)
                                {
                                    throw new OperationCanceledException("Download cancelled by user");
                                }

                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                await fileStream.FlushAsync(); // Force immediate write
                                totalBytesRead += bytesRead;
                                writeCount++;

                                // With full 8192-byte reads, 100 writes amount to 819,200 bytes
                                // between these log lines; shorter reads make the gap smaller.
                                if (writeCount % 100 == 0) // Log every 100 chunks
                                {
                                    Log.Information("[DOWNLOAD] Written {WriteCount} chunks, {TotalBytesRead} bytes so far", writeCount, totalBytesRead);
                                }

                                // For example, a Content-Length of 1,000,000 with 250,000 bytes
                                // written gives 25.0. The event is raised synchronously on this
                                // thread for every chunk, so slow handlers slow the download
                                // itself.
                                var progress = totalBytes > 0 ? (totalBytesRead * 100.0) / totalBytes : 0;
                                OnDownloadProgress?.Invoke(this, new DownloadProgressEventArgs
                                {
                                    ModId = task.ModId,
                                    ModName = task.ModName,
                                    Progress = progress,
                                    DownloadedBytes = totalBytesRead,
                                    TotalBytes = totalBytes
                                });
                            }
                            
                            Log.Information("[DOWNLOAD] WriteLoop completed. Total chunks written: {WriteCount}, Total bytes: {TotalBytesRead}", writeCount, totalBytesRead);
                        }
                        // FileStream and contentStream automatically closed and disposed here
                        
                        Log.Information("[DOWNLOAD] === DOWNLOAD WRITE DEBUG END ===");
                        
                        Log.Information("[DOWNLOAD] Streams closed. Checking downloaded file...");
                        
                        if (System.IO.File.Exists(tempFile))
                        {
                            var fileInfo = new System.IO.FileInfo(tempFile);
                            Log.Information("[DOWNLOAD] File exists after download. Size: {FileSize} bytes", fileInfo.Length);
                        }
                        else
                        {
                            Log.Error("[DOWNLOAD] File does NOT exist after download! Path: {TempFile}", tempFile);
                        }
                        
                        // The returned size is measured on disk after the streams are closed, not
                        // taken from the byte counter. This is the value the caller checks against
                        // zero and posts to the backend.
                        var fileSize = new System.IO.FileInfo(tempFile).Length;
                        Log.Information("[DOWNLOAD] Downloaded file size: {FileSize} bytes", fileSize);

                        return (fileSize, headers);
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    // Catches connection failures and non-success statuses thrown by
                    // EnsureSuccessStatusCode. StatusCode is null when no response was received at
                    // all.
                    Log.Error("[DOWNLOAD] === HTTP REQUEST ERROR ===");
                    Log.Error("[DOWNLOAD] Attempt {Attempt}/{MaxAttempts} failed", attempt, maxRetries);
                    Log.Error("[DOWNLOAD] Exception Type: {ExceptionType}", httpEx.GetType().Name);
                    Log.Error("[DOWNLOAD] Message: {Message}", httpEx.Message);
                    Log.Error("[DOWNLOAD] Status Code: {StatusCode}", httpEx.StatusCode);
                    if (httpEx.InnerException != null)
                    {
                        Log.Error("[DOWNLOAD] Inner Exception: {InnerMessage}", httpEx.InnerException.Message);
                    }
                    Log.Error("[DOWNLOAD] === HTTP REQUEST ERROR END ===");
                    
                    // If 416 Range Not Satisfiable, delete temp file and retry from beginning
                    if (httpEx.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // This delete comes on top of the one at the start of the next attempt, so
                        // a 416 leaves no partial file even if no further attempt runs.
                        Log.Warning("[DOWNLOAD] 416 Range Not Satisfiable - Deleting temp file and retrying from start");
                        try
                        {
                            if (System.IO.File.Exists(tempFile))
                            {
                                System.IO.File.Delete(tempFile);
                                Log.Information("[DOWNLOAD] Temp file deleted: {TempFile}", tempFile);
                            }
                        }
                        catch (Exception deleteEx)
                        {
                            Log.Error("[DOWNLOAD] Failed to delete temp file: {Message}", deleteEx.Message);
                        }
                    }
                    
                    // The bare throw preserves the original stack trace. Otherwise the method
                    // waits 1000 ms times the attempt number and then loops.
                    if (attempt == maxRetries)
                    {
                        throw; // Last attempt - throw exception
                    }
                    
                    // Wait before retry (linear backoff: 1s, 2s)
                    await Task.Delay(1000 * attempt);
                }
                catch (Exception ex)
                {
                    // Catches everything else, including IOException while reading or writing the
                    // streams and the OperationCanceledException thrown by the cancel check.
                    Log.Error(ex, "[DOWNLOAD] === GENERAL ERROR ===");
                    Log.Error("[DOWNLOAD] Attempt {Attempt}/{MaxAttempts} failed", attempt, maxRetries);
                    Log.Error("[DOWNLOAD] Exception Type: {ExceptionType}", ex.GetType().Name);
                    Log.Error("[DOWNLOAD] Message: {Message}", ex.Message);
                    Log.Error("[DOWNLOAD] Stack Trace: {StackTrace}", ex.StackTrace);
                    Log.Error("[DOWNLOAD] === GENERAL ERROR END ===");
                    
                    // Stream errors - delete temp file and retry
                    if (ex is IOException)
                    {
                        // An IOException may leave a partly written file, so it is removed before
                        // the next attempt.
                        Log.Warning("[DOWNLOAD] IOException detected - Deleting temp file for retry");
                        try
                        {
                            if (System.IO.File.Exists(tempFile))
                            {
                                System.IO.File.Delete(tempFile);
                                Log.Information("[DOWNLOAD] Temp file deleted after IOException: {TempFile}", tempFile);
                            }
                        }
                        catch (Exception deleteEx)
                        {
                            Log.Error("[DOWNLOAD] Failed to delete temp file: {Message}", deleteEx.Message);
                        }
                    }
                    
                    // OperationCanceledException, including its subclass TaskCanceledException, is
                    // rethrown on any attempt, so it never consumes the remaining retries.
                    if (attempt == maxRetries || ex is OperationCanceledException)
                    {
                        throw; // Last attempt or cancelled by the user - throw exception
                    }
                    
                    // Wait before retry (linear backoff: 1s, 2s)
                    await Task.Delay(1000 * attempt);
                }
                
                // Reached only after a caught failure with attempts remaining, because success
                // returns from inside the try.
                attempt++;
            }
            
            // Reached only when maxRetries is below 1, since every attempt either returns or, on
            // the last one, rethrows.
            throw new Exception("Download failed after all retry attempts");
        }

        /// <summary>
        /// Reads the whole file into memory and decrypts it with AES-GCM. The plaintext buffer has
        /// the ciphertext's length because GCM adds no padding. Decrypt throws when the tag does
        /// not match, before anything is written, so a failed check leaves no output file. AesGcm
        /// accepts only 16-, 24- or 32-byte keys and a 12-byte nonce.
        /// </summary>
        private async Task DecryptFileAsync(string encryptedFile, string outputFile, byte[] key, byte[] iv, byte[] authTag)
        {
            try
            {
                Log.Information("[DECRYPT] Decrypting file: {InputFile} -> {OutputFile}", encryptedFile, outputFile);

                var encryptedData = await System.IO.File.ReadAllBytesAsync(encryptedFile);

                using (var aes = new System.Security.Cryptography.AesGcm(key))
                {
                    var decryptedData = new byte[encryptedData.Length];
                    
                    aes.Decrypt(
                        nonce: iv,
                        ciphertext: encryptedData,
                        tag: authTag,
                        plaintext: decryptedData
                    );

                    await System.IO.File.WriteAllBytesAsync(outputFile, decryptedData);
                }

                Log.Information("[DECRYPT] ✓ File decrypted successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DECRYPT] Decryption failed: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters: BitConverter gives
        /// "0A-1B-...", the dashes are removed and the result is lowercased. Read errors are logged
        /// and rethrown, so during the hash check they fail the download.
        /// </summary>
        private string CalculateSHA256(string filePath)
        {
            try
            {
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    using (var stream = System.IO.File.OpenRead(filePath))
                    {
                        var hash = sha256.ComputeHash(stream);
                        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[HASH] Failed to calculate SHA-256: {Message}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Turns each pair of hex digits into one byte, for example "0aFF" into {0x0A, 0xFF}. Null,
        /// empty or odd-length input returns an empty array, and so does an invalid pair such as
        /// "zz", whose FormatException is caught. Callers therefore cannot tell empty input from
        /// malformed input.
        /// </summary>
        private byte[] HexStringToByteArray(string hex)
        {
            try
            {
                if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
                {
                    return System.Array.Empty<byte>();
                }

                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return bytes;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[HEX] Failed to convert hex string to byte array: {Message}", ex.Message);
                return System.Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Returns true whenever the mod has an active entry, but it only sets the token. The
        /// worker stops only if it is still inside the write loop; during the details fetch, the
        /// wait for the response, extraction or backend logging the signal is not checked, and the
        /// download runs to completion.
        /// </summary>
        public bool CancelDownload(int modId)
        {
            if (_activeTasks.TryGetValue(modId, out var task))
            {
                task.CancellationTokenSource.Cancel();
                Log.Information("Download cancelled for mod {ModId}", modId);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a snapshot from the table entry. Progress and both byte counts are always 0 here,
        /// so byte-level progress is available only through OnDownloadProgress. DownloadedChunks
        /// becomes 1 only in the short Completed window while completion handlers run. Returns null
        /// for a mod that was never started or has already finished.
        /// </summary>
        public DownloadProgressInfo GetProgress(int modId)
        {
            if (_activeTasks.TryGetValue(modId, out var task))
            {
                return new DownloadProgressInfo
                {
                    ModId = task.ModId,
                    ModName = task.ModName,
                    Status = task.Status,
                    Progress = 0,
                    DownloadedChunks = task.Status == DownloadStatus.Completed ? 1 : 0,
                    TotalChunks = 1,
                    DownloadedBytes = 0,
                    TotalBytes = 0,
                    ElapsedTime = DateTime.Now - task.StartTime
                };
            }
            return null;
        }

        /// <summary>
        /// The Values property of ConcurrentDictionary returns a copy taken at call time, so
        /// downloads added or removed during the loop do not affect the result. Each entry carries
        /// the same fixed fields as GetProgress.
        /// </summary>
        public List<DownloadProgressInfo> GetActiveDownloads()
        {
            var result = new List<DownloadProgressInfo>();
            foreach (var task in _activeTasks.Values)
            {
                result.Add(new DownloadProgressInfo
                {
                    ModId = task.ModId,
                    ModName = task.ModName,
                    Status = task.Status,
                    Progress = 0,
                    DownloadedChunks = task.Status == DownloadStatus.Completed ? 1 : 0,
                    TotalChunks = 1,
                    DownloadedBytes = 0,
                    TotalBytes = 0,
                    ElapsedTime = DateTime.Now - task.StartTime
                });
            }
            return result;
        }
    }
}
