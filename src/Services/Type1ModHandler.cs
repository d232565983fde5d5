/*
 * Installs a mod's files into a game folder and later removes them, putting back any game files
 * they replaced. Extraction from a ZIP on disk or in memory, or copying loose files, writes each
 * file and first keeps one copy of any game file it would overwrite. Every written path is
 * recorded in a shared list. Cleanup walks that list, overwrites and deletes each file, restores
 * the kept copies and resets all state. Extraction or copying must come first; Cleanup is the
 * final call and can be run whenever the list is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Type_1 mod handler - Extract, Monitor, Cleanup
    /// </summary>
    public class Type1ModHandler
    {
        /// <summary>
        /// Stored by the constructor.
        /// </summary>
        private readonly GameSessionManager _sessionManager;
        private string? _gameDirectory;
        /// <summary>
        /// Every path this handler has written, in write order, across all mods since the last
        /// Cleanup; a path written twice appears twice. Cleanup deletes exactly these paths, and
        /// BackupOriginalFile reads it to tell the handler's own files from game files.
        /// </summary>
        private List<string> _extractedFiles;
        /// <summary>
        /// Zero means no mod is active for HasActiveMod; Cleanup resets it to zero.
        /// </summary>
        private int _currentModId;
        private string? _modName;
        /// <summary>
        /// Keyed by mod id, holding the files that one extraction call wrote; a second extraction
        /// with the same id replaces the entry. Cleanup empties it together with the flat list.
        /// </summary>
        private Dictionary<int, List<string>> _allModFiles; // Multi-mod support: her mod için dosya listesi
        /// <summary>
        /// Suffix of the copy kept of a game file that a mod file replaces; Cleanup puts it back.
        /// </summary>
        private const string OriginalFileSuffix = ".brirevo-original";

        /// <summary>
        /// Raised on the caller's thread after the files are in place, with the count of files this
        /// call wrote.
        /// </summary>
        public event EventHandler<ModReadyEventArgs>? OnModReady;
        /// <summary>
        /// Carries the number of files Cleanup actually removed, not counting ones that were
        /// already gone.
        /// </summary>
        public event EventHandler<ModCleanupEventArgs>? OnModCleanedUp;
        /// <summary>
        /// Carries a file path, a violation kind and two hashes.
        /// </summary>
        public event EventHandler<FileIntegrityViolationEventArgs>? OnIntegrityViolation;

        /// <summary>
        /// Both file lists start empty, so Cleanup is harmless before any extraction.
        /// </summary>
        public Type1ModHandler(GameSessionManager sessionManager)
        {
            _sessionManager = sessionManager;
            _extractedFiles = new List<string>();
            _allModFiles = new Dictionary<int, List<string>>(); // Her mod için ayrı dosya listesi
        }

        /// <summary>
        /// 1. EXTRACT - Mod ZIP'ini hedef dizine çıkart
        /// </summary>
        public async Task ExtractModToDirectoryAsync(int modId, string modName, string zipFilePath, string targetDirectory)
        {
            // Any failure is logged and rethrown unchanged; files already written before it stay
            // in the shared list, so a later Cleanup still removes them.
            try
            {
                Log.Information("TYPE_1: Mod çıkartılıyor: {ModName}", modName);
                Log.Information("TYPE_1: Hedef dizin: {Dir}", targetDirectory);

                // Extracting again replaces the current mod id, name and folder, but the shared
                // file list keeps growing, which lets several mods be stacked in one folder.
                _currentModId = modId;
                _modName = modName;
                _gameDirectory = targetDirectory; // Hedef dizin kaydet

                // Only this call's files, so the per-mod entry and the event count exclude earlier
                // mods.
                var currentModFiles = new List<string>(); // Bu mod için dosya listesi

                // Hedef dizin yoksa oluştur
                if (!Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                // ZIP dosyasını aç ve çıkart
                await Task.Run(() =>
                {
                    // The ZIP is read on a pool thread so that the blocking sleeps below do not
                    // hold the caller.
                    using (var archive = ZipFile.OpenRead(zipFilePath))
                    {
                        // An entry that resolves outside the target folder stops the extraction.
                        var baseFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory)) + Path.DirectorySeparatorChar;
                        // Entries are written in archive order; an exception on one entry stops
                        // the rest, leaving earlier entries on disk.
                        foreach (var entry in archive.Entries)
                        {
                            // Folder entries have an empty Name and are skipped; their folders are
                            // created on demand from file paths instead.
                            if (!string.IsNullOrEmpty(entry.Name)) // Dosya (klasör değil)
                            {
                                // The trimmed base ends in exactly one separator, so "C:\Game" and
                                // "C:\Game\" both give "C:\Game\" here.
                                var destinationPath = ArchiveExtractor.GetEntryDestinationPath(baseFullPath, entry.FullName);
                                var destinationDir = Path.GetDirectoryName(destinationPath);

                                if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                                {
                                    Directory.CreateDirectory(destinationDir);
                                }

                                // Runs once per entry, before the retry loop, so a failure to copy
                                // the game file propagates at once without retries.
                                BackupOriginalFile(destinationPath);

                                // Dosyayı extract et (retry logic with proper file handling)
                                bool extracted = false;
                                // Up to five tries with one second between them, so a locked file
                                // gets about four seconds before the fifth failure is turned into
                                // the error below. Exceptions other than IOException are not
                                // caught and end extraction on the first try.
                                for (int attempt = 1; attempt <= 5 && !extracted; attempt++)
                                {
                                    try
                                    {
                                        // Clear attributes of an existing file before extraction
                                        if (File.Exists(destinationPath))
                                        {
                                            try
                                            {
                                                var fileInfo = new FileInfo(destinationPath);
                                                // Clears ReadOnly and similar flags so the overwrite
                                                // can open the file; if this fails, the extraction
                                                // attempt still runs.
                                                fileInfo.Attributes = FileAttributes.Normal;
                                            }
                                            catch { /* Ignore */ }
                                        }

                                        // Overwrite is required because the file may be a game
                                        // file or one written by an earlier mod.
                                        entry.ExtractToFile(destinationPath, overwrite: true);
                                        extracted = true;
                                        // Recorded only after a successful write, so a file that
                                        // never got written is not deleted by Cleanup.
                                        currentModFiles.Add(destinationPath);
                                        _extractedFiles.Add(destinationPath);

                                        if (attempt > 1)
                                        {
                                            Log.Information("TYPE_1: Çıkartıldı (retry {Attempt}): {File}", attempt, entry.FullName);
                                        }
                                        else
                                        {
                                            Log.Information("TYPE_1: Çıkartıldı: {File}", entry.FullName);
                                        }
                                    }
                                    catch (IOException) when (attempt < 5)
                                    {
                                        // Not rethrown; the loop tries again because extracted is
                                        // still false.
                                        Log.Warning("TYPE_1: Dosya kilitli, {Delay}ms bekleniyor (deneme {Attempt}/{Max}): {File}", 1000, attempt, 5, entry.FullName);
                                        Thread.Sleep(1000); // Wait 1 second for file to be released
                                    }
                                    catch (IOException ex) when (attempt == 5)
                                    {
                                        // Last attempt failed - clean error message
                                        var fileName = Path.GetFileName(destinationPath);
                                        Log.Error(ex, "TYPE_1: Dosya çıkartılamadı (kullanımda): {File}", fileName);
                                        // Replaces the low-level message with instructions for the
                                        // user, keeping the original exception as the inner one;
                                        // the game name shown is the last segment of the target
                                        // folder.
                                        throw new IOException(
                                            $"Mod dosyası açıklanamadı: {fileName}\n\n" +
                                            $"Dosya başka bir program tarafından kullanılıyor.\n\n" +
                                            $"Lütfen:\n" +
                                            $"1. {Path.GetFileNameWithoutExtension(targetDirectory)} oyununu kapatın\n" +
                                            $"2. Varsa mod yöneticisi programlarını kapatın\n" +
                                            $"3. Tekrar deneyin\n\n" +
                                            $"Hata: {ex.Message}",
                                            ex);
                                    }
                                }
                            }
                        }
                    }
                });

                // Mod listesine ekle
                _allModFiles[modId] = currentModFiles;

                // The first count is this mod only; the second is every file tracked until the
                // next Cleanup.
                Log.Information("TYPE_1: {Count} dosya başarıyla çıkartıldı (Mod: {ModName}, ID: {ModId})", currentModFiles.Count, modName, modId);
                Log.Information("TYPE_1: Toplam izlenen dosya: {TotalCount} (tüm modlar)", _extractedFiles.Count);

                // Notify that mod is ready
                OnModReady?.Invoke(this, new ModReadyEventArgs
                {
                    ModName = modName,
                    FileCount = currentModFiles.Count
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TYPE_1: Mod çıkartma hatası");
                throw;
            }
        }
        /// <summary>
        /// 1. EXTRACT - Mod ZIP'ini hedef dizine çıkart (byte array'den)
        /// </summary>
        public async Task ExtractModFromBytesAsync(int modId, string modName, byte[] zipData, string targetDirectory)
        {
            // Same steps as the ZIP-file overload, but the archive is read from the given bytes,
            // so no file on disk is needed.
            try
            {
                Log.Information("TYPE_1: Mod çıkartılıyor (bytes): {ModName}", modName);
                Log.Information("TYPE_1: Hedef dizin: {Dir}", targetDirectory);

                _currentModId = modId;
                _modName = modName;
                _gameDirectory = targetDirectory;
                var currentModFiles = new List<string>(); // Bu mod için dosya listesi

                // Hedef dizin yoksa oluştur
                if (!Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                // ZIP verisini MemoryStream'e koy ve çıkart
                await Task.Run(() =>
                {
                    // The stream wraps the caller's array, which is only read.
                    using (var memoryStream = new MemoryStream(zipData))
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
                    {
                        // An entry that resolves outside the target folder stops the extraction.
                        var baseFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory)) + Path.DirectorySeparatorChar;
                        foreach (var entry in archive.Entries)
                        {
                            if (!string.IsNullOrEmpty(entry.Name)) // Dosya (klasör değil)
                            {
                                // Destination is resolved against the same normalized base as in
                                // the file-path overload.
                                var destinationPath = ArchiveExtractor.GetEntryDestinationPath(baseFullPath, entry.FullName);
                                var destinationDir = Path.GetDirectoryName(destinationPath);

                                if (!string.IsNullOrEmpty(destinationDir) && !Directory.Exists(destinationDir))
                                {
                                    Directory.CreateDirectory(destinationDir);
                                }

                                // As above, the copy of the game file is made before the first
                                // write attempt and is not retried.
                                BackupOriginalFile(destinationPath);

                                // Dosyayı extract et (retry logic with proper file handling)
                                bool extracted = false;
                                // Five tries with one second between them, as in the file-path
                                // overload; only IOException is retried.
                                for (int attempt = 1; attempt <= 5 && !extracted; attempt++)
                                {
                                    try
                                    {
                                        // Clear attributes of an existing file before extraction
                                        if (File.Exists(destinationPath))
                                        {
                                            try
                                            {
                                                var fileInfo = new FileInfo(destinationPath);
                                                fileInfo.Attributes = FileAttributes.Normal;
                                            }
                                            catch { /* Ignore */ }
                                        }

                                        entry.ExtractToFile(destinationPath, overwrite: true);
                                        extracted = true;
                                        currentModFiles.Add(destinationPath);
                                        _extractedFiles.Add(destinationPath);

                                        if (attempt > 1)
                                        {
                                            Log.Information("TYPE_1: Çıkartıldı (retry {Attempt}): {File}", attempt, entry.FullName);
                                        }
                                        else
                                        {
                                            Log.Information("TYPE_1: Çıkartıldı: {File}", entry.FullName);
                                        }
                                    }
                                    catch (IOException) when (attempt < 5)
                                    {
                                        Log.Warning("TYPE_1: Dosya kilitli, {Delay}ms bekleniyor (deneme {Attempt}/{Max}): {File}", 1000, attempt, 5, entry.FullName);
                                        Thread.Sleep(1000); // Wait 1 second for file to be released
                                    }
                                    catch (IOException ex) when (attempt == 5)
                                    {
                                        // Last attempt failed - clean error message
                                        var fileName = Path.GetFileName(destinationPath);
                                        Log.Error(ex, "TYPE_1: Dosya çıkartılamadı (kullanımda): {File}", fileName);
                                        throw new IOException(
                                            $"Mod dosyası açıklanamadı: {fileName}\n\n" +
                                            $"Dosya başka bir program tarafından kullanılıyor.\n\n" +
                                            $"Lütfen:\n" +
                                            $"1. {Path.GetFileNameWithoutExtension(targetDirectory)} oyununu kapatın\n" +
                                            $"2. Varsa mod yöneticisi programlarını kapatın\n" +
                                            $"3. Tekrar deneyin\n\n" +
                                            $"Hata: {ex.Message}",
                                            ex);
                                    }
                                }
                            }
                        }
                    }
                });

                // Stored only once every entry succeeded; if extraction throws, the mod id gets no
                // entry.
                _allModFiles[modId] = currentModFiles;

                Log.Information("TYPE_1: {Count} dosya başarıyla çıkartıldı", currentModFiles.Count);

                // Notify that mod is ready
                OnModReady?.Invoke(this, new ModReadyEventArgs
                {
                    ModName = modName,
                    FileCount = currentModFiles.Count
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TYPE_1: Mod çıkartma hatası");
                throw;
            }
        }

        /// <summary>
        /// Mod dosyalarını game directory'ye kopyala
        /// </summary>
        public async Task CopyModFilesToGameDirectoryAsync(string gameDirectory, string gameName, string processName, List<string> modFiles)
        {
            try
            {
                Log.Information("TYPE_1: Dosyalar kopyalanıyor: {Dir}", gameDirectory);

                // Unlike extraction, copying starts a fresh tracking list, so files tracked before
                // this call are not removed by a later Cleanup.
                _gameDirectory = gameDirectory;
                _extractedFiles.Clear();

                if (!Directory.Exists(gameDirectory))
                {
                    Directory.CreateDirectory(gameDirectory);
                }

                // Copying runs on a pool thread.
                await Task.Run(() =>
                {
                    // A missing source or a failed copy is logged and skipped, so this method
                    // finishes even if no file was copied.
                    foreach (var sourceFile in modFiles)
                    {
                        try
                        {
                            if (!File.Exists(sourceFile))
                            {
                                Log.Warning("TYPE_1: Kaynak dosya bulunamadı: {File}", sourceFile);
                                continue;
                            }

                            var fileName = Path.GetFileName(sourceFile);
                            // Only the file name is kept, so every source lands directly in the
                            // game folder; two sources with the same name end as one file, the
                            // later copy winning, listed twice.
                            var destinationPath = Path.Combine(gameDirectory, fileName);

                            // Because the tracking list was just cleared, a file this handler
                            // wrote earlier counts as a game file here unless a kept copy already
                            // exists.
                            BackupOriginalFile(destinationPath);
                            File.Copy(sourceFile, destinationPath, overwrite: true);
                            _extractedFiles.Add(destinationPath);

                            Log.Information("TYPE_1: Kopyalandı: {File}", fileName);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "TYPE_1: Dosya kopyalama hatası: {File}", sourceFile);
                        }
                    }
                });

                // After the clear, the tracked count equals the files copied by this call.
                Log.Information("TYPE_1: {Count} dosya kopyalandı", _extractedFiles.Count);

                // Notify that mod is ready
                OnModReady?.Invoke(this, new ModReadyEventArgs
                {
                    ModName = _modName,
                    FileCount = _extractedFiles.Count
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "TYPE_1: Dosya kopyalama hatası");
                throw;
            }
        }

        /// <summary>
        /// Dosyaları önceden kopyalanmış mod olarak başlat
        /// </summary>
        public Task StartMonitoringAsync(int modId, string modName, string gameDirectory, string gameName, string processName, List<string> alreadyCopiedFiles)
        {
            // Takes over files placed earlier without writing or backing up anything.
            _currentModId = modId;
            _modName = modName;
            _gameDirectory = gameDirectory;
            // A new list copied from the argument, so later changes to the caller's list do not
            // affect what Cleanup deletes.
            _extractedFiles = new List<string>(alreadyCopiedFiles);

            Log.Information("TYPE_1: Dosyalar hazır: {Count} dosya", alreadyCopiedFiles.Count);

            // Notify that mod is ready
            OnModReady?.Invoke(this, new ModReadyEventArgs
            {
                ModName = modName,
                FileCount = alreadyCopiedFiles.Count
            });

            // Completes synchronously; it is a Task only to match the other calls.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Mod verisini geçici dizine ZIP dosyası olarak kaydet
        /// </summary>
        public Task<string> DownloadModToTempAsync(int modId, string modName, byte[] zipData)
        {
            // Sets the current mod without touching any tracked files.
            _currentModId = modId;
            _modName = modName;

            // The id plus a 32-digit GUID gives each call its own name, e.g. mod 7 becomes "7_<32
            // hex digits>.zip" under a BrireVo folder in the temp path.
            var tempFilePath = Path.Combine(Path.GetTempPath(), "BrireVo", $"{modId}_{Guid.NewGuid():N}.zip");
            var tempDir = Path.GetDirectoryName(tempFilePath);

            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir!);
            }

            // Creates or overwrites the file; this ZIP is not added to the tracked list, so
            // Cleanup does not remove it.
            File.WriteAllBytes(tempFilePath, zipData);

            Log.Information("TYPE_1: Geçici dosya oluşturuldu: {Path}", tempFilePath);
            return Task.FromResult(tempFilePath);
        }

        /// <summary>
        /// 3. CLEANUP - Extract edilen dosyaları sil
        /// </summary>
        public void Cleanup()
        {
            // The logged count includes repeated paths; the loop below handles each path once.
            Log.Information("TYPE_1: Secure Cleanup başlatıldı - {Count} dosya silinecek", _extractedFiles.Count);

            int deletedCount = 0;
            int failedCount = 0;

            // A file written by several mods is listed once per write but deleted once.
            foreach (var file in _extractedFiles.Distinct())
            {
                bool deleted = false;
                // Up to three tries per file, 500 ms apart; a file already gone counts as done and
                // ends the loop at once.
                for (int attempt = 1; attempt <= 3 && !deleted; attempt++)
                {
                    try
                    {
                        // Re-checked on every try, so a file removed between tries also ends the
                        // loop as done.
                        if (!File.Exists(file))
                        {
                            Log.Warning("TYPE_1: Dosya bulunamadı (zaten silinmiş?): {File}", file);
                            // Counted as done so that its kept game copy is still restored below,
                            // but not added to the deleted count.
                            deleted = true; // Dosya zaten yok, başarılı say
                            break;
                        }

                        if (attempt > 1)
                        {
                            Log.Information("TYPE_1: Retry {Attempt}/{Max} for: {File}", attempt, 3, Path.GetFileName(file));
                        }
                        Log.Information("TYPE_1: Secure delete başlıyor: {File}", file);

                        // SecureDeleteFile already falls back to a plain delete, so an exception
                        // here comes from that fallback.
                        SecureDeleteFile(file);
                        deletedCount++;
                        deleted = true;
                        Log.Information("TYPE_1: ✓ Silindi: {File}", Path.GetFileName(file));
                    }
                    catch (IOException ex) when (attempt < 3)
                    {
                        Log.Warning("TYPE_1: Dosya kilitli, {Delay}ms bekleniyor: {File} - {Error}", 500, Path.GetFileName(file), ex.Message);
                        Thread.Sleep(500); // Wait 500ms for file to be unlocked
                    }
                    catch (Exception ex)
                    {
                        // On the last try a plain delete is attempted once more after clearing
                        // attributes; a file that still exists but cannot be removed is counted as
                        // failed.
                        if (attempt == 3)
                        {
                            Log.Error(ex, "TYPE_1: Secure delete hatası (son deneme): {File}", file);

                            // Fallback: try to delete if it still exists
                            try
                            {
                                var fileInfo = new FileInfo(file);
                                if (fileInfo.Exists)
                                {
                                    fileInfo.Attributes = FileAttributes.Normal;
                                    File.Delete(file);
                                    deletedCount++;
                                    deleted = true;
                                    Log.Warning("TYPE_1: Normal delete ile silindi: {File}", file);
                                }
                            }
                            catch (Exception ex2)
                            {
                                Log.Error(ex2, "TYPE_1: Normal delete de başarısız: {File}", file);
                                failedCount++;
                            }
                        }
                        else
                        {
                            // Errors other than IOException on earlier tries are also retried
                            // after 500 ms.
                            Log.Warning(ex, "TYPE_1: Hata, yeniden deneniyor: {File}", file);
                            Thread.Sleep(500);
                        }
                    }
                }

                // The game file that the mod replaced is put back.
                if (deleted && File.Exists(file + OriginalFileSuffix))
                {
                    try
                    {
                        // A failed restore is logged, and the kept copy is left where it is for
                        // the next Cleanup.
                        File.Move(file + OriginalFileSuffix, file);
                        Log.Information("TYPE_1: Orijinal dosya geri yüklendi: {File}", file);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "TYPE_1: Orijinal dosya geri yüklenemedi: {File}", file);
                    }
                }
            }

            // State is reset even when some files failed, so those files are no longer tracked
            // afterwards.
            _extractedFiles.Clear();
            _allModFiles.Clear(); // Multi-mod: Tüm mod dosya listelerini temizle
            _currentModId = 0;
            _modName = null;
            _gameDirectory = null;

            // The count covers files removed by either the overwrite path or the plain-delete
            // fallback.
            OnModCleanedUp?.Invoke(this, new ModCleanupEventArgs { FilesDeleted = deletedCount });
            Log.Information("TYPE_1: Secure Cleanup tamamlandı - {Deleted} dosya silindi, {Failed} başarısız", deletedCount, failedCount);
        }

        /// <summary>
        /// Keeps a copy of a game file that a mod file is about to replace. A file this handler
        /// wrote itself, or one whose copy already exists, is not copied again.
        /// </summary>
        private void BackupOriginalFile(string destinationPath)
        {
            // Three conditions: the target exists, it is not one of the tracked files (so a second
            // mod writing the same path does not save the first mod's file as the game's), and no
            // kept copy exists yet (so the first, true game file is never replaced by a later
            // one).
            if (File.Exists(destinationPath) && !_extractedFiles.Contains(destinationPath) && !File.Exists(destinationPath + OriginalFileSuffix))
            {
                // The copy fails if the copy file appears in the meantime; any failure propagates
                // to the extraction or copy loop.
                File.Copy(destinationPath, destinationPath + OriginalFileSuffix);
            }
        }

        /// <summary>
        /// Secure file deletion - 3 pass overwrite
        /// </summary>
        private void SecureDeleteFile(string filePath)
        {
            // Three full passes, zeros, then 0xFF, then random bytes, each flushed to disk, before
            // the file is deleted.
            try
            {
                // Get file size before deletion
                var fileInfo = new FileInfo(filePath);
                // Each pass writes exactly this many bytes from the start, so the file keeps its
                // length; a zero-length file gets no writes and is simply deleted.
                var fileSize = fileInfo.Length;

                // First, remove read-only attribute if set
                fileInfo.Attributes = FileAttributes.Normal;

                // Pass 1: Overwrite with zeros
                OverwriteFile(filePath, fileSize, 0x00);
                // Each pass reopens the file with FileShare.None, so a file another process holds
                // open fails here and goes to the plain delete below.
                Log.Debug("TYPE_1: Pass 1 (zeros) completed: {File}", Path.GetFileName(filePath));

                // Pass 2: Overwrite with 0xFF
                OverwriteFile(filePath, fileSize, 0xFF);
                Log.Debug("TYPE_1: Pass 2 (0xFF) completed: {File}", Path.GetFileName(filePath));

                // Pass 3: Overwrite with random data
                OverwriteFileRandom(filePath, fileSize);
                Log.Debug("TYPE_1: Pass 3 (random) completed: {File}", Path.GetFileName(filePath));

                // Final: Delete file
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "TYPE_1: Secure delete failed for {File}, trying normal delete", filePath);
                // Not wrapped, so if this delete also fails the exception reaches Cleanup's retry
                // loop.
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Writes length bytes of one value from the start of the file, in blocks of 4096, then
        /// flushes to disk.
        /// </summary>
        private void OverwriteFile(string filePath, long length, byte value)
        {
            const int blockSize = 4096;
            byte[] buffer = new byte[blockSize];
            Array.Fill(buffer, value);

            // FileMode.Open requires the file to exist, and writing starts at offset zero.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                long remaining = length;
                while (remaining > 0)
                {
                    // The last block is cut short, e.g. 10000 bytes are written as 4096, 4096 and
                    // 1808.
                    int toWrite = (int)Math.Min(blockSize, remaining);
                    fs.Write(buffer, 0, toWrite);
                    remaining -= toWrite;
                }
                // Forces the bytes through the OS cache so that each pass reaches the disk before
                // the next pass begins.
                fs.Flush(flushToDisk: true);
            }
        }

        /// <summary>
        /// Same block loop as OverwriteFile, but each block is fresh random data from the system's
        /// cryptographic generator.
        /// </summary>
        private void OverwriteFileRandom(string filePath, long length)
        {
            const int blockSize = 4096;
            byte[] buffer = new byte[blockSize];

            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                long remaining = length;
                while (remaining > 0)
                {
                    int toWrite = (int)Math.Min(blockSize, remaining);
                    // The whole buffer is refilled every block, even when only part of it is
                    // written.
                    RandomNumberGenerator.Fill(buffer.AsSpan());
                    fs.Write(buffer, 0, toWrite);
                    remaining -= toWrite;
                }
                fs.Flush(flushToDisk: true);
            }
        }

        /// <summary>
        /// True only for a positive mod id; calls that set no mod id leave this false.
        /// </summary>
        public bool HasActiveMod => _currentModId > 0;
        /// <summary>
        /// Counts repeated paths once per write.
        /// </summary>
        public int CopiedFilesCount => _extractedFiles.Count; // Extract edilen dosya sayısı
        public bool IsGameRunning => false;
        public string? CurrentModName => _modName;
        /// <summary>
        /// Returns the live list, not a copy, so changes made through it change what Cleanup
        /// deletes.
        /// </summary>
        public List<string> ExtractedFiles => _extractedFiles;
    }

    /// <summary>
    /// Mod ready event args
    /// </summary>
    public class ModReadyEventArgs : EventArgs
    {
        /// <summary>
        /// Taken from the handler's current name, so it can be null when no name was set.
        /// </summary>
        public string? ModName { get; set; }
        public int FileCount { get; set; }
    }

    /// <summary>
    /// Mod cleanup event args
    /// </summary>
    public class ModCleanupEventArgs : EventArgs
    {
        /// <summary>
        /// Files removed in one Cleanup run; files already missing are not counted.
        /// </summary>
        public int FilesDeleted { get; set; }
    }

    /// <summary>
    /// File integrity violation event args
    /// </summary>
    public class FileIntegrityViolationEventArgs : EventArgs
    {
        /// <summary>
        /// Path of the file the violation is about, with the kind and the two hashes for
        /// comparison.
        /// </summary>
        public string? FilePath { get; set; }
        public string? ViolationType { get; set; }
        public string? OriginalHash { get; set; }
        public string? CurrentHash { get; set; }
    }
}
