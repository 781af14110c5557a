/*
 * Keeps a game directory in step with a remote JSON manifest of files. SyncAsync fetches the
 * manifest with conditional headers and picks the stale files by size, a persisted
 * size/timestamp/SHA-1 cache and parallel hashing. It then deletes top-level .jar files in mods
 * that the manifest no longer lists and downloads the rest concurrently, with retries and SHA-1
 * checks. A single-slot semaphore serializes runs on an instance; a foreground call that arrives
 * during a background run registers as observer and receives that run's progress. The cached
 * manifest, its ETag and Last-Modified, and the last clean-sync time live on the instance and let
 * repeated calls return early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Linq;

namespace DrataVan
{
    /// <summary>
    /// One record of .sync_cache.json, keyed by the normalized relative path; when Size and
    /// LastModified ticks still match the file on disk, Sha1 is trusted without rehashing.
    /// </summary>
    public class FileCacheEntry
    {
        public long Size { get; set; }
        public long LastModified { get; set; }
        public string Sha1 { get; set; } = "";
    }

    /// <summary>
    /// Progress payload passed to callbacks, serialized under the camelCase JSON names below;
    /// during downloads FileDownloaded and FileTotal carry byte counts across all files, not just
    /// the file named in FileName.
    /// </summary>
    public class SyncProgressData
    {
        [JsonProperty("step")]           public string Step           { get; set; } = "";
        [JsonProperty("message")]        public string Message        { get; set; } = "";
        [JsonProperty("percent")]        public int    Percent        { get; set; }
        [JsonProperty("fileName")]       public string FileName       { get; set; }
        [JsonProperty("fileDownloaded")] public long   FileDownloaded { get; set; }
        [JsonProperty("fileTotal")]      public long   FileTotal      { get; set; }
    }

    public class SyncEngine
    {
        private readonly string _gameDir;
        /// <summary>
        /// Set together with _cachedManifest; the conditional request and the 304 shortcut only
        /// apply when the requested URL equals this one, ignoring case.
        /// </summary>
        private string? _cachedManifestUrl;
        private string? _cachedEtag;
        private DateTimeOffset? _cachedLastModified;
        private ModpackManifest? _cachedManifest;
        /// <summary>
        /// Volatile because a foreground caller writes it while a background run reads it from
        /// download tasks.
        /// </summary>
        private volatile Action<SyncProgressData>? _foregroundProgressObserver;
        /// <summary>
        /// Static and shared by all instances; 16 connections per server suits the up to 8 parallel
        /// downloads, and the 10 minute timeout covers large files.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler { MaxConnectionsPerServer = 16 }) { Timeout = TimeSpan.FromMinutes(10) };
        /// <summary>
        /// Separate short-timeout client so an unreachable manifest host drops into offline mode
        /// within about 8 seconds.
        /// </summary>
        private static readonly HttpClient _manifestClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        /// <summary>
        /// Capacity one: only one SyncAsync body runs at a time per instance, background or
        /// foreground.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// MinValue means no run has finished clean yet, which disables both time-based shortcuts.
        /// </summary>
        private DateTime _lastCleanSyncUtc = DateTime.MinValue;

        /// <summary>
        /// The clients are static, so the Contains checks stop a second instance from adding a
        /// duplicate User-Agent value.
        /// </summary>
        public SyncEngine(string gameDir)
        {
            _gameDir = gameDir;
            if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
            {
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "DrataVan/2.0 (Windows)");
            }
            if (!_manifestClient.DefaultRequestHeaders.Contains("User-Agent"))
            {
                _manifestClient.DefaultRequestHeaders.Add("User-Agent", "DrataVan/2.0 (Windows)");
            }
        }

        /// <summary>
        /// Returns top-level zip names under resourcepacks/ from the cached manifest; for example
        /// "resourcepacks\Pack.zip" yields "Pack.zip", while "resourcepacks/sub/a.zip" is dropped
        /// by the IndexOf check. Before any manifest has been fetched it returns an empty array.
        /// </summary>
        public IReadOnlyList<string> GetManagedResourcePacks()
        {
            return _cachedManifest?.Files
                ?.Select(file => file.Path.Replace('\\', '/'))
                .Where(file => file.StartsWith("resourcepacks/", StringComparison.OrdinalIgnoreCase)
                    && file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    && file.IndexOf('/', "resourcepacks/".Length) < 0)
                .Select(file => file.Substring("resourcepacks/".Length))
                .ToArray() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Runs a sync marked as background with a no-op callback when none is given, and logs any
        /// exception instead of throwing, so callers can fire it without awaiting failure handling.
        /// </summary>
        public async Task PreSyncBackgroundAsync(string manifestUrl, Action<SyncProgressData>? onProgress = null, int completePercent = 100)
        {
            try
            {
                await SyncAsync(manifestUrl, onProgress ?? (_ => { }), completePercent, isBackground: true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SyncEngine] Background pre-sync warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Steps: early exits, manifest fetch, local check with cache and hashing, cache save,
        /// obsolete mod removal, concurrent downloads, cache update. Download and verification
        /// failures propagate out of the method; manifest failures end it quietly.
        /// </summary>
        public async Task SyncAsync(string manifestUrl, Action<SyncProgressData> onProgress, int completePercent = 100, bool isBackground = false)
        {
            // Returns before taking the lock, so an empty URL never waits on a running sync.
            if (string.IsNullOrEmpty(manifestUrl))
            {
                onProgress?.Invoke(new SyncProgressData { Step = "ready", Message = "Hazır", Percent = completePercent });
                return;
            }

            // A zero count means another run holds the lock; storing the callback lets that run's
            // reportProgress forward its download progress here while this call waits.
            if (!isBackground && _syncLock.CurrentCount == 0)
            {
                _foregroundProgressObserver = onProgress;
                onProgress?.Invoke(new SyncProgressData { Step = "syncing", Message = "Arka plan senkronizasyonu tamamlanıyor...", Percent = 15 });
            }

            await _syncLock.WaitAsync();
            try
            {
                // In a background run each report also reaches the waiting foreground observer;
                // foreground runs only call their own callback.
                Action<SyncProgressData> reportProgress = progress =>
                {
                    onProgress?.Invoke(progress);
                    if (isBackground)
                    {
                        _foregroundProgressObserver?.Invoke(progress);
                    }
                };

                // 1. Quick skip if we synced very recently and the manifest URL is unchanged
                if (!isBackground && string.Equals(_cachedManifestUrl, manifestUrl, StringComparison.OrdinalIgnoreCase) && (DateTime.UtcNow - _lastCleanSyncUtc).TotalSeconds < 30)
                {
                    onProgress?.Invoke(new SyncProgressData { Step = "complete", Message = "Dosyalar hazır (ön-doğrulama güncel)!", Percent = completePercent });
                    return;
                }

                // Background runs report nothing until they know there is something to download.
                if (!isBackground)
                {
                    onProgress?.Invoke(new SyncProgressData { Step = "manifest", Message = "Modpack güncellemeleri denetleniyor...", Percent = 12 });
                }

                ModpackManifest? manifest = null;
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
                    // Validators are sent only when a cached manifest exists for this same URL, so
                    // a 304 can always be answered from _cachedManifest.
                    if (_cachedManifest != null && string.Equals(_cachedManifestUrl, manifestUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(_cachedEtag))
                        {
                            req.Headers.TryAddWithoutValidation("If-None-Match", _cachedEtag);
                        }
                        if (_cachedLastModified.HasValue)
                        {
                            req.Headers.IfModifiedSince = _cachedLastModified.Value;
                        }
                    }

                    using var resp = await _manifestClient.SendAsync(req);
                    // A 304 with no cached manifest goes to the else branch, where
                    // EnsureSuccessStatusCode throws and the offline path runs.
                    if (resp.StatusCode == System.Net.HttpStatusCode.NotModified && _cachedManifest != null)
                    {
                        // 304 Not Modified means manifest is identical
                        if (_lastCleanSyncUtc != DateTime.MinValue && (DateTime.UtcNow - _lastCleanSyncUtc).TotalMinutes < 10)
                        {
                            _lastCleanSyncUtc = DateTime.UtcNow;
                            if (!isBackground)
                            {
                                onProgress?.Invoke(new SyncProgressData { Step = "complete", Message = "Tüm modlar ve dosyalar güncel!", Percent = completePercent });
                            }
                            return;
                        }
                        manifest = _cachedManifest;
                    }
                    else
                    {
                        resp.EnsureSuccessStatusCode();
                        var json = await resp.Content.ReadAsStringAsync();
                        // A JSON body of null gives a null manifest, which is handled by the
                        // empty-manifest check below.
                        manifest = JsonConvert.DeserializeObject<ModpackManifest>(json);
                        _cachedManifestUrl = manifestUrl;
                        _cachedManifest = manifest;
                        // The tag keeps its quotes, so it is echoed back verbatim in If-None-Match
                        // next time.
                        _cachedEtag = resp.Headers.ETag?.Tag;
                        _cachedLastModified = resp.Content.Headers.LastModified;
                    }
                }
                catch (Exception ex)
                {
                    // Any network, status or parse error ends the run without touching local
                    // files.
                    Console.WriteLine($"[SyncEngine] Manifest fetch error: {ex.Message}");
                    // Fallback: proceed in offline mode.
                    if (!isBackground)
                    {
                        onProgress?.Invoke(new SyncProgressData { Step = "ready", Message = "Çevrimdışı mod: Dosyalar güncel kabul edildi.", Percent = completePercent });
                    }
                    return;
                }

                // An empty manifest returns before the mods cleanup, so nothing is deleted in that
                // case.
                if (manifest == null || manifest.Files == null || manifest.Files.Count == 0)
                {
                    if (!isBackground)
                    {
                        onProgress?.Invoke(new SyncProgressData { Step = "ready", Message = "Hazır", Percent = completePercent });
                    }
                    return;
                }

                // Load local file hash/size cache
                string cachePath = Path.Combine(_gameDir, ".sync_cache.json");
                // A missing or unreadable cache file yields an empty cache, which only costs
                // rehashing.
                Dictionary<string, FileCacheEntry> fileCache;
                try
                {
                    if (File.Exists(cachePath))
                    {
                        var cacheJson = File.ReadAllText(cachePath, Encoding.UTF8);
                        fileCache = JsonConvert.DeserializeObject<Dictionary<string, FileCacheEntry>>(cacheJson) ?? new Dictionary<string, FileCacheEntry>(StringComparer.OrdinalIgnoreCase);
                    }
                    else
                    {
                        fileCache = new Dictionary<string, FileCacheEntry>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch
                {
                    fileCache = new Dictionary<string, FileCacheEntry>(StringComparer.OrdinalIgnoreCase);
                }

                // 2. Compute files that need downloading with ZERO or MINIMAL IO (I/O fast check)
                bool cacheChanged = false;
                List<ManifestFile> filesToDownload = new List<ManifestFile>();

                // Files whose size matches but whose cache entry is missing or outdated; they are
                // hashed in parallel below.
                var filesToHash = new List<(ManifestFile file, string normalizedPath, string targetPath, FileInfo info)>();
                foreach (var file in manifest.Files)
                {
                    var normalizedPath = file.Path.Replace('\\', '/');
                    var pathLow = normalizedPath.ToLowerInvariant();
                    // The path keeps manifest order; the normalized form is also the cache key.
                    var targetPath = Path.Combine(_gameDir, normalizedPath.Replace('/', Path.DirectorySeparatorChar));

                    // Entries that resolve outside the game directory, such as ones containing
                    // "..", are skipped entirely.
                    if (!IsInsideGameDir(targetPath))
                    {
                        Console.WriteLine($"[SyncEngine] Skipping manifest entry outside game directory: {file.Path}");
                        continue;
                    }

                    // Special config rules (existing config files are assumed customized by user, except fancymenu and cobbledollars client config):
                    if (pathLow.StartsWith("config/"))
                    {
                        // An existing config file is left as the user has it, except under the
                        // exempt folder and the one exempt file; missing config files still fall
                        // through and get downloaded.
                        if (!pathLow.StartsWith("config/fancymenu/") && 
                            !string.Equals(pathLow, "config/cobbledollars/client.json", StringComparison.OrdinalIgnoreCase))
                        {
                            if (File.Exists(targetPath))
                            {
                                continue; // Skip customized config files
                            }
                        }
                    }

                    if (!File.Exists(targetPath))
                    {
                        filesToDownload.Add(file);
                        continue;
                    }

                    var info = new FileInfo(targetPath);
                    // A size mismatch settles the case without reading the file.
                    if (info.Length != file.Size)
                    {
                        // Size differs -> definitely needs download
                        filesToDownload.Add(file);
                        continue;
                    }

                    // Size matches. Check cache for matching LastModified ticks!
                    if (fileCache.TryGetValue(normalizedPath, out var cached) && cached.Size == info.Length)
                    {
                        if (cached.LastModified == info.LastWriteTimeUtc.Ticks)
                        {
                            // Check if manifest SHA1 matches cached SHA1
                            if (!string.IsNullOrEmpty(cached.Sha1) && string.Equals(cached.Sha1, file.Sha1, StringComparison.OrdinalIgnoreCase))
                            {
                                continue; // Verified clean without hashing the file
                            }
                            filesToDownload.Add(file);
                            continue;
                        }
                    }

                    // Cache miss: Mark it for hashing
                    filesToHash.Add((file, normalizedPath, targetPath, info));
                }

                // 3. Concurrently hash and verify the remaining files list
                if (filesToHash.Count > 0)
                {
                    var hashedResults = new ConcurrentBag<(ManifestFile file, string normalizedPath, FileInfo info, string? actualSha1)>();
                    // Between 1 and 4 workers: 8 cores give 4, 2 cores give 2.
                    var opts = new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Math.Max(1, Environment.ProcessorCount)) };

                    // Parallel.ForEach blocks until all hashes finish; results go to a
                    // ConcurrentBag in no fixed order, and fileCache is only changed afterwards on
                    // this thread because Dictionary is not thread-safe.
                    Parallel.ForEach(filesToHash, opts, item =>
                    {
                        var hash = CalculateSha1(item.targetPath);
                        hashedResults.Add((item.file, item.normalizedPath, item.info, hash));
                    });

                    foreach (var hashed in hashedResults)
                    {
                        // A null hash means the file could not be read; it is not cached but is
                        // still downloaded by the next check.
                        if (hashed.actualSha1 != null && hashed.actualSha1.Length > 0)
                        {
                            fileCache[hashed.normalizedPath] = new FileCacheEntry
                            {
                                Size = hashed.info.Length,
                                LastModified = hashed.info.LastWriteTimeUtc.Ticks,
                                Sha1 = hashed.actualSha1
                            };
                            cacheChanged = true;
                        }

                        if (string.IsNullOrEmpty(hashed.actualSha1) || !string.Equals(hashed.actualSha1, hashed.file.Sha1, StringComparison.OrdinalIgnoreCase))
                        {
                            filesToDownload.Add(hashed.file);
                        }
                    }
                }

                // Save updated cache
                if (cacheChanged)
                {
                    try
                    {
                        File.WriteAllText(cachePath, JsonConvert.SerializeObject(fileCache), Encoding.UTF8);
                    }
                    catch { }
                }

                // 4. Clean up obsolete mods in mods directory automatically
                try
                {
                    // Lowercased manifest paths compared to lowercased local names, so casing
                    // differences never cause a deletion.
                    var manifestFilesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in manifest.Files)
                    {
                        var normalizedPath = file.Path.Replace('\\', '/').ToLowerInvariant();
                        manifestFilesSet.Add(normalizedPath);
                    }

                    var modsDir = Path.Combine(_gameDir, "mods");
                    if (Directory.Exists(modsDir))
                    {
                        // Only *.jar files directly in mods are considered; subfolders and other
                        // extensions are untouched. This runs even when nothing needs downloading.
                        var localModFiles = Directory.GetFiles(modsDir, "*.jar");
                        foreach (var localModFile in localModFiles)
                        {
                            // For example mods\Foo.JAR becomes "mods/foo.jar" for the lookup.
                            var relativeModPath = "mods/" + Path.GetFileName(localModFile).ToLowerInvariant();
                            if (!manifestFilesSet.Contains(relativeModPath))
                            {
                                try
                                {
                                    File.Delete(localModFile);
                                    Console.WriteLine($"[SyncEngine] Deleted obsolete mod: {localModFile}");
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[SyncEngine] Obsolete mod cleanup warning: {ex.Message}");
                }

                // Everything matched, so the clean-sync time is recorded for the 30 second and 10
                // minute shortcuts.
                if (filesToDownload.Count == 0)
                {
                    _lastCleanSyncUtc = DateTime.UtcNow;
                    if (!isBackground)
                    {
                        onProgress?.Invoke(new SyncProgressData { Step = "complete", Message = "Tüm modlar ve dosyalar güncel!", Percent = completePercent });
                    }
                    return;
                }

                // The first background report, and the point where a waiting foreground caller
                // starts receiving progress.
                if (isBackground && filesToDownload.Count > 0)
                {
                    reportProgress(new SyncProgressData { Step = "downloading", Message = $"Arka planda {filesToDownload.Count} modpack dosyası indiriliyor...", Percent = 15 });
                }

                // 5. Multithreaded concurrent parallel download
                int completedCount = 0;
                // Sizes come from the manifest; if they sum to 0, percentages fall back to
                // counting finished files.
                long totalBytesToDownload = filesToDownload.Sum(f => f.Size);
                long totalDownloadedBytes = 0; // Interlocked
                object progressLock = new object();
                // Between 2 and 8 downloads at once: 1 core gives 2, 4 cores give 4, 16 cores give
                // 8.
                int maxConcurrency = Math.Min(8, Math.Max(2, Environment.ProcessorCount));
                using var semaphore = new SemaphoreSlim(maxConcurrency);

                // Each file's task starts immediately but waits on the semaphore, so at most
                // maxConcurrency downloads are active.
                var tasks = filesToDownload.Select(async (file) =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        var localPath = Path.Combine(_gameDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                        var fileName = Path.GetFileName(file.Path);
                        // Per-file counter used to turn cumulative byte reports into deltas for
                        // the shared total.
                        long lastReportedFileBytes = 0;
                        
                        // Append version param to bust caches
                        string downloadUrl = file.Url;
                        // Adds the first 12 SHA-1 characters as a v query value, only when the URL
                        // has no query yet, so a changed file gets a distinct URL.
                        if (!string.IsNullOrEmpty(file.Sha1) && !downloadUrl.Contains("?"))
                        {
                            var cacheTag = file.Sha1.Length > 12 ? file.Sha1.Substring(0, 12) : file.Sha1;
                            downloadUrl += $"?v={cacheTag}";
                        }

                        // Maps overall bytes onto the range from 15 to completePercent. With
                        // completePercent 100 and 50 of 200 MB done: 15 + round(0.25 × 85) = 36.
                        // The span is at least 10, so with completePercent 20 the value can reach
                        // 25 and is then clamped to 20.
                        Action<long, long> onFileProgress = (downloadedBytes, totalBytes) =>
                        {
                            long deltaBytes = downloadedBytes - lastReportedFileBytes;
                            if (deltaBytes > 0)
                            {
                                Interlocked.Add(ref totalDownloadedBytes, deltaBytes);
                                lastReportedFileBytes = downloadedBytes;
                            }

                            long currentTotal = Interlocked.Read(ref totalDownloadedBytes);
                            int calculatedPercent;
                            if (totalBytesToDownload > 0)
                            {
                                calculatedPercent = 15 + (int)Math.Round(((double)currentTotal / totalBytesToDownload) * Math.Max(10, completePercent - 15));
                            }
                            else
                            {
                                calculatedPercent = 15 + (int)Math.Round(((double)completedCount / filesToDownload.Count) * Math.Max(10, completePercent - 15));
                            }
                            if (calculatedPercent > completePercent) calculatedPercent = completePercent;

                            // The lock keeps callbacks from different download tasks from running
                            // at the same time.
                            lock (progressLock)
                            {
                                reportProgress(new SyncProgressData
                                {
                                    Step = "downloading",
                                    Message = $"Hızlı İndiriliyor ({completedCount}/{filesToDownload.Count}): {fileName}",
                                    FileName = fileName,
                                    FileDownloaded = currentTotal,
                                    FileTotal = totalBytesToDownload > 0 ? totalBytesToDownload : totalBytes, // Track overall total byte scale portably
                                    Percent = calculatedPercent
                                });
                            }
                        };

                        // Throws after three failed attempts; the exception escapes through
                        // Task.WhenAll.
                        await DownloadFileWithRetryAsync(downloadUrl, localPath, onFileProgress);

                        // Verify downloaded file SHA1, retry download once if it failed; a retry
                        // that still fails fails the sync
                        if (!string.IsNullOrEmpty(file.Sha1))
                        {
                            var actualHash = CalculateSha1(localPath);
                            if (!string.Equals(actualHash, file.Sha1, StringComparison.OrdinalIgnoreCase))
                            {
                                // The second attempt adds a cb timestamp to get past any cached
                                // copy; its progress is not counted, and a second mismatch throws
                                // and fails the whole sync.
                                var sep = downloadUrl.Contains("?") ? "&" : "?";
                                var freshUrl = $"{downloadUrl}{sep}cb={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
                                await DownloadFileWithRetryAsync(freshUrl, localPath, (_, _) => { });
                                if (!string.Equals(CalculateSha1(localPath), file.Sha1, StringComparison.OrdinalIgnoreCase))
                                    throw new Exception($"Dosya doğrulanamadı ({fileName}): SHA1 uyuşmuyor.");
                            }
                        }

                        // Counted only after verification, so the shown count is of verified
                        // files.
                        var completed = Interlocked.Increment(ref completedCount);
                        var currentTotal = Interlocked.Read(ref totalDownloadedBytes);
                        
                        int finalPercent;
                        if (totalBytesToDownload > 0)
                        {
                            finalPercent = 15 + (int)Math.Round(((double)currentTotal / totalBytesToDownload) * Math.Max(10, completePercent - 15));
                        }
                        else
                        {
                            finalPercent = 15 + (int)Math.Round(((double)completed / filesToDownload.Count) * Math.Max(10, completePercent - 15));
                        }
                        if (finalPercent > completePercent) finalPercent = completePercent;

                        lock (progressLock)
                        {
                            reportProgress(new SyncProgressData
                            {
                                Step = "downloading",
                                Message = $"Tamamlandı ({completed}/{filesToDownload.Count}): {fileName}",
                                FileName = fileName,
                                FileDownloaded = currentTotal,
                                FileTotal = totalBytesToDownload,
                                Percent = finalPercent
                            });
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                });

                // If any task throws, the exception propagates here and the cache update and
                // clean-sync time below are skipped.
                await Task.WhenAll(tasks);

                // 6. Update local cache with newly downloaded verified hashes
                try
                {
                    // Stores the manifest SHA-1 with the new size and timestamp, without
                    // rehashing, so the next run can take the fast path for these files.
                    foreach (var file in filesToDownload)
                    {
                        var normalizedPath = file.Path.Replace('\\', '/');
                        var targetPath = Path.Combine(_gameDir, normalizedPath.Replace('/', Path.DirectorySeparatorChar));
                        if (File.Exists(targetPath))
                        {
                            var info = new FileInfo(targetPath);
                            fileCache[normalizedPath] = new FileCacheEntry
                            {
                                Size = info.Length,
                                LastModified = info.LastWriteTimeUtc.Ticks,
                                Sha1 = file.Sha1
                            };
                        }
                    }
                    File.WriteAllText(cachePath, JsonConvert.SerializeObject(fileCache), Encoding.UTF8);
                }
                catch { }

                _lastCleanSyncUtc = DateTime.UtcNow;
                // Unlike the early exits, this final report goes through reportProgress, so a
                // waiting foreground observer also sees completion.
                reportProgress(new SyncProgressData { Step = "complete", Message = "Güncelleme tamamlandı!", Percent = completePercent });
            }
            finally
            {
                // Only a foreground run clears the observer, since a background run never set it;
                // the lock is released on every exit path, including exceptions.
                if (!isBackground)
                {
                    _foregroundProgressObserver = null;
                }
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Compares full paths after appending a separator to the base, so a sibling such as
        /// "C:\game2" is not accepted as inside "C:\game". An empty game directory means the
        /// current directory; any path error returns false.
        /// </summary>
        private bool IsInsideGameDir(string targetPath)
        {
            try
            {
                var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_gameDir) ? "." : _gameDir);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }
                var fullPath = Path.GetFullPath(targetPath);
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Robust download: downloads to a .tmp file first, then moves it into place.
        /// </summary>
        private static async Task DownloadFileWithRetryAsync(string url, string targetPath, Action<long, long> onProgress)
        {
            // Creates missing parent folders for nested manifest paths.
            var dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var tempPath = targetPath + ".tmp";
            // Up to three attempts, waiting 1 s and then 2 s between them.
            int maxRetries = 3;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    // Without Content-Length the total is 0, the percent stays 0, and only the
                    // first chunk triggers a progress report.
                    long totalBytes = response.Content.Headers.ContentLength ?? 0;
                    long totalDownloaded = 0;

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
                    {
                        var buffer = new byte[128 * 1024];
                        var sw = Stopwatch.StartNew();
                        long lastTime = 0;
                        int lastPct = -1;
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            totalDownloaded += read;
                            long nowTime = sw.ElapsedMilliseconds;
                            int currentPct = totalBytes > 0 ? (int)((totalDownloaded * 100) / totalBytes) : 0;
                            // Reports at most every 80 ms and only when the whole percent changes,
                            // plus always at the final byte when the length is known.
                            if (totalDownloaded == totalBytes || (nowTime - lastTime >= 80 && currentPct != lastPct))
                            {
                                lastTime = nowTime;
                                lastPct = currentPct;
                                onProgress?.Invoke(totalDownloaded, totalBytes);
                            }
                        }
                    }

                    // Move from .tmp to target
                    if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                    File.Move(tempPath, targetPath);
                    return; // Success!
                }
                catch (Exception ex)
                {
                    // The partial temp file is removed before the next attempt or the final throw.
                    if (File.Exists(tempPath))
                    {
                        try { File.Delete(tempPath); } catch { }
                    }

                    if (attempt == maxRetries)
                    {
                        // The last failure is rethrown with the file name; earlier ones only delay
                        // and retry.
                        throw new Exception($"Dosya indirilemedi ({Path.GetFileName(targetPath)}): {ex.Message}");
                    }

                    await Task.Delay(1000 * attempt);
                }
            }
        }

        /// <summary>
        /// Returns 40 lowercase hex characters, or null when the file is missing or cannot be read,
        /// for example while another process locks it.
        /// </summary>
        public static string? CalculateSha1(string filePath)
        {
            if (!File.Exists(filePath)) return null;
            try
            {
                using var sha1 = SHA1.Create();
                using var stream = File.OpenRead(filePath);
                var hash = sha1.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
            catch { return null; }
        }
    }
}
