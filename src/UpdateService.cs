/*
 * Checks a remote JSON document for a newer version, downloads the installer to the temp folder,
 * and replaces the running executable through a generated batch script before exiting.
 * CheckForUpdateAsync returns UpdateInfo only for a newer version; DownloadUpdateAsync stores the
 * finished file path in _downloadedUpdateFile; InstallAndRestart does nothing unless that field
 * names an existing file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DrataVan
{
    /// <summary>
    /// Defaults apply to fields missing from the JSON; an empty DownloadUrl makes the check return
    /// null.
    /// </summary>
    public class UpdateInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0.0";
        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; } = "";
        [JsonProperty("changelog")]
        public string? Changelog { get; set; }
        [JsonProperty("mandatory")]
        public bool Mandatory { get; set; } = false;
    }

    public class UpdateService
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Set only by a successful download on this instance, and read by InstallAndRestart.
        /// </summary>
        private string? _downloadedUpdateFile;

        /// <summary>
        /// Uses 2.0.1 when the assembly carries no version.
        /// </summary>
        public Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(2, 0, 1);

        public async Task<UpdateInfo?> CheckForUpdateAsync(string versionUrl)
        {
            try
            {
                // A seconds timestamp in the query makes each request URL unique so caches do not
                // return an old answer.
                var uniqueUrl = $"{versionUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                var json = await _httpClient.GetStringAsync(uniqueUrl);
                if (string.IsNullOrWhiteSpace(json)) return null;

                var info = JsonConvert.DeserializeObject<UpdateInfo>(json);
                if (info == null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.DownloadUrl))
                    return null;

                if (Version.TryParse(info.Version, out var remoteVersion))
                {
                    var current = CurrentVersion;
                    // Normalize undefined (negative) components before comparing
                    var safeRemote = new Version(Math.Max(0, remoteVersion.Major), Math.Max(0, remoteVersion.Minor), Math.Max(0, remoteVersion.Build));
                    var safeCurrent = new Version(Math.Max(0, current.Major), Math.Max(0, current.Minor), Math.Max(0, current.Build));

                    if (safeRemote > safeCurrent)
                    {
                        Console.WriteLine($"[UpdateService] Newer version available: {safeRemote} (Current: {safeCurrent})");
                        return info;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, parse and HTTP errors all mean no update.
                Console.WriteLine($"[UpdateService] Update check skipped: {ex.Message}");
            }
            return null;
        }

        public async Task<bool> DownloadUpdateAsync(UpdateInfo update, Action<int>? onProgress = null)
        {
            try
            {
                // Keeps only letters, digits and dots for the file name, so "2.1.0-beta/x" becomes
                // "2.1.0betax".
                var safeVersion = new string((update.Version ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '.').ToArray());
                var tempFile = Path.Combine(Path.GetTempPath(), "TalnoBexUpdate_v" + safeVersion + ".exe");
                var tempPartFile = tempFile + ".tmp";

                // A leftover partial file from an earlier attempt is removed first.
                if (File.Exists(tempPartFile)) { try { File.Delete(tempPartFile); } catch { } }

                using var response = await _httpClient.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                long totalBytes = response.Content.Headers.ContentLength ?? 0;
                long downloadedBytes = 0;

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fs = new FileStream(tempPartFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536];
                    int lastPct = -1;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fs.WriteAsync(buffer, 0, read);
                        downloadedBytes += read;
                        // Without Content-Length no progress is reported.
                        if (totalBytes > 0)
                        {
                            int pct = (int)((downloadedBytes * 100) / totalBytes);
                            if (pct != lastPct)
                            {
                                lastPct = pct;
                                onProgress?.Invoke(pct);
                            }
                        }
                    }
                }

                // An older download of the same version is replaced.
                if (File.Exists(tempFile)) { try { File.Delete(tempFile); } catch { } }
                File.Move(tempPartFile, tempFile);

                // Accept only downloads larger than 500KB to reject broken error pages
                var fileInfo = new FileInfo(tempFile);
                // A smaller file stays in the temp folder, the field is not set, and false is
                // returned.
                if (fileInfo.Length > 500 * 1024)
                {
                    _downloadedUpdateFile = tempFile;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Download update failed: {ex.Message}");
            }
            return false;
        }

        public void InstallAndRestart()
        {
            if (string.IsNullOrEmpty(_downloadedUpdateFile) || !File.Exists(_downloadedUpdateFile))
                return;

            try
            {
                // Falls back to the first command-line argument when the main module path is
                // unavailable.
                var currentExe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(currentExe))
                {
                    currentExe = Environment.GetCommandLineArgs()[0];
                }

                var batFile = Path.Combine(Path.GetTempPath(), $"talnobex_update_{Guid.NewGuid():N}.bat");
                // The script waits a second, then retries the move once a second until the
                // downloaded file is gone, for at most 30 tries, because the running executable
                // stays locked until this process exits. It then starts the executable either way
                // and deletes itself.
                var batContent = $@"@echo off
chcp 65001 >nul
timeout /t 1 /nobreak >nul
set tries=0
:retry
move /y ""{_downloadedUpdateFile}"" ""{currentExe}"" >nul 2>&1
if not exist ""{_downloadedUpdateFile}"" goto run
set /a tries+=1
if %tries% geq 30 goto run
timeout /t 1 /nobreak >nul
goto retry
:run
start """" ""{currentExe}""
del ""%~f0""
";
                // Written without a byte-order mark so cmd reads the first line as plain @echo
                // off; chcp 65001 lets paths with non-ASCII characters pass through.
                File.WriteAllText(batFile, batContent, new System.Text.UTF8Encoding(false));

                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{batFile}\"",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                });

                // Exits at once so the executable file is released for the script's move; if
                // anything above throws, the process keeps running and only logs.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[UpdateService] Restart error: {ex.Message}");
            }
        }
    }
}
