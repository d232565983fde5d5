/*
 * Downloads a mod as numbered chunks over HTTP and joins them into one zip. Progress is kept per
 * mod in a JSON file under the user's application data folder, so a download can resume after a
 * restart. StartDownloadAsync gets a one-time token with the caller's bearer credentials, asks the
 * server for the chunk count and token expiry, then builds or restores a ResumableDownloadTask and
 * hands it to a background loop. That loop fetches up to three chunks at a time, each with retries
 * and byte-range resumption into its own chunk file, and saves the task's state from time to time.
 * When every chunk is present the files are joined in index order, the saved record is dropped and
 * a completion event is raised; otherwise progress is saved and an error event is raised instead.
 */
using System.Net.Http.Headers;
using BrireVo.Core.Models;
using BrireVo.Security;
using Serilog;
using System.Collections.Concurrent;
using System.Text.Json;

namespace BrireVo.Client.Services;

public class ResumableDownloadManager
{
    /// <summary>
    /// Used for every request. Only the token request carries an Authorization header; metadata and
    /// chunk requests rely on the token placed in the URL path.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _apiBaseUrl;
    /// <summary>
    /// Root for finished files named mod_{id}.zip and for the per-mod chunks_{id} folders that
    /// GetChunkFilePath builds; it is created in the constructor.
    /// </summary>
    private readonly string _downloadDirectory;
    /// <summary>
    /// A single JSON file holds a dictionary of SavedDownloadProgress keyed by mod id for all mods,
    /// so every save or delete rewrites the whole file.
    /// </summary>
    private readonly string _progressFilePath;

    /// <summary>
    /// Holds one entry per download in flight, keyed by mod id. StartDownloadAsync adds entries,
    /// and completion, failure or cancellation removes them, which is what lets a later start for
    /// the same mod go ahead.
    /// </summary>
    private readonly ConcurrentDictionary<int, ResumableDownloadTask> _activeTasks;
    /// <summary>
    /// Serializes the read-modify-write of the progress file, which every mod's download shares.
    /// </summary>
    private readonly object _progressFileLock = new object();

    /// <summary>
    /// These events are raised from thread-pool work, and progress events can come from up to three
    /// chunk downloads at once. A handler therefore cannot assume it runs on the caller's thread
    /// and may be called concurrently.
    /// </summary>
    public event EventHandler<DownloadProgressEventArgs> OnDownloadProgress;
    public event EventHandler<DownloadCompletedEventArgs> OnDownloadCompleted;
    public event EventHandler<DownloadErrorEventArgs> OnDownloadError;

    /// <summary>
    /// The constructor computes the progress path, creates both folders and prunes expired records,
    /// so later methods can assume the download directory and the progress file's folder exist.
    /// </summary>
    public ResumableDownloadManager(HttpClient httpClient, string apiBaseUrl, string downloadDirectory)
    {
        _httpClient = httpClient;
        _apiBaseUrl = apiBaseUrl;
        _downloadDirectory = downloadDirectory;
        _activeTasks = new ConcurrentDictionary<int, ResumableDownloadTask>();

        // 进度文件路径
        _progressFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrireVo", "download_progress.json"
        );

        // 确保目录存在
        Directory.CreateDirectory(_downloadDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(_progressFilePath));

        // 加载之前的下载进度
        LoadSavedProgress();

        Log.Information("ResumableDownloadManager initialized");
    }

    /// <summary>
    /// 开始下载
    /// </summary>
    public async Task<bool> StartDownloadAsync(int modId, string authToken)
    {
        // Returns true once the background download has been scheduled, not when it finishes; the
        // outcome arrives only through OnDownloadCompleted or OnDownloadError. A false return from
        // a duplicate start raises no event, while a failed token or metadata step raises
        // OnDownloadError.
        try
        {
            Log.Information("Starting resumable download for mod {ModId}", modId);

            // 检查是否已经在下载
            if (_activeTasks.ContainsKey(modId))
            {
                Log.Warning("Mod {ModId} is already being downloaded", modId);
                return false;
            }

            // 生成下载令牌
            string downloadToken = await GenerateDownloadTokenAsync(modId, authToken);
            // GenerateDownloadTokenAsync catches its own errors and returns null, so an HTTP
            // failure and a refusal from the API both arrive here as an empty token.
            if (string.IsNullOrEmpty(downloadToken))
            {
                Log.Error("Failed to generate download token for mod {ModId}", modId);
                OnDownloadError?.Invoke(this, new DownloadErrorEventArgs
                {
                    ModId = modId,
                    Error = "Failed to generate download token"
                });
                return false;
            }

            // 获取下载元数据(分块数量等)
            DownloadMetadata metadata = await GetDownloadMetadataAsync(downloadToken);
            // Null here covers a failed request, an unsuccessful API reply and any parse error
            // inside GetDownloadMetadataAsync.
            if (metadata == null)
            {
                Log.Error("Failed to get download metadata for mod {ModId}", modId);
                OnDownloadError?.Invoke(this, new DownloadErrorEventArgs
                {
                    ModId = modId,
                    Error = "Failed to get download metadata"
                });
                return false;
            }

            // 创建或恢复下载任务
            ResumableDownloadTask downloadTask = CreateOrResumeTask(modId, downloadToken, metadata);
            // The ContainsKey check and this TryAdd are separate steps with awaits between them.
            // Two concurrent starts for one mod can both pass the first check, and only the one
            // whose TryAdd wins gets to run.
            if (!_activeTasks.TryAdd(modId, downloadTask))
            {
                Log.Warning("Mod {ModId} is already being downloaded", modId);
                return false;
            }

            // 异步下载所有分块
            _ = Task.Run(() => DownloadChunksAsync(downloadTask));

            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error starting download for mod {ModId}", modId);
            OnDownloadError?.Invoke(this, new DownloadErrorEventArgs
            {
                ModId = modId,
                Error = ex.Message
            });
            return false;
        }
    }

    /// <summary>
    /// 生成一次性下载令牌
    /// </summary>
    private async Task<string> GenerateDownloadTokenAsync(int modId, string authToken)
    {
        try
        {
            // The token is requested per mod with the caller's bearer token; a non-success status
            // throws, and the catch below turns that into null.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/download/token/{modId}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var jsonResponse = await response.Content.ReadAsStringAsync();
            ApiResponse<DownloadTokenResponse> result = 
                JsonSerializer.Deserialize<ApiResponse<DownloadTokenResponse>>(jsonResponse, 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Success must be exactly true and the token non-empty; any other reply shape,
            // including a JSON body of null, yields null rather than an exception.
            if (result?.Success == true && result.Data != null && !string.IsNullOrEmpty(result.Data.Token))
            {
                Log.Information("Download token generated for mod {ModId}, expires at {ExpiresAt}", 
                    modId, result.Data.ExpiresAt);
                return result.Data.Token;
            }
            
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to generate download token for mod {ModId}", modId);
            return null;
        }
    }

    /// <summary>
    /// 获取下载元数据
    /// </summary>
    private async Task<DownloadMetadata> GetDownloadMetadataAsync(string token)
    {
        try
        {
            // The request is made with the token alone. The reply gives the chunk count and an
            // expiry string, which DateTime.Parse reads using the current culture.
            var request = new HttpRequestMessage(HttpMethod.Get, 
                $"{_apiBaseUrl}/api/download/{token}/progress");

            var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();

            var jsonResponse = await response.Content.ReadAsStringAsync();
            DownloadProgressResponse result = 
                JsonSerializer.Deserialize<DownloadProgressResponse>(jsonResponse, 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A successful reply with a missing Data object or an unparsable ExpiresAt throws
            // inside this block, and the catch also turns that into null.
            if (result?.Success == true)
            {
                // The server's ModId is copied here, but CreateOrResumeTask uses the caller's mod
                // id instead.
                return new DownloadMetadata
                {
                    ModId = result.Data.ModId,
                    TotalChunks = result.Data.TotalChunks,
                    ExpiresAt = DateTime.Parse(result.Data.ExpiresAt)
                };
            }

            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to get download metadata");
            return null;
        }
    }

    /// <summary>
    /// 创建或恢复下载任务
    /// </summary>
    private ResumableDownloadTask CreateOrResumeTask(int modId, string token, DownloadMetadata metadata)
    {
        // 检查是否有之前的进度
        ResumableDownloadTask savedTask = LoadTaskProgress(modId);
        
        // LoadTaskProgress returns a record only when its token has not yet expired, so reaching
        // here means on-disk chunk files and byte counts can be reused.
        if (savedTask != null)
        {
            Log.Information("Resuming download for mod {ModId}: {Completed}/{Total} chunks completed", 
                modId, savedTask.CompletedChunks.Count, metadata.TotalChunks);
            
            // 更新token(可能已过期)
            savedTask.DownloadToken = token;
            // The restored task keeps TotalChunks, completed indexes and partial byte counts from
            // the file. Only the token, expiry, status and cancellation source are replaced, the
            // last two because LoadTaskProgress leaves them unset.
            savedTask.TokenExpiresAt = metadata.ExpiresAt;
            savedTask.Status = DownloadStatus.Downloading;
            savedTask.CancellationTokenSource = new CancellationTokenSource();
            
            return savedTask;
        }

        // 创建新任务
        Log.Information("Creating new download task for mod {ModId}", modId);
        // A new task starts with no completed chunks and no byte counts, so each chunk file is
        // truncated to empty when first written.
        return new ResumableDownloadTask
        {
            ModId = modId,
            DownloadToken = token,
            TokenExpiresAt = metadata.ExpiresAt,
            TotalChunks = metadata.TotalChunks,
            CompletedChunks = new ConcurrentBag<int>(),
            ChunkProgress = new ConcurrentDictionary<int, ChunkDownloadProgress>(),
            Status = DownloadStatus.Downloading,
            StartTime = DateTime.Now,
            CancellationTokenSource = new CancellationTokenSource()
        };
    }

    /// <summary>
    /// 下载所有未完成的分块
    /// </summary>
    private async Task DownloadChunksAsync(ResumableDownloadTask task)
    {
        try
        {
            Log.Information("Downloading {TotalChunks} chunks for mod {ModId}", 
                task.TotalChunks, task.ModId);

            // 创建下载任务队列
            var downloadTasks = new List<Task>();
            // Works as a sliding window: once three chunk tasks are pending, one must finish
            // before the next index is scheduled. With 7 chunks and none done, chunks 0, 1 and 2
            // start; when one ends, 3 starts, and so on, leaving at most three for the final
            // WhenAll.
            int maxConcurrent = 3; // 最多3个并发下载

            for (int i = 0; i < task.TotalChunks; i++)
            {
                // 跳过已完成的分块
                if (task.CompletedChunks.Contains(i))
                {
                    Log.Debug("Chunk {ChunkIndex} already completed, skipping", i);
                    continue;
                }

                int chunkIndex = i;
                downloadTasks.Add(DownloadChunkWithRetryAsync(task, chunkIndex));

                // 控制并发数
                if (downloadTasks.Count >= maxConcurrent)
                {
                    // Awaiting the finished task rethrows its exception. A chunk that used up its
                    // retries therefore ends this loop in the outer catch, while the other pending
                    // chunk tasks keep running without being awaited.
                    Task completedTask = await Task.WhenAny(downloadTasks);
                    downloadTasks.Remove(completedTask);
                    await completedTask;
                }

                // 每完成5个分块保存一次进度
                if (task.CompletedChunks.Count % 5 == 0 && task.Status != DownloadStatus.Cancelled)
                {
                    // The check runs once per scheduled index and also matches a count of 0. So
                    // the first pass saves before any chunk has finished, and one multiple of five
                    // can trigger several saves in a row.
                    SaveTaskProgress(task);
                }
            }

            // 等待所有任务完成
            await Task.WhenAll(downloadTasks);

            // 验证并合并文件
            if (task.CompletedChunks.Count == task.TotalChunks)
            {
                // Completion is judged on chunk count alone, so it still runs if a cancel arrived
                // after the last chunk finished. A failure inside it is rethrown to the catch
                // below.
                await CompleteDownloadAsync(task);
            }
            // A cancelled download has already left the active map and the progress file.
            else if (task.Status != DownloadStatus.Cancelled)
            {
                Log.Error("Download incomplete: {Completed}/{Total} chunks", 
                    task.CompletedChunks.Count, task.TotalChunks);
                // Reached when some chunk stopped without being marked complete and without
                // throwing, as after five short reads. The partial byte counts are saved so a
                // later start resumes from them.
                task.Status = DownloadStatus.Failed;
                SaveTaskProgress(task);
                // Leaving the active map lets a later start resume from the saved progress.
                _activeTasks.TryRemove(new KeyValuePair<int, ResumableDownloadTask>(task.ModId, task));
                OnDownloadError?.Invoke(this, new DownloadErrorEventArgs
                {
                    ModId = task.ModId,
                    Error = "Download incomplete"
                });
            }
        }
        catch (Exception ex)
        {
            // Any exception from a chunk or from merging ends here. The pair-based TryRemove
            // deletes the entry only if it still maps to this exact task object, so a newer task
            // for the same mod is not dropped.
            Log.Error(ex, "Download error for mod {ModId}", task.ModId);
            task.Status = DownloadStatus.Failed;
            SaveTaskProgress(task);
            _activeTasks.TryRemove(new KeyValuePair<int, ResumableDownloadTask>(task.ModId, task));
            
            OnDownloadError?.Invoke(this, new DownloadErrorEventArgs
            {
                ModId = task.ModId,
                Error = ex.Message
            });
        }
    }

    /// <summary>
    /// 下载单个分块(带重试机制)
    /// </summary>
    private async Task DownloadChunkWithRetryAsync(ResumableDownloadTask task, int chunkIndex)
    {
        // Up to five attempts per chunk share one counter. A thrown error backs off before
        // retrying, while a short but successful read retries at once from the new offset.
        // Cancellation is checked only at the top of each attempt, so a body already streaming is
        // read to its end.
        int retryCount = 0;
        int baseDelayMs = 1000;

        while (retryCount < 5)
        {
            try
            {
                if (task.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    Log.Debug("Chunk {ChunkIndex} download cancelled", chunkIndex);
                    // Leaving here returns normally, with the chunk not marked complete.
                    break;
                }

                // 创建下载请求(支持断点续传)
                ChunkDownloadProgress chunkProgress = task.ChunkProgress.GetOrAdd(chunkIndex, 
                    new ChunkDownloadProgress { ChunkIndex = chunkIndex, DownloadedBytes = 0 });

                // The progress object from GetOrAdd above persists across retries and may hold a
                // count restored from the file. The URL embeds the token issued for this start,
                // not the saved one.
                string chunkUrl = $"{_apiBaseUrl}/api/download/{task.DownloadToken}/{task.ModId}/chunks/{chunkIndex}";
                var request = new HttpRequestMessage(HttpMethod.Get, chunkUrl);

                // 如果已经下载了部分数据,使用Range请求续传
                if (chunkProgress.DownloadedBytes > 0)
                {
                    // Sends an open-ended range, bytes=N-, asking for everything after the bytes
                    // already on disk. For example, holding 300 of 1000 bytes gives bytes=300-.
                    request.Headers.Range = new RangeHeaderValue(chunkProgress.DownloadedBytes, null);
                    Log.Debug("Resuming chunk {ChunkIndex} from byte {Offset}", 
                        chunkIndex, chunkProgress.DownloadedBytes);
                }

                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered, and the using disposes the response on every path, including retries.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // 获取分块大小
                long chunkSize;
                // For a 206 reply the size is the full length from Content-Range, which matches
                // DownloadedBytes because that counter includes bytes already held. In the
                // example, bytes 300-999/1000 gives 1000, and 300 held plus 700 streamed reaches
                // it. With no known length the size is 0, and any attempt counts as complete.
                if (response.StatusCode == System.Net.HttpStatusCode.PartialContent && 
                    response.Content.Headers.ContentRange != null)
                {
                    chunkSize = response.Content.Headers.ContentRange.Length ?? 0;
                    Log.Debug("Chunk {ChunkIndex} partial download: {From}-{To}/{Total}", 
                        chunkIndex,
                        response.Content.Headers.ContentRange.From,
                        response.Content.Headers.ContentRange.To,
                        chunkSize);
                }
                else
                {
                    // For a full reply the size is the body's Content-Length, or 0 when that
                    // header is absent.
                    chunkSize = response.Content.Headers.ContentLength ?? 0;
                }

                // 保存到磁盘
                string chunkFilePath = GetChunkFilePath(task.ModId, chunkIndex);
                // Creates chunks_{modId} on first use; CompleteDownloadAsync removes the folder
                // once it is empty.
                Directory.CreateDirectory(Path.GetDirectoryName(chunkFilePath));

                // The file is cut to DownloadedBytes and written from there, so it lines up with
                // the Range offset sent above even when bytes were written after the last saved
                // progress; with no saved bytes it is emptied, which also drops leftovers from an
                // expired earlier download.
                using (var fileStream = new FileStream(chunkFilePath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fileStream.SetLength(chunkProgress.DownloadedBytes);
                    fileStream.Position = chunkProgress.DownloadedBytes;
                    using (var networkStream = await response.Content.ReadAsStreamAsync())
                    {
                        // Progress is raised after every buffer of up to 8 KB, so the number of
                        // events grows with file size.
                        byte[] buffer = new byte[8192];
                        int bytesRead;

                        while ((bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            // Only this chunk's own task updates the counter, while ReportProgress
                            // and SaveTaskProgress read it from other threads as it grows.
                            chunkProgress.DownloadedBytes += bytesRead;

                            // 更新进度
                            ReportProgress(task);
                        }
                    }
                }

                // 检查下载是否完成
                if (chunkProgress.DownloadedBytes >= chunkSize)
                {
                    // Removing the entry from ChunkProgress keeps a finished chunk out of the
                    // in-flight byte sum and out of the saved partial counts. The index in
                    // CompletedChunks is what later runs skip on.
                    task.CompletedChunks.Add(chunkIndex);
                    task.ChunkProgress.TryRemove(chunkIndex, out _);
                    Log.Debug("Chunk {ChunkIndex} completed ({Size} bytes)", chunkIndex, chunkProgress.DownloadedBytes);
                    break;
                }
                else
                {
                    Log.Warning("Chunk {ChunkIndex} incomplete: {Downloaded}/{Total} bytes", 
                        chunkIndex, chunkProgress.DownloadedBytes, chunkSize);
                    // A short read leaves the file and counter where they stopped, so the next
                    // attempt asks for the rest with no delay.
                    retryCount++;
                }
            }
            catch (Exception ex)
            {
                // This counter is shared with the short-read path, so earlier short reads reduce
                // how many thrown errors are tolerated.
                retryCount++;
                int delayMs = CalculateExponentialBackoff(retryCount, baseDelayMs);
                
                Log.Warning(ex, "Chunk {ChunkIndex} download failed (Attempt {Retry}/{MaxRetries}), retrying in {Delay}ms",
                    chunkIndex, retryCount, 5, delayMs);

                // On the fifth failure the exception is rethrown without a delay, so backoff only
                // runs after attempts 1 to 4.
                if (retryCount >= 5)
                {
                    Log.Error("Chunk {ChunkIndex} download failed after {MaxRetries} retries", 
                        chunkIndex, 5);
                    throw;
                }

                await Task.Delay(delayMs);
            }
        }
    }

    /// <summary>
    /// 计算指数退避延迟
    /// </summary>
    private int CalculateExponentialBackoff(int retryCount, int baseDelayMs)
    {
        // 指数退避: delay = baseDelay * 2^(retryCount-1) + random(0, 500)
        double exponentialDelay = baseDelayMs * Math.Pow(2, retryCount - 1);
        // With the 1000 ms base, delays before jitter are 1000, 2000, 4000 and 8000 ms for retry
        // counts 1 to 4, so the 30 second cap is not reached from DownloadChunkWithRetryAsync.
        // Jitter adds 0 to 499 ms.
        int randomJitter = new Random().Next(0, 500);
        return (int)Math.Min(exponentialDelay + randomJitter, 30000); // 最大30秒
    }

    /// <summary>
    /// 报告下载进度
    /// </summary>
    private void ReportProgress(ResumableDownloadTask task)
    {
        // Progress is measured in whole chunks: with 2 of 8 chunks done it reports 25, however far
        // the running chunks have got.
        double progress = (double)task.CompletedChunks.Count / task.TotalChunks * 100;
        
        // Only chunks still in ChunkProgress are summed, so this counts bytes of unfinished chunks
        // rather than a running total for the mod. TotalBytes is always reported as 0.
        long downloadedBytes = 0;
        // Enumerating a ConcurrentDictionary while other chunk tasks add and remove entries does
        // not throw; it sees a moment-to-moment view.
        foreach (ChunkDownloadProgress chunk in task.ChunkProgress.Values)
        {
            downloadedBytes += chunk.DownloadedBytes;
        }

        OnDownloadProgress?.Invoke(this, new DownloadProgressEventArgs
        {
            ModId = task.ModId,
            ModName = $"Mod {task.ModId}",
            Progress = progress,
            DownloadedBytes = downloadedBytes,
            TotalBytes = 0
        });
    }

    /// <summary>
    /// 完成下载(合并分块并验证)
    /// </summary>
    private async Task CompleteDownloadAsync(ResumableDownloadTask task)
    {
        try
        {
            Log.Information("Completing download for mod {ModId}...", task.ModId);
            // Status stays Downloading during the merge and becomes Completed only after the
            // output file has been written.
            task.Status = DownloadStatus.Downloading;

            // 合并所有分块
            string outputFilePath = Path.Combine(_downloadDirectory, $"mod_{task.ModId}.zip");
            // The merge runs on a thread-pool thread with synchronous streams. Chunks are appended
            // strictly in index order into mod_{id}.zip, which FileMode.Create overwrites if it
            // exists. A missing chunk file throws, and that exception is rethrown to
            // DownloadChunksAsync.
            await Task.Run(() =>
            {
                using (var outputStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write))
                {
                    for (int i = 0; i < task.TotalChunks; i++)
                    {
                        string chunkFilePath = GetChunkFilePath(task.ModId, i);
                        if (!File.Exists(chunkFilePath))
                        {
                            throw new FileNotFoundException($"Chunk {i} not found", chunkFilePath);
                        }

                        using (var chunkStream = new FileStream(chunkFilePath, FileMode.Open, FileAccess.Read))
                        {
                            chunkStream.CopyTo(outputStream);
                        }

                        // Each chunk file is deleted as soon as it has been copied, before the
                        // next one is read.
                        File.Delete(chunkFilePath);
                    }
                }
            });

            // 清理临时分块文件
            string chunksDir = Path.Combine(_downloadDirectory, $"chunks_{task.ModId}");
            // The folder is removed only when nothing else is left in it, since Directory.Delete
            // without recursion throws on a non-empty folder.
            if (Directory.Exists(chunksDir) && !Directory.EnumerateFileSystemEntries(chunksDir).Any())
            {
                Directory.Delete(chunksDir);
            }

            // EndTime is set before the completion event so the cast of the nullable difference
            // has a value. The active entry is removed only after the event, so a handler that
            // calls StartDownloadAsync for the same mod is refused.
            task.Status = DownloadStatus.Completed;
            task.EndTime = DateTime.Now;
            task.OutputFilePath = outputFilePath;

            Log.Information("Download completed for mod {ModId} -> {FilePath}", 
                task.ModId, outputFilePath);

            // 删除进度文件
            DeleteTaskProgress(task.ModId);

            // 发送完成事件
            OnDownloadCompleted?.Invoke(this, new DownloadCompletedEventArgs
            {
                ModId = task.ModId,
                ModName = $"Mod {task.ModId}",
                FilePath = outputFilePath,
                FileSize = new FileInfo(outputFilePath).Length,
                Duration = (TimeSpan)(task.EndTime - task.StartTime)
            });

            // 移除活动任务
            _activeTasks.TryRemove(task.ModId, out _);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to complete download for mod {ModId}", task.ModId);
            // Only the status is set here; saving progress and removing the active entry are left
            // to the catch in DownloadChunksAsync that receives the rethrow.
            task.Status = DownloadStatus.Failed;
            throw;
        }
    }

    /// <summary>
    /// 获取分块文件路径
    /// </summary>
    private string GetChunkFilePath(int modId, int chunkIndex)
    {
        // This path must match the chunksDir built in CompleteDownloadAsync, which cleans up the
        // folder.
        string chunkDir = Path.Combine(_downloadDirectory, $"chunks_{modId}");
        return Path.Combine(chunkDir, $"chunk_{chunkIndex}.dat");
    }

    /// <summary>
    /// 保存任务进度
    /// </summary>
    private void SaveTaskProgress(ResumableDownloadTask task)
    {
        try
        {
            lock (_progressFileLock)
            {
                // The whole map is reread inside the lock, so entries written for other mods in
                // the meantime are kept. Only this mod's entry is replaced before the file is
                // rewritten in full.
                var savedData = LoadAllProgress();
                // CompletedChunks and ChunkProgress are copied into plain collections while chunk
                // tasks may still be changing them, and the copy is serialized at once inside the
                // lock.
                savedData[task.ModId] = new SavedDownloadProgress
                {
                    ModId = task.ModId,
                    DownloadToken = task.DownloadToken,
                    TokenExpiresAt = task.TokenExpiresAt,
                    TotalChunks = task.TotalChunks,
                    CompletedChunks = task.CompletedChunks.ToList(),
                    ChunkProgress = task.ChunkProgress.ToDictionary(kv => kv.Key, kv => kv.Value),
                    StartTime = task.StartTime,
                    LastSaved = DateTime.Now
                };

                string json = JsonSerializer.Serialize(savedData, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_progressFilePath, json);
            }

            Log.Debug("Saved progress for mod {ModId}: {Completed}/{Total} chunks", 
                task.ModId, task.CompletedChunks.Count, task.TotalChunks);
        }
        catch (Exception ex)
        {
            // Save errors are only logged, so the download carries on even if its progress was not
            // written.
            Log.Warning(ex, "Failed to save progress for mod {ModId}", task.ModId);
        }
    }

    /// <summary>
    /// 加载任务进度
    /// </summary>
    private ResumableDownloadTask LoadTaskProgress(int modId)
    {
        try
        {
            // The file is read without the lock; only the delete on expiry goes through it.
            var savedData = LoadAllProgress();
            if (savedData.TryGetValue(modId, out SavedDownloadProgress saved))
            {
                // 检查token是否过期
                if (saved.TokenExpiresAt <= DateTime.Now)
                {
                    Log.Warning("Saved progress for mod {ModId} has expired token, starting fresh", modId);
                    // Expiry is checked against DateTime.Now at the moment of resuming. An expired
                    // record is removed from the file, and the caller then builds a new task.
                    DeleteTaskProgress(modId);
                    return null;
                }

                // Status and CancellationTokenSource are left unset here; CreateOrResumeTask fills
                // both before the task is used.
                return new ResumableDownloadTask
                {
                    ModId = saved.ModId,
                    DownloadToken = saved.DownloadToken,
                    TokenExpiresAt = saved.TokenExpiresAt,
                    TotalChunks = saved.TotalChunks,
                    CompletedChunks = new ConcurrentBag<int>(saved.CompletedChunks),
                    ChunkProgress = new ConcurrentDictionary<int, ChunkDownloadProgress>(saved.ChunkProgress),
                    StartTime = saved.StartTime
                };
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load progress for mod {ModId}", modId);
        }
        
        return null;
    }

    /// <summary>
    /// 加载所有保存的进度
    /// </summary>
    private Dictionary<int, SavedDownloadProgress> LoadAllProgress()
    {
        // Every failure returns an empty map: no file, a JSON null, or unreadable content. Because
        // SaveTaskProgress writes back what this returns, an unreadable file is replaced by one
        // holding only the mod being saved.
        if (!File.Exists(_progressFilePath))
        {
            return new Dictionary<int, SavedDownloadProgress>();
        }

        try
        {
            string json = File.ReadAllText(_progressFilePath);
            // Default serializer options are used for both reading and writing, so property names
            // round-trip unchanged, and integer keys are stored as JSON property names.
            return JsonSerializer.Deserialize<Dictionary<int, SavedDownloadProgress>>(json) 
                   ?? new Dictionary<int, SavedDownloadProgress>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load saved progress");
            return new Dictionary<int, SavedDownloadProgress>();
        }
    }

    /// <summary>
    /// 从文件加载进度
    /// </summary>
    private void LoadSavedProgress()
    {
        try
        {
            // Runs once from the constructor. Only the progress records are pruned here; chunk
            // files left on disk by those downloads are not touched.
            var savedData = LoadAllProgress();
            Log.Information("Loaded {Count} saved download(s)", savedData.Count);

            // 清理过期的进度
            var expiredModIds = savedData
                .Where(kv => kv.Value.TokenExpiresAt <= DateTime.Now)
                .Select(kv => kv.Key)
                .ToList();

            // Each expired id triggers its own locked read and rewrite of the file through
            // DeleteTaskProgress.
            if (expiredModIds.Any())
            {
                Log.Information("Cleaning up {Count} expired download(s)", expiredModIds.Count);
                foreach (int modId in expiredModIds)
                {
                    DeleteTaskProgress(modId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load saved progress");
        }
    }

    /// <summary>
    /// 删除任务进度
    /// </summary>
    private void DeleteTaskProgress(int modId)
    {
        try
        {
            lock (_progressFileLock)
            {
                var savedData = LoadAllProgress();
                // The file is rewritten only when the mod actually had an entry, so deleting an
                // unknown id leaves it untouched.
                if (savedData.Remove(modId))
                {
                    string json = JsonSerializer.Serialize(savedData, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_progressFilePath, json);
                    Log.Debug("Deleted progress for mod {ModId}", modId);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to delete progress for mod {ModId}", modId);
        }
    }

    /// <summary>
    /// 取消下载
    /// </summary>
    public bool CancelDownload(int modId)
    {
        // Removing the entry from the active map first lets a new StartDownloadAsync for this mod
        // proceed at once, even while the old task's chunk loops are still winding down.
        if (_activeTasks.TryRemove(modId, out ResumableDownloadTask task))
        {
            // The Cancelled status stops DownloadChunksAsync from saving progress and from
            // treating the run as failed. The token is checked only between chunk attempts, so
            // chunks already streaming finish their current request.
            task.Status = DownloadStatus.Cancelled;
            task.CancellationTokenSource.Cancel();
            // The saved record is removed so a later start begins fresh; chunk files already on
            // disk are not deleted here.
            DeleteTaskProgress(modId);
            Log.Information("Download cancelled for mod {ModId}", modId);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 获取下载进度
    /// </summary>
    public DownloadProgressInfo GetProgress(int modId)
    {
        // Only downloads in the active map are reported, so a finished, failed or cancelled mod
        // returns null.
        if (_activeTasks.TryGetValue(modId, out ResumableDownloadTask task))
        {
            // Progress is measured in whole chunks, as in ReportProgress.
            return new DownloadProgressInfo
            {
                ModId = task.ModId,
                ModName = $"Mod {task.ModId}",
                Status = task.Status,
                Progress = (double)task.CompletedChunks.Count / task.TotalChunks * 100,
                DownloadedChunks = task.CompletedChunks.Count,
                TotalChunks = task.TotalChunks,
                ElapsedTime = DateTime.Now - task.StartTime
            };
        }
        return null;
    }
}

/// <summary>
/// 可续传的下载任务
/// </summary>
internal class ResumableDownloadTask
{
    /// <summary>
    /// In-memory state of one mod's download, shared by its concurrent chunk tasks. The collections
    /// are concurrent types because up to three chunk downloads update them at once.
    /// </summary>
    public int ModId { get; set; }
    public string DownloadToken { get; set; }
    public DateTime TokenExpiresAt { get; set; }
    public int TotalChunks { get; set; }
    /// <summary>
    /// Indexes of chunks whose bytes are fully on disk; DownloadChunksAsync compares their count
    /// with TotalChunks to decide whether to merge.
    /// </summary>
    public ConcurrentBag<int> CompletedChunks { get; set; }
    /// <summary>
    /// Byte counts for chunks that have started but not finished; an entry leaves when its chunk
    /// completes.
    /// </summary>
    public ConcurrentDictionary<int, ChunkDownloadProgress> ChunkProgress { get; set; }
    public DownloadStatus Status { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string OutputFilePath { get; set; }
    /// <summary>
    /// Replaced on every start or resume, because LoadTaskProgress does not restore it.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource { get; set; }
}

/// <summary>
/// 分块下载进度
/// </summary>
internal class ChunkDownloadProgress
{
    public int ChunkIndex { get; set; }
    /// <summary>
    /// Bytes of this chunk already written to its file, used as the Range start on the next
    /// attempt.
    /// </summary>
    public long DownloadedBytes { get; set; }
}

/// <summary>
/// 下载元数据
/// </summary>
internal class DownloadMetadata
{
    public int ModId { get; set; }
    public int TotalChunks { get; set; }
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// 保存的下载进度(用于持久化)
/// </summary>
internal class SavedDownloadProgress
{
    /// <summary>
    /// JSON form of a ResumableDownloadTask, stored as a value in the progress file's dictionary
    /// keyed by mod id.
    /// </summary>
    public int ModId { get; set; }
    public string DownloadToken { get; set; }
    public DateTime TokenExpiresAt { get; set; }
    public int TotalChunks { get; set; }
    public List<int> CompletedChunks { get; set; }
    public Dictionary<int, ChunkDownloadProgress> ChunkProgress { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime LastSaved { get; set; }
}

/// <summary>
/// 下载进度响应
/// </summary>
internal class DownloadProgressResponse
{
    /// <summary>
    /// Shape of the metadata reply from the progress endpoint, read with case-insensitive property
    /// names.
    /// </summary>
    public bool Success { get; set; }
    public DownloadProgressData Data { get; set; }
}

/// <summary>
/// 下载进度数据
/// </summary>
internal class DownloadProgressData
{
    public int ModId { get; set; }
    public int TotalChunks { get; set; }
    /// <summary>
    /// Kept as a string and parsed with DateTime.Parse in GetDownloadMetadataAsync; a value it
    /// cannot parse makes that method return null.
    /// </summary>
    public string ExpiresAt { get; set; }
}
