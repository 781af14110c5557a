/*
 * Picks the most relevant log after the game exits and turns it into a Turkish title, message and
 * recommendation for display. Sources are tried in a fixed order: the newest crash report, then
 * the last 200 lines of logs/latest.log, then the last 150 lines of the newest hs_err_pid log. The
 * first source with non-blank text wins. That text is matched against known error phrases in
 * order, and its last 8000 characters go into Details behind a header that names the source and
 * the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace DrataVan
{
    /// <summary>
    /// Serialized with camelCase names for the web interface; the string fields start empty rather
    /// than null.
    /// </summary>
    public class CrashResult
    {
        [Newtonsoft.Json.JsonProperty("hasCrash")]
        public bool HasCrash { get; set; }

        [Newtonsoft.Json.JsonProperty("title")]
        public string Title { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("message")]
        public string Message { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("recommendation")]
        public string Recommendation { get; set; } = "";

        [Newtonsoft.Json.JsonProperty("details")]
        public string Details { get; set; } = "";
    }

    public static class CrashAnalyzer
    {
        public static CrashResult Analyze(string gameDir, int exitCode)
        {
            // HasCrash is set to true for every result, whatever the logs contain.
            var result = new CrashResult { HasCrash = true };
            string logContent = "";
            string sourceFile = "";

            // 1. Look for the latest crash report
            var crashReportsDir = Path.Combine(gameDir, "crash-reports");
            if (Directory.Exists(crashReportsDir))
            {
                // The newest .txt file by last write time is chosen; if that report is blank or
                // unreadable, the code does not fall back to an older one.
                var latestCrash = new DirectoryInfo(crashReportsDir)
                    .GetFiles("*.txt")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();

                if (latestCrash != null)
                {
                    var content = ReadFileSafe(latestCrash.FullName);
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        logContent = content;
                        sourceFile = "Crash Report: " + latestCrash.Name;
                    }
                }
            }

            // 2. If no crash report, look at latest.log
            if (string.IsNullOrEmpty(logContent))
            {
                var latestLog = Path.Combine(gameDir, "logs", "latest.log");
                if (File.Exists(latestLog))
                {
                    var content = ReadFileSafe(latestLog, 200); // Read only the last 200 lines
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        logContent = content;
                        sourceFile = "logs/latest.log";
                    }
                }
            }

            // 3. Look for JVM crash log (hs_err_pid...)
            if (string.IsNullOrEmpty(logContent))
            {
                // Reached only when neither earlier source produced text; matching files are
                // searched directly in the game folder and not in its subfolders.
                var latestJvmCrash = new DirectoryInfo(gameDir)
                    .GetFiles("hs_err_pid*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();

                if (latestJvmCrash != null)
                {
                    var content = ReadFileSafe(latestJvmCrash.FullName, 150);
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        logContent = content;
                        sourceFile = latestJvmCrash.Name;
                    }
                }
            }

            // 4. Analyze known patterns
            if (logContent.Contains("OutOfMemoryError") || logContent.Contains("insufficient memory") || logContent.Contains("GC overhead limit"))
            {
                // The checks are ordinal, case-sensitive and tried in order, with the first match
                // winning, so a log containing both OutOfMemoryError and OpenGL is reported as a
                // memory problem.
                result.Title = "Yetersiz Bellek (RAM) Hatası";
                result.Message = "Minecraft için ayrılan bellek miktarı oyunun yüklenmesine yetmedi.";
                result.Recommendation = "Launcher sağ altındaki Ayarlar çarkına tıklayın ve RAM miktarını en az 4 GB veya 6 GB seviyesine yükseltin.";
            }
            else if (logContent.Contains("Pixel format not accelerated") || logContent.Contains("org.lwjgl.LWJGLException") || logContent.Contains("OpenGL") || logContent.Contains("WGL") || logContent.Contains("GLFW error 65542"))
            {
                // Any log that mentions OpenGL or WGL anywhere lands here, unless a memory phrase
                // matched first.
                result.Title = "Ekran Kartı / OpenGL Hatası";
                result.Message = "Ekran kartınız Minecraft'ın ihtiyaç duyduğu OpenGL hızlandırmasını sağlayamadı.";
                result.Recommendation = "Ekran kartınızın (NVIDIA, AMD veya Intel) sürücülerini resmi üretici sitesinden en güncel sürüme güncelleyin.";
            }
            else if (logContent.Contains("UnsupportedClassVersionError") || logContent.Contains("class file version 65") || logContent.Contains("has been compiled by a more recent version"))
            {
                result.Title = "Java Sürüm Uyumsuzluğu";
                result.Message = "Minecraft 1.21.1 ve Cobblemon için Java 21 gereklidir, sisteminizde eski bir Java algılandı.";
                result.Recommendation = "Launcher otomatik olarak Java 21 indirecektir. Yeniden başlatmayı deneyebilirsiniz.";
            }
            else if (logContent.Contains("net.fabricmc.loader.impl.FormattedException") || logContent.Contains("Incompatible mods found"))
            {
                result.Title = "Mod Çakışması / Uyumsuzluk";
                result.Message = "Yüklü modlar arasında birbiriyle veya Fabric sürümüyle çakışma oluştu.";
                result.Recommendation = "Mod klasörünüze harici mod eklediyseniz kaldırın ve Launcher'ın 'Oyna' butonuna basarak modları eşitlemesini sağlayın.";
            }
            else
            {
                // This is also the result when no source produced text, because every Contains
                // check fails on an empty string.
                result.Title = "Oyun Beklenmedik Şekilde Kapandı";
                result.Message = $"Minecraft çıkış kodu {exitCode} ile kapandı.";
                result.Recommendation = "Hata detaylarını 'Kopyala' butonuna tıklayarak kopyalayabilir ve Discord sunucumuzdaki #destek kanalından yardım alabilirsiniz.";
            }

            // With no source text, the details explain that no crash report was produced instead
            // of showing a log.
            if (string.IsNullOrWhiteSpace(logContent))
            {
                result.Details = $"[Exit Code: {exitCode}]\nMinecraft çıkış kodu ({exitCode}) ile kapandı.\nHerhangi bir crash-reports dosyası üretilmedi.\nLütfen RAM miktarını veya ekran kartı ayarlarını kontrol edip tekrar deneyin.";
            }
            else
            {
                // Prepend source file name to details and truncate
                var lines = logContent;
                // Only the tail is kept: a 10000-character log keeps characters 2000 through 9999.
                if (lines.Length > 8000)
                {
                    lines = lines.Substring(lines.Length - 8000); // last 8000 chars
                }
                result.Details = $"[Kaynak: {sourceFile} | Exit Code: {exitCode}]\n{lines}";
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string for a missing or unreadable file, so callers treat a failure
        /// like an empty log; a maxLines of zero or less returns the whole file.
        /// </summary>
        private static string ReadFileSafe(string filePath, int maxLines = 0)
        {
            try
            {
                if (!File.Exists(filePath)) return "";
                
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8))
                {
                    if (maxLines <= 0)
                    {
                        return reader.ReadToEnd();
                    }

                    // The whole file is read into memory and then trimmed: with 500 lines and
                    // maxLines 200, the first 300 are skipped, and the rest are rejoined with the
                    // platform newline.
                    var lines = new List<string>();
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                    var lastLines = lines.Skip(Math.Max(0, lines.Count - maxLines));
                    return string.Join(Environment.NewLine, lastLines);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[CrashAnalyzer] ReadFileSafe error (" + filePath + "): " + ex.Message);
                return "";
            }
        }
    }
}
