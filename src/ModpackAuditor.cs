/*
 * Compares the jar files directly inside a game directory's mods folder against the file list of a
 * remote modpack manifest, and can then move the unlisted ones aside. AuditModsAsync downloads the
 * manifest, collects the file names listed under mods/, and reports every local jar whose name is
 * not among them. CleanForeignMods takes that list and moves each file into mods_quarantine with a
 * timestamp prefix, deleting it when the move fails. Matching uses the file name only and ignores
 * case; sizes and hashes in the manifest are never consulted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    /// <summary>
    /// Mod Denetçisi sonucu.
    /// Sunucudaki manifest.json dosyası indirilerek, yerel mods klasöründeki
    /// manifest'te olmayan "hayalet/yabancı" modlar tespit edilir.
    /// </summary>
    public class ModAuditResult
    {
        /// <summary>
        /// Computed from ForeignMods but still written to JSON. Json.NET skips it when reading
        /// because it has no setter.
        /// </summary>
        [JsonProperty("hasForeignMods")]
        public bool HasForeignMods => ForeignMods.Count > 0;

        [JsonProperty("foreignMods")]
        public List<string> ForeignMods { get; set; } = new List<string>();

        [JsonProperty("officialModsCount")]
        public int OfficialModsCount { get; set; }
    }

    public static class ModpackAuditor
    {
        /// <summary>
        /// A single client shared by every audit for the life of the process.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        public static async Task<ModAuditResult> AuditModsAsync(string gameDir, string manifestUrl)
        {
            var result = new ModAuditResult();
            string modsDir = Path.Combine(gameDir, "mods");

            // Without a mods folder the manifest is not downloaded, and the result reports zero
            // official mods and no foreign ones.
            if (!Directory.Exists(modsDir)) return result;

            try
            {
                // 1. Manifest.json'u indir ve parse et
                string manifestJson = await _http.GetStringAsync(manifestUrl);
                var manifest = JObject.Parse(manifestJson);
                var officialMods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var files = manifest["files"] as JArray;
                if (files != null)
                {
                    foreach (var f in files)
                    {
                        string path = f["path"]?.ToString();
                        if (path != null && path.Length > 0)
                        {
                            // Sadece mods klasörü altındaki dosyaları inceliyoruz
                            if (path.StartsWith("mods/", StringComparison.OrdinalIgnoreCase))
                            {
                                string fileName = Path.GetFileName(path);
                                officialMods.Add(fileName);
                            }
                        }
                    }
                }

                // Names are counted distinctly, so duplicate manifest entries count once.
                result.OfficialModsCount = officialMods.Count;

                // 2. Yerel mods klasöründeki tüm .jar dosyalarını tara
                string[] localJars = Directory.GetFiles(modsDir, "*.jar", SearchOption.TopDirectoryOnly);
                // Only .jar files at the top level are checked, so subfolders and other extensions
                // are never reported as foreign.
                foreach (var jarPath in localJars)
                {
                    string fileName = Path.GetFileName(jarPath);

                    // Eğer manifest'te yoksa, bu bir 'yabancı/hayalet' moddur!
                    if (!officialMods.Contains(fileName))
                    {
                        result.ForeignMods.Add(fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Download, parse and file errors are only logged. A failed download therefore
                // returns no foreign mods and a zero official count.
                Console.WriteLine($"[ModpackAuditor] Audit error: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Returns how many of the given names were moved or deleted. Names no longer present in
        /// mods are skipped without error.
        /// </summary>
        public static int CleanForeignMods(string gameDir, List<string> foreignMods)
        {
            string modsDir = Path.Combine(gameDir, "mods");
            string quarantineDir = Path.Combine(gameDir, "mods_quarantine");

            if (!Directory.Exists(quarantineDir))
            {
                Directory.CreateDirectory(quarantineDir);
            }

            int removedCount = 0;
            foreach (var modName in foreignMods)
            {
                string modPath = Path.Combine(modsDir, modName);
                if (File.Exists(modPath))
                {
                    try
                    {
                        // Mod dosyasını önce silmek yerine karantina/yedek klasörüne taşıyoruz!
                        // Böylece hile amaçlı mod olsa bile kullanıcı geri alabilir.
                        string backupPath = Path.Combine(quarantineDir, $"{DateTime.Now:yyyyMMdd_HHmmss}_{modName}");
                        File.Move(modPath, backupPath);
                        removedCount++;
                    }
                    catch
                    {
                        // Move başarısız olursa kilitlenmiş dosya direkt zorla silinmeye çalışılır
                        try
                        {
                            // If this also throws, the mod stays in place and is not counted.
                            File.Delete(modPath);
                            removedCount++;
                        }
                        catch { }
                    }
                }
            }
            return removedCount;
        }
    }
}
