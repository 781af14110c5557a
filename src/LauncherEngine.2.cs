/*
 * Prepares a Minecraft Fabric installation under one game directory and starts it as a Java
 * process. PrepareGameFilesAsync and LaunchAsync follow the same chain: EnsureFabricProfileAsync
 * builds the merged profile JSON, fetching the vanilla version first; EnsureJava21Async finds or
 * downloads a Java 21 runtime; EnsureLibrariesAsync turns the profile's library list into a
 * classpath; and EnsureAssetsAsync fills the hash-addressed asset store. LaunchAsync also writes a
 * session file, rewrites options.txt and several mod configs through ApplyHardwareOptimizations,
 * builds the JVM and game arguments, and reports status, crashes and exits through LaunchEvent.
 * Every instance shares one static HttpClient. Several config edits run only once per install,
 * guarded by marker files.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    /// <summary>
    /// Downloads, configures and launches the game; every path it touches is derived from the game
    /// directory given to the constructor.
    /// </summary>
    public class LauncherEngine
    {
        /// <summary>
        /// Static, so every LauncherEngine instance and every concurrent download reuses the same
        /// client and default headers.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Root for versions, libraries, assets, runtime, config, mods and options.txt; it is also
        /// passed to the game as --gameDir.
        /// </summary>
        private readonly string _gameDir;

        /// <summary>
        /// Raised with "java-progress", "status", "error", "launched", "crash" or "close", and a
        /// payload that is an anonymous object, a string, an exit code or the CrashAnalyzer result.
        /// </summary>
        public event Action<string, object> LaunchEvent; // Event -> (EventName, Data)

        public LauncherEngine(string gameDir)
        {
            _gameDir = gameDir;
            
            // Identify the launcher to download servers
            if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
            {
                // The Contains guard matters because the client is static: without it, a second
                // instance would add the header a second time.
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "DrataVan/2.0 (Windows)");
            }
        }

        /// <summary>
        /// Downloads and checks everything the game needs without launching it, reporting progress
        /// in the 0–100 range as it goes.
        /// </summary>
        public async Task PrepareGameFilesAsync(Action<string, int> onProgress = null)
        {
            // Fixed here, unlike LaunchAsync, which takes both versions from LaunchOptions and
            // falls back to these same values.
            string mcVersion = "1.21.1";
            string customVersion = "fabric-loader-0.20.1-1.21.1";

            // 1. Fabric profile verification/setup
            onProgress?.Invoke("Fabric profili denetleniyor...", 20);
            // Throws if the vanilla JSON cannot be produced or the Fabric profile fetch fails, so
            // the later steps never run without a profile.
            await EnsureFabricProfileAsync(mcVersion, customVersion);

            // 2. Check/Download Java 21
            onProgress?.Invoke("Java 21 çalışma zamanı kontrol ediliyor...", 40);
            // The runtime step reports 0–100, which is squeezed into 40–60 of the overall bar.
            await EnsureJava21Async((msg, pct) => {
                // Integer maths, for example a runtime pct of 75 gives 40 + 1500 / 100 = 55.
                onProgress?.Invoke(msg, 40 + (pct * 20 / 100));
            });

            // 3. Harvest all Fabric & Cobblemon libraries
            onProgress?.Invoke("Minecraft kütüphaneleri kontrol ediliyor...", 70);
            string customJsonPath = Path.Combine(_gameDir, "versions", customVersion, customVersion + ".json");
            // Only false when the profile step ended without writing the file; the libraries and
            // assets are then skipped and the success message still follows.
            if (File.Exists(customJsonPath))
            {
                var profileJson = JObject.Parse(File.ReadAllText(customJsonPath, Encoding.UTF8));
                string librariesDir = Path.Combine(_gameDir, "libraries");
                
                // A null "libraries" entry yields an empty list, while any failed library download
                // makes this await throw and aborts preparation.
                await EnsureLibrariesAsync(profileJson["libraries"] as JArray, librariesDir);

                onProgress?.Invoke("Minecraft sesleri ve oyun varlıkları kontrol ediliyor...", 85);
                // Returns how many assets still failed after retries; a broken or unreadable index
                // throws instead.
                int remainingAssets = await EnsureAssetsAsync(profileJson, mcVersion);
                if (remainingAssets > 0)
                {
                    onProgress?.Invoke(AssetWarning(remainingAssets), 100);
                    // The early return replaces the success message with the retry warning, so the
                    // caller sees 100 % either way.
                    return;
                }
            }

            onProgress?.Invoke("Tüm oyun dosyaları başarıyla indirildi ve doğrulandı!", 100);
        }

        /// <summary>
        /// Runs the full setup again, then builds a single Java command line and starts the game;
        /// it returns null only when Process.Start yields no process.
        /// </summary>
        public async Task<Process> LaunchAsync(LaunchOptions options, IReadOnlyList<string> managedResourcePacks)
        {
            // Precondition: an account with a non-empty username; without it nothing is downloaded
            // or written.
            if (options.Account == null || string.IsNullOrEmpty(options.Account.Username))
            {
                throw new Exception("Giriş yapılmış bir oyuncu hesabı bulunamadı!");
            }

            string mcVersion = options.Version ?? "1.21.1";
            // The loader version is later read from the third dash-separated part of this name, so
            // a custom value must keep that layout.
            string customVersion = options.Custom ?? "fabric-loader-0.20.1-1.21.1";

            // 3.1 FORCE FABRIC PROFILE DOWNLOAD & CONSTRUCTION
            await EnsureFabricProfileAsync(mcVersion, customVersion);

            // 3.2 Launcher Session Token
            string sessionToken = $"PKB-{options.Account.Username}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";

            // 3.3 Session file
            try
            {
                // Written before launch so that the token handed to the JVM below can be read back
                // from disk; a write failure is only logged and launching continues.
                var sessionFile = Path.Combine(_gameDir, "talnobex_session.json");
                var sessionData = new
                {
                    username = options.Account.Username,
                    uuid = options.Account.Uuid,
                    token = sessionToken,
                    createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                // Overwrites any earlier session file, so only the latest token is kept.
                File.WriteAllText(sessionFile, JsonConvert.SerializeObject(sessionData, Formatting.Indented), Encoding.UTF8);
            }
            catch (Exception fileEx)
            {
                // Swallowed on purpose: a missing session file does not stop the launch.
                Console.WriteLine("[LauncherEngine] Session file warning: " + fileEx.Message);
            }

            // 4. Locate Java 21 executable
            string javaPath = await EnsureJava21Async((msg, pct) => {
                // Here download progress is forwarded to LaunchEvent rather than to a callback.
                LaunchEvent?.Invoke("java-progress", new { message = msg, percent = pct });
            });

            // Receives the resolved path, which may be the bare "javaw.exe" fallback when no
            // runtime was found or downloaded.
            HardwareOptimizer.ForceDedicatedGpu(javaPath);

           // 4.1 Ensure playable game defaults and mod configs are active.
            ApplyHardwareOptimizations(managedResourcePacks);

            // 5. Harvest all Fabric & Cobblemon libraries
            string configMc = Path.Combine(_gameDir, "versions", customVersion, customVersion + ".json");
            // Relies on EnsureFabricProfileAsync above, which either leaves this file in place or
            // throws, so the read is expected to succeed.
            var profileJson = JObject.Parse(File.ReadAllText(configMc, Encoding.UTF8));
            string libs = Path.Combine(_gameDir, "libraries");

            // Holds only library files that exist after the download pass; missing ones without a
            // URL are silently left out.
            var classpaths = await EnsureLibrariesAsync(profileJson["libraries"] as JArray, libs);

            // 6. Verify and download missing vanilla client assets/sounds
            if (LaunchEvent != null) LaunchEvent("status", "Minecraft sesleri ve oyun varlıkları kontrol ediliyor...");
            // A positive count does not stop the launch: the game starts and only a warning status
            // is raised.
            int remainingAssets = await EnsureAssetsAsync(profileJson, mcVersion);
            if (remainingAssets > 0 && LaunchEvent != null)
            {
                LaunchEvent("status", AssetWarning(remainingAssets));
            }

            // 7. Locate vanilla client JAR
            string vanillaClientJar = Path.Combine(_gameDir, "versions", mcVersion, mcVersion + ".jar");
            // The vanilla JAR goes at the end of the classpath, after the Fabric and vanilla
            // libraries, and only when it is on disk.
            if (File.Exists(vanillaClientJar))
            {
                classpaths.Add(vanillaClientJar);
            }

            // 8. Build Java execution string
            string mainClass = profileJson["mainClass"]?.ToString() ?? "net.fabricmc.loader.impl.launch.knot.KnotClient";
            var argsBuilder = new StringBuilder();

            // JVM memory tuning
            string maxRam = options.Memory?.Max ?? "6G";
            // Options strings are passed through as they are, for example Max "8G" becomes -Xmx8G;
            // they are not validated.
            string minRam = options.Memory?.Min ?? "2G";
            argsBuilder.Append($"-Xmx{maxRam} ");
            argsBuilder.Append($"-Xms{minRam} ");
            // A fixed G1 tuning set; every fragment ends in a space so the fragments can be
            // concatenated directly.
            argsBuilder.Append("-XX:+UnlockExperimentalVMOptions -XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=37 ");
            argsBuilder.Append("-XX:+DisableExplicitGC -XX:+PerfDisableSharedMem -XX:+UseCompressedOops ");
            argsBuilder.Append("-XX:G1NewSizePercent=20 -XX:G1MaxNewSizePercent=40 -XX:G1HeapRegionSize=8M ");
            argsBuilder.Append("-XX:G1ReservePercent=15 -XX:G1HeapWastePercent=5 -XX:G1MixedGCCountTarget=4 ");
            argsBuilder.Append("-XX:InitiatingHeapOccupancyPercent=15 -XX:G1MixedGCLiveThresholdPercent=90 -XX:G1RSetUpdatingPauseTimePercent=5 ");
            argsBuilder.Append("-XX:SurvivorRatio=32 -XX:MaxTenuringThreshold=1 -XX:-UseAdaptiveSizePolicy -XX:-OmitStackTraceInFastThrow ");
            argsBuilder.Append("-Djdk.nio.maxCachedBufferSize=262144 ");
            argsBuilder.Append("-Dfml.ignorePatchDiscrepancies=true ");
            argsBuilder.Append("-Dfml.ignoreInvalidMinecraftCertificates=true ");
            argsBuilder.Append("-Dtalnobex.launcher=true ");
            argsBuilder.Append("-Dtalnobex.launcher.version=2.0.0 ");
            // Token and username are quoted and have inner quotes escaped so that a quote in a
            // name cannot split the argument.
            argsBuilder.Append($"-Dtalnobex.launcher_token=\"{EscapeArgument(sessionToken)}\" ");
            argsBuilder.Append($"-Dtalnobex.user=\"{EscapeArgument(options.Account.Username)}\" ");

            // Classpath
            string sep = ";";
            // The whole classpath is one quoted argument, so library paths that contain spaces are
            // safe.
            argsBuilder.Append($"-cp \"{string.Join(sep, classpaths)}\" ");

            // Main class
            argsBuilder.Append($"{mainClass} ");

            // Vanilla & Game arguments
            argsBuilder.Append($"--version \"{mcVersion}\" ");
            // The directory paths are quoted but not escaped, unlike the account values.
            argsBuilder.Append($"--gameDir \"{_gameDir}\" ");
            argsBuilder.Append($"--assetsDir \"{Path.Combine(_gameDir, "assets")}\" ");
            // The index name is the game version, matching the file name EnsureAssetsAsync saves
            // the index under.
            argsBuilder.Append($"--assetIndex \"{mcVersion}\" ");
            argsBuilder.Append($"--username \"{EscapeArgument(options.Account.Username)}\" ");
            argsBuilder.Append($"--uuid \"{EscapeArgument(options.Account.Uuid)}\" ");
            argsBuilder.Append($"--accessToken \"{EscapeArgument(options.Account.AccessToken)}\" ");
            argsBuilder.Append("--userType mojang ");
            // No trailing space here, which is why the quick-play fragment below starts with a
            // space.
            argsBuilder.Append("--versionType release");

            // Optional quickPlayMultiplayer parameter to auto-connect on startup
            if (!options.SkipQuickPlay)
            {
                // Used only when no host is given; the port defaults to the standard 25565.
                string host = options.ServerHost ?? "203.0.113.10";
                string port = options.ServerPort ?? "25565";
                // Produces, for example, --quickPlayMultiplayer "host:25565", which makes the
                // client join that server on start.
                argsBuilder.Append($" --quickPlayMultiplayer \"{host}:{port}\"");
            }

            // 9. Start game process
            var psi = new ProcessStartInfo
            {
                FileName = javaPath,
                Arguments = argsBuilder.ToString(),
                WorkingDirectory = _gameDir,
                UseShellExecute = false,
                CreateNoWindow = false
            };

            Console.WriteLine("[LauncherEngine] Starting Minecraft via: " + javaPath);
            // With UseShellExecute false, javaPath is started directly and the working directory
            // is the game root.
            var process = Process.Start(psi);

            // Process.Start can return null without throwing; that case is reported as an "error"
            // event and a null result.
            if (process == null)
            {
                if (LaunchEvent != null) LaunchEvent("error", "Minecraft başlatılamadı.");
                return null;
            }

            // Subscribed before EnableRaisingEvents is set below; the handler runs on a
            // thread-pool thread, not on the caller's thread.
            process.Exited += (s, e) => {
                int exitCode = process.ExitCode;
                // A non-zero exit code is treated as a crash and handed to CrashAnalyzer with the
                // game directory; exit code 0 is reported as a plain "close".
                if (exitCode != 0)
                {
                    var crash = CrashAnalyzer.Analyze(_gameDir, exitCode);
                    if (LaunchEvent != null) LaunchEvent?.Invoke("crash", crash);
                }
                else
                {
                    if (LaunchEvent != null) LaunchEvent?.Invoke("close", exitCode);
                }
            };

            if (LaunchEvent != null) LaunchEvent("launched", "Minecraft başlatıldı!");
            // Exited only fires once this is true.
            process.EnableRaisingEvents = true;
            return process;
        }

        /// <summary>
        /// Escapes double quotes only, for example a"b becomes a\"b; null becomes an empty string.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            return (value ?? "").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Brings the mod configs and options.txt to launcher defaults before each launch; any
        /// unexpected error is logged instead of thrown so that launching can go on.
        /// </summary>
        public void ApplyHardwareOptimizations(IReadOnlyList<string> managedResourcePacks)
        {
            try
            {
                string configDir = Path.Combine(_gameDir, "config");
                // The config folder is created up front so the later writes into it cannot fail on
                // a missing directory.
                if (!Directory.Exists(configDir))
                {
                    Directory.CreateDirectory(configDir);
                }

                // Both JourneyMap helpers run once per install, guarded by their own marker files,
                // and do nothing when the mod JAR is absent.
                ApplyJourneyMapIconDefaults();
                ApplyJourneyMapPokemonScaleDefault();

                string irisPath = Path.Combine(configDir, "iris.properties");
                // Written only when absent, so a player's own Iris settings survive later
                // launches.
                if (!File.Exists(irisPath))
                {
                    var irisSb = new StringBuilder();
                    irisSb.AppendLine("# TalnoBex Iris Configuration");
                    irisSb.AppendLine("allowUnknownShaders=false");
                    irisSb.AppendLine("colorSpace=SRGB");
                    irisSb.AppendLine("disableUpdateMessage=true");
                    irisSb.AppendLine("enableDebugOptions=false");
                    irisSb.AppendLine("enableShaders=false");
                    irisSb.AppendLine("maxShadowRenderDistance=32");
                    irisSb.AppendLine("shaderPack=");
                    File.WriteAllText(irisPath, irisSb.ToString(), Encoding.UTF8);
                }

                // Runs after the Iris file above, so on a fresh install its Iris step finds a file
                // to edit.
                ApplyPerformanceConfigTweaks(configDir);

                // Keep Cobblemon's move animations disabled.
                try
                {
                    string highlightPath = Path.Combine(configDir, "cobblemon-highlight.json");
                    if (File.Exists(highlightPath))
                    {
                        // Sets moveAnimations to false when the key is missing or true, and
                        // rewrites the file only in that case.
                        var hlJson = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(highlightPath, Encoding.UTF8));
                        var unveilToken = hlJson["moveAnimations"];
                        // A non-boolean value makes Value<bool> throw; the empty catch below then
                        // leaves the file untouched.
                        bool unveilOn = unveilToken == null || unveilToken.Value<bool>();
                        if (unveilOn)
                        {
                            hlJson["moveAnimations"] = false;
                            File.WriteAllText(highlightPath, hlJson.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
                        }
                    }
                }
                catch { }

                string optionsPath = Path.Combine(_gameDir, "options.txt");
                // UTF-8 without a byte order mark for both reading and writing.
                var optionsEncoding = new UTF8Encoding(false);
                bool isFreshOptions = !File.Exists(optionsPath);
                string existingContent = isFreshOptions ? "" : File.ReadAllText(optionsPath, optionsEncoding);
                // Strips a leading BOM character and blank lines so that the "version:" check and
                // the line-anchored edits see the real first line.
                string normalizedContent = existingContent.TrimStart('\uFEFF', ' ', '\r', '\n');
                string content = normalizedContent;

                // A plain substring test: text such as "xversion:" anywhere also counts, and then
                // SetOptionValue appends a fresh version line if no line starts with "version:".
                if (!content.Contains("version:"))
                {
                    // A missing version line is put first, ahead of all other options.
                    content = "version:3955" + Environment.NewLine + content;
                }
                else
                {
                    content = SetOptionValue(content, "version", "3955");
                }

                string resourcePackDir = Path.Combine(_gameDir, "resourcepacks");
                // Only packs whose file exists in resourcepacks are activated, written as
                // "file/<name>"; a null list throws here and the outer catch skips the remaining
                // options.
                var packsToActivate = managedResourcePacks
                    .Where(name => File.Exists(Path.Combine(resourcePackDir, name)))
                    .Select(name => $"file/{name}")
                    .ToList();
                if (packsToActivate.Count > 0)
                {
                    content = EnsureActiveResourcePacks(content, packsToActivate);
                }

                // These three are forced on every launch, whatever the player has set.
                content = SetOptionValue(content, "onboardAccessibility", "false");
                content = SetOptionValue(content, "narrator", "0");
                content = SetOptionValue(content, "narratorHotkey", "false");

                // True only when options.txt did not exist before this call; the key bindings and
                // graphics defaults below are never reapplied to an existing file.
                if (isFreshOptions)
                {
                    // Seed sensible defaults for new installs only
                    content = SetOptionValue(content, "key_key.cobblemon.summary", "key.keyboard.m");
                    content = SetOptionValue(content, "key_key.cobblemon.throwpartypokemon", "key.keyboard.r");

                    content = SetOptionValue(content, "key_iris.keybind.reload", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_iris.keybind.shaderPackSelection", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_iris.keybind.wireframe", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.jei.showRecipe", "key.keyboard.r");

                    content = SetOptionValue(content, "key_key.journeymap.map_toggle_alt", "key.keyboard.j");
                    content = SetOptionValue(content, "key_key.journeymap.minimap_toggle_alt", "key.keyboard.keypad.9");
                    content = SetOptionValue(content, "key_key.journeymap.hold_entity_names", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.journeymap.fullscreen_chat_position", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.saveToolbarActivator", "key.keyboard.unknown");

                    content = SetOptionValue(content, "key_key.voice_chat", "key.keyboard.v");
                    content = SetOptionValue(content, "key_key.voice_chat_settings", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.mute_microphone", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.disable_voice_chat", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.voice_chat_group", "key.keyboard.unknown");

                    content = SetOptionValue(content, "key_key.lumymon.dismount", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.cobblemon_highlight.settings", "key.keyboard.unknown");
                    content = SetOptionValue(content, "guiScale", "2");
                    content = SetOptionValue(content, "lang", "tr_tr");

                    // Sensible performance defaults for new installs
                    content = SetOptionValue(content, "renderDistance", "10");
                    content = SetOptionValue(content, "simulationDistance", "8");
                    content = SetOptionValue(content, "graphicsMode", "1"); // Fancy
                    content = SetOptionValue(content, "ao", "true");
                    // Written as a numeric level, as the game stores it in options.txt.
                    content = SetOptionValue(content, "particles", "1"); // Decreased
                    content = SetOptionValue(content, "entityShadows", "true");
                    content = SetOptionValue(content, "biomeBlendRadius", "2");
                    content = SetOptionValue(content, "entityDistanceScaling", "1.0");
                }

                // Prevent Tab and C key binding conflicts.
                var existingLines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Split after the edits above, so fresh defaults already count; a line only
                // matches when it is exactly key:value with no spaces.
                if (existingLines.Contains("key_key.playerlist:key.keyboard.tab") && existingLines.Contains("key_key.journeymap.hold_entity_names:key.keyboard.tab"))
                {
                    // Example: when both the player list and JourneyMap entity names are bound to
                    // Tab, the JourneyMap binding is cleared to unknown.
                    content = SetOptionValue(content, "key_key.journeymap.hold_entity_names", "key.keyboard.unknown");
                }

                // When the zoom key is on C, only those of the two listed bindings that also use C
                // are cleared.
                if (existingLines.Contains("key_zoomify.key.zoom:key.keyboard.c"))
                {
                    foreach (var key in new[] { "key_key.journeymap.fullscreen_chat_position", "key_key.saveToolbarActivator" })
                    {
                        if (existingLines.Contains($"{key}:key.keyboard.c"))
                        {
                            content = SetOptionValue(content, key, "key.keyboard.unknown");
                        }
                    }
                }

                // Output is trimmed and ends in exactly one newline, which also removes the
                // leading newline SetOptionValue leaves when it appends to empty text.
                string normalizedOutput = content.Trim() + Environment.NewLine;
                // Compared with the raw text read, so a file that only had a BOM, leading blank
                // lines or a missing final newline is still rewritten once.
                if (isFreshOptions || !string.Equals(normalizedOutput, existingContent, StringComparison.Ordinal))
                {
                    File.WriteAllText(optionsPath, normalizedOutput, optionsEncoding);
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves options.txt either unchanged or fully written, since the file
                // is written once at the very end.
                Console.WriteLine("[LauncherEngine] ApplyHardwareOptimizations warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets JourneyMap's mob display to icons once, when JourneyMap is installed.
        /// </summary>
        private void ApplyJourneyMapIconDefaults()
        {
            // Detects JourneyMap only by a JAR name that matches journeymap-fabric-*.jar.
            string modsDir = Path.Combine(_gameDir, "mods");
            if (!Directory.Exists(modsDir) || !Directory.EnumerateFiles(modsDir, "journeymap-fabric-*.jar").Any()) return;

            string configDir = Path.Combine(_gameDir, "journeymap", "config", "6.0");
            string stampPath = Path.Combine(configDir, ".talnobex-mob-icons-v1");
            // The marker makes this run once; it is written only after all three profiles are
            // saved, so a failure retries on the next launch.
            if (File.Exists(stampPath)) return;

            try
            {
                Directory.CreateDirectory(configDir);
                // Each profile's index doubles as its propertiesId when a new config file has to
                // be created: fullmap 0, minimap 1, minimap2 2.
                string[] profiles = { "fullmap", "minimap", "minimap2" };
                for (int i = 0; i < profiles.Length; i++)
                {
                    string target = Path.Combine(configDir, $"journeymap.{profiles[i]}.config");
                    // Existing files keep all their other keys; only mobDisplay is overwritten.
                    JObject config = File.Exists(target) ? JObject.Parse(File.ReadAllText(target)) : new JObject { ["propertiesId"] = i, ["configVersion"] = "6.0.10" };
                    config["mobDisplay"] = "Icons";

                    string stagedPath = target + ".talnobex-stage";
                    // Written to a staging file first so the real config is swapped in whole,
                    // either by File.Replace or by a plain move when no target exists yet.
                    File.WriteAllText(stagedPath, config.ToString(Formatting.Indented), new UTF8Encoding(false));
                    if (File.Exists(target)) File.Replace(stagedPath, target, null); else File.Move(stagedPath, target);
                }
                File.WriteAllText(stampPath, string.Empty);
            }
            catch (Exception ex)
            {
                // A parse error in one profile stops the rest and skips the marker; nothing is
                // thrown to the caller.
                Console.WriteLine("[LauncherEngine] JourneyMap icon defaults warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Raises JourneyMap's Cobblemon Pokémon display scale once, when it is unset or still at an old default.
        /// </summary>
        private void ApplyJourneyMapPokemonScaleDefault()
        {
            string modsDir = Path.Combine(_gameDir, "mods");
            // The same JAR check as the icon defaults, so no addon config is created without the
            // mod.
            if (!Directory.Exists(modsDir) || !Directory.EnumerateFiles(modsDir, "journeymap-fabric-*.jar").Any()) return;

            string addonsDir = Path.Combine(new[] { _gameDir, "journeymap", "config", "6.0", "addons" });
            string stampPath = Path.Combine(addonsDir, ".talnobex-pokemon-scale-v2");
            // The v2 marker makes this a one-time step; it is written even when no update was
            // needed.
            if (File.Exists(stampPath)) return;

            try
            {
                Directory.CreateDirectory(addonsDir);
                string cobblemonConfigPath = Path.Combine(addonsDir, "addon.cobblemon.config");
                JObject cobblemonConfig = File.Exists(cobblemonConfigPath)
                    ? JObject.Parse(File.ReadAllText(cobblemonConfigPath))
                    : new JObject
                    {
                        ["name"] = "cobblemon",
                        ["configVersion"] = "6.0.10"
                    };

                // Adds a fields object when it is missing so the scale entry has a parent.
                var fields = cobblemonConfig["fields"] as JObject ?? new JObject();
                JObject scaleField = fields["pokemon_display_scale"] as JObject;
                // The v1 marker records an earlier run that set 3; a value still at 3 is raised,
                // any other value the player chose is left alone.
                bool shouldUpdate = File.Exists(Path.Combine(addonsDir, ".talnobex-pokemon-scale-v1"));
                if (shouldUpdate)
                {
                    string previousValue = (string)scaleField?["value"];
                    shouldUpdate = previousValue == "3.0" || previousValue == "3";
                }
                // A missing scale entry always gets the default.
                shouldUpdate = shouldUpdate || scaleField == null;
                if (!shouldUpdate)
                {
                    string currentValue = (string)scaleField["value"];
                    // Otherwise only the stock values 1 or 1.0, or a missing value, are raised.
                    // Example: no v1 marker and value "2.0" means no write; v1 marker and value
                    // "3" means the value becomes "5.0".
                    shouldUpdate = currentValue == "1.0" || currentValue == "1" || currentValue == null;
                }
                if (shouldUpdate)
                {
                    // The whole entry is replaced, setting both its value and its FloatField type.
                    fields["pokemon_display_scale"] = new JObject
                    {
                        ["value"] = "5.0",
                        ["type"] = "FloatField"
                    };
                    cobblemonConfig["fields"] = fields;
                    string stagedPath = cobblemonConfigPath + ".talnobex-stage";
                    File.WriteAllText(stagedPath, cobblemonConfig.ToString(Formatting.Indented), new UTF8Encoding(false));
                    // Staged write and swap, as in the icon defaults, so a crash mid-write cannot
                    // leave a half-written config.
                    if (File.Exists(cobblemonConfigPath)) File.Replace(stagedPath, cobblemonConfigPath, null);
                    else File.Move(stagedPath, cobblemonConfigPath);
                }

                File.WriteAllText(stampPath, string.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] JourneyMap Pokémon scale warning: " + ex.Message);
            }
        }

        /// <summary>
        /// One-time edits to optional mod configs; each step has its own try, so one bad file does
        /// not block the others.
        /// </summary>
        private void ApplyPerformanceConfigTweaks(string configDir)
        {
            try
            {
                var perfV1 = Path.Combine(_gameDir, ".perf_tweaks_v1");
                // The marker sits in the game root; once present, none of these edits are ever
                // reapplied, even to configs installed later.
                if (File.Exists(perfV1)) return;

                // 1) Cobbleboost: disable startup precache.
                try
                {
                    var cbPath = Path.Combine(configDir, "cobbleboost.json");
                    if (File.Exists(cbPath))
                    {
                        var cb = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(cbPath, Encoding.UTF8));
                        var precacheToken = cb["precacheOnStartup"];
                        // Missing or true counts as on; a non-boolean value throws and the empty
                        // catch skips this file.
                        bool precacheOn = precacheToken == null || precacheToken.Value<bool>();
                        if (precacheOn)
                        {
                            cb["precacheOnStartup"] = false;
                            File.WriteAllText(cbPath, cb.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
                        }
                    }
                }
                catch { }

                // 2) ModernFix: enable performance mixin options.
                try
                {
                    var modernFixProps = Path.Combine(configDir, "modernfix-mixins.properties");
                    if (File.Exists(modernFixProps))
                    {
                        var txt = File.ReadAllText(modernFixProps, Encoding.UTF8);
                        // SetPropertyOption replaces an existing line or appends one, so each
                        // mixin option ends up set to true either way.
                        txt = SetPropertyOption(txt, "mixin.perf.dynamic_resources", "true");
                        txt = SetPropertyOption(txt, "mixin.perf.clear_fabric_mapping_tables", "true");
                        txt = SetPropertyOption(txt, "mixin.perf.clear_mixin_classinfo", "true");
                        File.WriteAllText(modernFixProps, txt, new UTF8Encoding(false));
                    }
                }
                catch { }

                // 3) ModMenu: disable update checker and badge.
                try
                {
                    var modMenuJson = Path.Combine(configDir, "modmenu.json");
                    if (File.Exists(modMenuJson))
                    {
                        var mmCfg = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(modMenuJson, Encoding.UTF8));
                        // Both keys are written on every pass through this step, whether or not
                        // they were already false.
                        mmCfg["update_checker"] = false;
                        mmCfg["button_update_badge"] = false;
                        File.WriteAllText(modMenuJson, mmCfg.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
                    }
                }
                catch { }

                // 4) Iris: disable update message.
                try
                {
                    var irisPath = Path.Combine(configDir, "iris.properties");
                    if (File.Exists(irisPath))
                    {
                        var txt = File.ReadAllText(irisPath, Encoding.UTF8);
                        // Iris already got this value when the launcher created the file; this
                        // covers an existing file made elsewhere.
                        txt = SetPropertyOption(txt, "disableUpdateMessage", "true");
                        File.WriteAllText(irisPath, txt, new UTF8Encoding(false));
                    }
                }
                catch { }

                // Reached even when individual steps failed, so those steps are not retried; the
                // marker holds the UTC time in round-trip format.
                File.WriteAllText(perfV1, DateTime.UtcNow.ToString("O"), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] ApplyPerformanceConfigTweaks warning: " + ex.Message);
            }
        }

        private static string SetPropertyOption(string content, string key, string value)
        {
            // Multiline pattern for a key=value line that does not start with #; spaces are
            // allowed before the key and around the equals sign, and the key is escaped so its
            // dots match literally.
            var regex = new System.Text.RegularExpressions.Regex(
                @"^(?!#)\s*" + System.Text.RegularExpressions.Regex.Escape(key) + @"\s*=.*$",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            if (regex.IsMatch(content))
            {
                // Every matching line is replaced, for example "key = false" becomes "key=true";
                // with CRLF text the .* also takes the \r, so edited lines end in a bare newline.
                return regex.Replace(content, key + "=" + value);
            }
            // An absent key is appended after trimming trailing whitespace, with a final newline.
            return content.TrimEnd() + Environment.NewLine + key + "=" + value + Environment.NewLine;
        }

        private static string SetOptionValue(string content, string key, string value)
        {
            // Matches key:anything only at the very start of a line; the escaping lets keys such
            // as key_key.jei.showRecipe match literally.
            var regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(key) + @":.*$", System.Text.RegularExpressions.RegexOptions.Multiline);
            if (regex.IsMatch(content))
            {
                // Replaces every matching line, for example "lang:en_us" becomes "lang:tr_tr".
                return regex.Replace(content, key + ":" + value);
            }
            else
            {
                // Appended with a newline before the value but none after it;
                // ApplyHardwareOptimizations normalises the ending when it writes.
                return content + Environment.NewLine + key + ":" + value;
            }
        }

        /// <summary>
        /// Makes sure every managed pack appears in the resourcePacks JSON array without disturbing
        /// entries already there; on any error the text is returned unchanged.
        /// </summary>
        private static string EnsureActiveResourcePacks(string content, List<string> packsToActivate)
        {
            try
            {
                var match = System.Text.RegularExpressions.Regex.Match(content, @"^resourcePacks:(.*)$", System.Text.RegularExpressions.RegexOptions.Multiline);
                JArray current;
                if (match.Success)
                {
                    // An unparsable list is replaced by one holding only "vanilla", which drops
                    // whatever was there.
                    try { current = JArray.Parse(match.Groups[1].Value.Trim()); }
                    catch { current = new JArray("vanilla"); }
                }
                else
                {
                    current = new JArray("vanilla");
                }
                bool changed = false;
                // Case-insensitive, so "file/A.zip" and "file/a.zip" count as the same pack and
                // are not added twice.
                var existing = new HashSet<string>(current.Select(x => x.ToString()), StringComparer.OrdinalIgnoreCase);
                var managedPacks = new HashSet<string>(packsToActivate, StringComparer.OrdinalIgnoreCase);
                int insertIndex = 0;

                // Finds the first "file/" entry the launcher does not manage; managed packs go
                // just before it, or at the end when there is none.
                for (; insertIndex < current.Count; insertIndex++)
                {
                    string entry = current[insertIndex].ToString();
                    if (entry.StartsWith("file/", StringComparison.OrdinalIgnoreCase) && !managedPacks.Contains(entry))
                        break;
                }

                foreach (string pack in packsToActivate)
                {
                    if (existing.Add(pack))
                    {
                        // Inserting moves the index on, so several new packs keep their given
                        // order. Example: ["vanilla","file/Mine.zip"] plus managed "file/A.zip"
                        // gives ["vanilla","file/A.zip","file/Mine.zip"].
                        current.Insert(insertIndex++, new JValue(pack));
                        changed = true;
                    }
                }

                // A missing resourcePacks line is always written, even with no new packs.
                if (changed || !match.Success)
                {
                    string newLine = $"resourcePacks:{current.ToString(Formatting.None)}";
                    // Replaced through a match evaluator, so any $ in a pack name is not taken as
                    // a substitution pattern.
                    if (match.Success)
                        content = System.Text.RegularExpressions.Regex.Replace(content, @"^resourcePacks:.*$", _ => newLine, System.Text.RegularExpressions.RegexOptions.Multiline);
                    else
                        content = (string.IsNullOrWhiteSpace(content) ? "" : content.Trim() + Environment.NewLine) + newLine;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] Resource pack activation warning: " + ex.Message);
            }

            return content;
        }

        // Detect Java 21 executable
        public async Task<string> EnsureJava21Async(Action<string, int> onProgress = null)
        {
            // Looks in three places in order: the launcher's own runtime folder, then fixed system
            // paths checked for major version 21, then a fresh download; any javaw.exe already in
            // the runtime folder is used without a version check.
            string runtimeDir = Path.Combine(_gameDir, "runtime", "java21");
            if (Directory.Exists(runtimeDir))
            {
                var existing = Directory.GetFiles(runtimeDir, "javaw.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (existing != null) return existing;
            }

            // 1. Try System Java
            string sysJava = FindSystemJava21();
            // A system Java is used as it is and nothing is downloaded.
            if (sysJava != null && sysJava.Length > 0) return sysJava;

            // 2. Download Java 21
            try
            {
                onProgress?.Invoke("Java 21 indiriliyor (Adoptium Temurin)...", 20);
                string downloadUrl = "https://api.adoptium.net/v3/binary/latest/21/ga/windows/x64/jre/hotspot/normal/eclipse?project=jdk";
                
                // Use the game root for the download/extraction process
                string runtimeParent = Path.Combine(_gameDir, "runtime");
                // Creating the parent is enough; the java21 folder itself is made by the
                // extraction.
                Directory.CreateDirectory(runtimeParent);

                string zipPath = Path.Combine(runtimeParent, "java21_download.zip");
                
                // ResponseHeadersRead lets the body stream to disk in pieces instead of being
                // buffered in memory.
                using (var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // When the server sends no length, this fixed total is used as the divisor.
                    long totalBytes = response.Content.Headers.ContentLength ?? 45000000;
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long downloaded = 0;
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fs.WriteAsync(buffer, 0, read);
                            downloaded += read;
                            // Maps the download onto 20–75: with a 45,000,000-byte total and
                            // 22,500,000 read, 20 + 27 = 47. Only the message text is capped at
                            // 75; the number is passed on as computed.
                            int pct = 20 + (int)(downloaded * 55 / totalBytes);
                            onProgress?.Invoke($"Java 21 indiriliyor... %{Math.Min(75, pct)}", pct);
                        }
                    }
                }

                onProgress?.Invoke("Java 21 dosyaları çıkartılıyor...", 80);
                // Clears any earlier folder, for example one with no javaw.exe, because extracting
                // does not overwrite existing files.
                if (Directory.Exists(runtimeDir)) Directory.Delete(runtimeDir, true);
                
                ZipFile.ExtractToDirectory(zipPath, runtimeDir);
                // The archive is removed only after extraction; a failure to delete it is ignored.
                try { File.Delete(zipPath); } catch { }

                // The archive's top folder name is not fixed, so the executable is found by a
                // recursive search.
                string exePath = Directory.GetFiles(runtimeDir, "javaw.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (exePath != null)
                {
                    onProgress?.Invoke("Java 21 hazırlandı!", 100);
                    return exePath;
                }
            }
            catch (Exception ex)
            {
                // A failed download or extraction is logged and then falls through to the bare
                // name below.
                Console.WriteLine("[LauncherEngine] Java download error: " + ex.Message);
            }

            // Fallback to basic javaw search
            return "javaw.exe";
        }

        /// <summary>
        /// Alias kept public; it returns null when no Java 21 is found in the fixed locations.
        /// </summary>
        public static string FindJavaExecutable()
        {
            return FindSystemJava21();
        }

        public static string FindSystemJava21()
        {
            var possiblePaths = new List<string>();
            // When JAVA_HOME is unset, this becomes the relative path bin\javaw.exe, which is
            // checked against the current directory.
            possiblePaths.Add(Path.Combine(Environment.GetEnvironmentVariable("JAVA_HOME") ?? "", "bin", "javaw.exe"));
            possiblePaths.Add(@"C:\Program Files\Java\jdk-21.0.12\bin\javaw.exe");
            possiblePaths.Add(@"C:\Program Files\Common Files\Oracle\Java\javapath\javaw.exe");
            possiblePaths.Add(@"C:\Program Files\Java\jdk-21\bin\javaw.exe");
            possiblePaths.Add(@"C:\Program Files\Eclipse Adoptium\jre-21\bin\javaw.exe");
            
            foreach (var path in possiblePaths)
            {
                // The version comes from the executable's file version resource, so a candidate
                // that is present but of another major version is skipped.
                if (!string.IsNullOrEmpty(path) && File.Exists(path) && FileVersionInfo.GetVersionInfo(path).ProductMajorPart == 21)
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Downloads vanilla Minecraft client version definition and JAR if missing.
        /// </summary>
        private async Task EnsureVanillaVersionAsync(string mcVersion)
        {
            // The profile JSON and the client JAR are checked separately, so either one can be
            // fetched on its own when only one is missing.
            var versionDir = Path.Combine(_gameDir, "versions", mcVersion);
            var vanillaJsonPath = Path.Combine(versionDir, mcVersion + ".json");
            var vanillaJarPath = Path.Combine(versionDir, mcVersion + ".jar");

            if (File.Exists(vanillaJsonPath) && File.Exists(vanillaJarPath)) return;

            Directory.CreateDirectory(versionDir);
            LaunchEvent?.Invoke("status", $"Minecraft {mcVersion} temel dosyaları hazırlanıyor...");

            string versionPkgUrl = null;
            try
            {
                // The version list is looked up by exact id; a network or parse failure is only
                // logged and leads to the fallback below.
                var manifestResp = await _httpClient.GetStringAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json");
                var manifestJson = JObject.Parse(manifestResp);
                var versionsArr = manifestJson["versions"] as JArray;
                if (versionsArr != null)
                {
                    foreach (var v in versionsArr)
                    {
                        if (v["id"]?.ToString() == mcVersion)
                        {
                            versionPkgUrl = v["url"]?.ToString();
                            break;
                        }
                    }
                }
            }
            catch (Exception mEx)
            {
                Console.WriteLine("[LauncherEngine] Mojang manifest warning: " + mEx.Message);
            }

            if (string.IsNullOrEmpty(versionPkgUrl))
            {
                // Only 1.21.1 has a built-in fallback package address; any other version the list
                // does not resolve throws.
                if (mcVersion == "1.21.1")
                {
                    versionPkgUrl = "https://piston-meta.mojang.com/v1/packages/ff7ef54488da4a711f3c8a781a9f79105bbe801a/1.21.1.json";
                }
                else
                {
                    throw new Exception($"Minecraft {mcVersion} sürüm paketi Mojang sunucularında bulunamadı.");
                }
            }

            string versionPkgJson;
            // An existing JSON is reused without a network call and only provides the client
            // download address.
            if (!File.Exists(vanillaJsonPath))
            {
                versionPkgJson = await _httpClient.GetStringAsync(versionPkgUrl);
                File.WriteAllText(vanillaJsonPath, versionPkgJson, Encoding.UTF8);
            }
            else
            {
                versionPkgJson = File.ReadAllText(vanillaJsonPath, Encoding.UTF8);
            }

            var versionPkg = JObject.Parse(versionPkgJson);

            if (!File.Exists(vanillaJarPath))
            {
                var clientDownloadUrl = versionPkg["downloads"]?["client"]?["url"]?.ToString();
                // The built-in client address is used only for 1.21.1 when the package gives none;
                // for other versions the JAR is then quietly not fetched.
                if (string.IsNullOrEmpty(clientDownloadUrl) && mcVersion == "1.21.1")
                {
                    clientDownloadUrl = "https://piston-data.mojang.com/v1/objects/30c73b1c5da787909b2f73340419fdf13b9def88/client.jar";
                }
                if (!string.IsNullOrEmpty(clientDownloadUrl))
                {
                    LaunchEvent?.Invoke("status", $"Minecraft {mcVersion} istemci dosyası indiriliyor...");
                    // The whole JAR is held in memory and written without a hash check.
                    byte[] clientBytes = await _httpClient.GetByteArrayAsync(clientDownloadUrl);
                    File.WriteAllBytes(vanillaJarPath, clientBytes);
                }
            }
        }

        /// <summary>
        /// Shared by both entry points so the warning text is the same whether it goes to the
        /// progress callback or to LaunchEvent.
        /// </summary>
        private static string AssetWarning(int remaining)
        {
            return $"{remaining} Minecraft varlığı indirilemedi. Launcher sonraki açılışta tekrar deneyecek.";
        }

        /// <summary>
        /// Returns how many assets still failed after retries; 0 means the object store matches the
        /// index.
        /// </summary>
        private async Task<int> EnsureAssetsAsync(JObject profile, string mcVersion)
        {
            var assetIndexToken = profile["assetIndex"];
            string assetIndexId = assetIndexToken != null ? assetIndexToken["id"]?.ToString() : null;
            // The profile's assetIndex id is preferred; the game version is used when it is
            // missing.
            if (assetIndexId == null) assetIndexId = mcVersion;

            var indexDir = Path.Combine(_gameDir, "assets", "indexes");
            // The local index is always saved under the game version name, matching the
            // --assetIndex argument LaunchAsync passes.
            var indexPath = Path.Combine(indexDir, mcVersion + ".json");

            JObject assetIndex;
            if (File.Exists(indexPath))
            {
                assetIndex = JObject.Parse(File.ReadAllText(indexPath, Encoding.UTF8));
            }
            else
            {
                // Before downloading, an index already cached under its own id is copied to the
                // version-named file.
                string cachedLegacyIndex = Path.Combine(indexDir, assetIndexId + ".json");
                string indexUrl = assetIndexToken != null ? assetIndexToken["url"]?.ToString() : null;
                string indexJsonStr;
                if (File.Exists(cachedLegacyIndex))
                {
                    indexJsonStr = File.ReadAllText(cachedLegacyIndex, Encoding.UTF8);
                }
                else if (!string.IsNullOrEmpty(indexUrl))
                {
                    indexJsonStr = await _httpClient.GetStringAsync(indexUrl);
                }
                else
                {
                    // Thrown when there is no usable index at all; the callers do not catch it, so
                    // preparation or launch stops.
                    throw new IOException("Minecraft varlık listesi bulunamadı.");
                }
                assetIndex = JObject.Parse(indexJsonStr);
                Directory.CreateDirectory(indexDir);
                File.WriteAllText(indexPath, indexJsonStr, Encoding.UTF8);
            }

            var objects = assetIndex["objects"] as JObject;
            if (objects == null) throw new IOException("Minecraft varlık listesi geçersiz.");

            string assetsObjDir = Path.Combine(_gameDir, "assets", "objects");
            var missing = new Dictionary<string, (string Destination, long Size)>(StringComparer.Ordinal);
            foreach (var prop in objects.Properties())
            {
                string hash = prop.Value["hash"]?.ToString();
                var sizeToken = prop.Value["size"];
                long? size = sizeToken != null ? sizeToken.Value<long>() : (long?)null;

                // Every entry must carry a 40-character lowercase hex SHA-1 and a non-negative
                // size; a single bad entry aborts the whole check.
                if (hash == null || !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[a-f0-9]{40}$") ||
                    !size.HasValue || size.Value < 0)
                {
                    throw new IOException("Geçersiz Minecraft varlığı: " + prop.Name);
                }

                // Objects are stored by hash under a two-character prefix folder, for example a
                // hash starting "ab" goes in objects/ab/<hash>.
                string dest = Path.Combine(assetsObjDir, hash.Substring(0, 2), hash);
                var file = new FileInfo(dest);
                // Files already present are judged by length only and not re-hashed.
                if (!file.Exists || file.Length != size.Value)
                    missing[hash] = (dest, size.Value);
            }

            if (missing.Count == 0) return 0;

            // At most eight asset downloads run at the same time.
            using (var semaphore = new System.Threading.SemaphoreSlim(8))
            {
                var results = await Task.WhenAll(missing.Select(async entry =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        // Up to three attempts per object, waiting 400 ms and then 800 ms between
                        // them.
                        for (int attempt = 1; ; attempt++)
                        {
                            try
                            {
                                await DownloadAssetAsync(entry.Key, entry.Value.Destination, entry.Value.Size);
                                return true;
                            }
                            catch (Exception ex) when (ex is IOException || ex is HttpRequestException ||
                                                       ex is TaskCanceledException || ex is UnauthorizedAccessException)
                            {
                                // Only IO, HTTP, timeout and access errors are retried; any other
                                // exception faults Task.WhenAll and makes this method throw.
                                if (attempt >= 3)
                                {
                                    Console.Error.WriteLine("[LauncherEngine] Asset " + entry.Key + ": " + ex.Message);
                                    return false;
                                }
                                await Task.Delay(400 * attempt);
                            }
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
                // Each false result is an object that failed all three attempts.
                return results.Count(success => !success);
            }
        }

        /// <summary>
        /// Downloads one object, checks its size and SHA-1, and moves it into place only when both
        /// match.
        /// </summary>
        private static async Task DownloadAssetAsync(string hash, string destination, long expectedSize)
        {
            string downloadUrl = "https://resources.download.minecraft.net/" + hash.Substring(0, 2) + "/" + hash;
            // A unique temp name keeps concurrent or retried writes to the same destination apart.
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // A 20-second limit for each attempt, covering the whole request; a timeout ends
                // as TaskCanceledException and is retried by the caller.
                using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (HttpResponseMessage response = await _httpClient.GetAsync(downloadUrl, timeout.Token))
                {
                    response.EnsureSuccessStatusCode();
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    using (var sha1 = System.Security.Cryptography.SHA1.Create())
                    {
                        // BitConverter gives uppercase hex pairs with dashes; dropping the dashes
                        // and comparing without case matches the lowercase index hash.
                        string actualHash = BitConverter.ToString(sha1.ComputeHash(bytes)).Replace("-", "");
                        if (bytes.Length != expectedSize || !hash.Equals(actualHash, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("İndirilen varlığın doğrulaması başarısız.");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.WriteAllBytes(temporary, bytes);
                        // The existing file, for example one with a wrong length, is swapped out
                        // only after the new bytes pass verification.
                        if (File.Exists(destination)) File.Replace(temporary, destination, null);
                        else File.Move(temporary, destination);
                    }
                }
            }
            finally
            {
                // Removes the temp file after any failure before the move; after a successful move
                // it no longer exists.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Fetches and constructs Fabric profile for custom versioning if missing.
        /// </summary>
        private async Task EnsureFabricProfileAsync(string mcVersion, string customVersion)
        {
            // Runs only when the custom profile JSON is missing; an existing one is trusted as it
            // is.
            var targetDir = Path.Combine(_gameDir, "versions", customVersion);
            var targetJsonPath = Path.Combine(targetDir, customVersion + ".json");
            if (File.Exists(targetJsonPath)) return;

            Directory.CreateDirectory(targetDir);

            // 1. Ensure vanilla Minecraft exists first
            await EnsureVanillaVersionAsync(mcVersion);

            string vanillaJsonPath = Path.Combine(_gameDir, "versions", mcVersion, mcVersion + ".json");
            if (!File.Exists(vanillaJsonPath))
            {
                throw new Exception($"Minecraft {mcVersion}.json temel sürüm dosyası oluşturulamadı.");
            }

            // 2. Construct Fabric profile
            try
            {
                // Example: "fabric-loader-0.20.1-1.21.1" splits into fabric, loader, 0.20.1 and
                // 1.21.1, so the loader version is 0.20.1.
                string[] parts = customVersion.Split('-');
                string loaderVersion = parts.Length >= 3 ? parts[2] : "0.20.1";

                string fabricProfileUrl = $"https://meta.fabricmc.net/v2/versions/loader/{mcVersion}/{loaderVersion}/profile/json";
                string fabricJsonStr = await _httpClient.GetStringAsync(fabricProfileUrl);
                var fabricProfile = JObject.Parse(fabricJsonStr);

                var vanillaProfile = JObject.Parse(File.ReadAllText(vanillaJsonPath, Encoding.UTF8));
                // A deep copy of the vanilla profile, so arguments, assetIndex and downloads carry
                // over and only the fields set below change.
                var constructedProfile = new JObject(vanillaProfile);

                constructedProfile["id"] = customVersion;
                constructedProfile["inheritsFrom"] = mcVersion;
                // A missing mainClass in the Fabric profile falls back to the Knot client class.
                constructedProfile["mainClass"] = fabricProfile["mainClass"] ?? "net.fabricmc.loader.impl.launch.knot.KnotClient";

                // Fabric libraries go first and vanilla ones after, and the classpath keeps this
                // order.
                var mergedLibs = new JArray();
                var fabricLibs = fabricProfile["libraries"] as JArray;
                if (fabricLibs != null)
                {
                    foreach (var l in fabricLibs) mergedLibs.Add(l);
                }
                var vanillaLibs = vanillaProfile["libraries"] as JArray;
                if (vanillaLibs != null)
                {
                    foreach (var l in vanillaLibs) mergedLibs.Add(l);
                }
                constructedProfile["libraries"] = mergedLibs;

                // Written only after the Fabric fetch succeeds, so a failed fetch leaves no
                // profile and the next call retries.
                File.WriteAllText(targetJsonPath, constructedProfile.ToString(Formatting.Indented), Encoding.UTF8);

                string sourceJar = Path.Combine(_gameDir, "versions", mcVersion, mcVersion + ".jar");
                string destJar = Path.Combine(targetDir, customVersion + ".jar");
                if (!File.Exists(destJar) && File.Exists(sourceJar))
                {
                    // A copy of the vanilla JAR under the custom version name; a copy failure is
                    // ignored because LaunchAsync reads the vanilla JAR path.
                    try { File.Copy(sourceJar, destJar, true); } catch { }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] Fabric profile ensure failed: " + ex.Message);
                // Rethrown after logging, so the callers stop instead of reading a profile that is
                // not there.
                throw;
            }
        }

        /// <summary>
        /// Resolves the profile's libraries and downloads the missing ones.
        /// </summary>
        private async Task<List<string>> EnsureLibrariesAsync(JArray libraries, string librariesDir)
        {
            // Builds the classpath from the profile's library list in order, downloading missing
            // files with checksum verification.
            var classpaths = new List<string>();
            if (libraries == null) return classpaths;

            var missingDownloads = new List<(string path, string url, string sha1)>();

            foreach (var libToken in libraries)
            {
                if (TryResolveLibrary(libToken, librariesDir, out string libPath, out string downloadUrl))
                {
                    // Already present files are trusted without checking their hash.
                    if (File.Exists(libPath))
                    {
                        classpaths.Add(libPath);
                    }
                    else if (!string.IsNullOrEmpty(downloadUrl))
                    {
                        // Added to the classpath before download; the final filter below drops it
                        // if the download did not produce the file.
                        missingDownloads.Add((libPath, downloadUrl, GetLibrarySha1(libToken)));
                        classpaths.Add(libPath);
                    }
                }
            }

            // Download missing libraries concurrently
            if (missingDownloads.Count > 0)
            {
                // At most eight library downloads run at the same time.
                using (var sem = new System.Threading.SemaphoreSlim(8))
                {
                    var downloadTasks = missingDownloads.Select(async item =>
                    {
                        await sem.WaitAsync();
                        try
                        {
                            string dir = Path.GetDirectoryName(item.path);
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                            byte[] jarBytes = await _httpClient.GetByteArrayAsync(item.url);
                            // Verified only when the entry carries a SHA-1; otherwise the bytes
                            // are written unchecked.
                            if (!string.IsNullOrEmpty(item.sha1))
                            {
                                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                                {
                                    string actualHash = BitConverter.ToString(sha1.ComputeHash(jarBytes)).Replace("-", "");
                                    if (!item.sha1.Equals(actualHash, StringComparison.OrdinalIgnoreCase))
                                        throw new IOException("İndirilen kütüphanenin doğrulaması başarısız.");
                                }
                            }
                            // The JAR is written only after verification, so a bad download never
                            // lands on disk.
                            File.WriteAllBytes(item.path, jarBytes);
                        }
                        catch (Exception dlEx)
                        {
                            Console.WriteLine($"[LauncherEngine] Library download error ({Path.GetFileName(item.path)}): " + dlEx.Message);
                            // Rethrown, so one failed library makes Task.WhenAll and this whole
                            // method throw; the other downloads still run to their end.
                            throw;
                        }
                        finally
                        {
                            sem.Release();
                        }
                    });
                    await Task.WhenAll(downloadTasks);
                }
            }

            // Return list with existing paths
            return classpaths.Where(File.Exists).ToList();
        }

        /// <summary>
        /// Takes the artifact SHA-1 when the artifact has a path; otherwise the library's top-level
        /// sha1, which may be null.
        /// </summary>
        private static string GetLibrarySha1(JToken libToken)
        {
            var artifactToken = libToken["downloads"]?["artifact"];
            if (!string.IsNullOrEmpty(artifactToken?["path"]?.ToString()))
                return artifactToken["sha1"]?.ToString();
            return libToken["sha1"]?.ToString();
        }

        /// <summary>
        /// Maps one library entry to its local path and download address; false means skip it,
        /// whether it is excluded by rules, is a 32-bit or ARM native, has no usable path, or
        /// failed to parse.
        /// </summary>
        private static bool TryResolveLibrary(JToken libToken, string librariesDir, out string localPath, out string artifactUrl)
        {
            localPath = "";
            artifactUrl = null;
            try
            {
                if (!IsLibraryAllowedForWindowsX64(libToken))
                    return false;

                string relativePath = null;
                var downloadsToken = libToken["downloads"];
                // The artifact block is used first; its url may be null while its path is set.
                if (downloadsToken?["artifact"] != null)
                {
                    relativePath = downloadsToken["artifact"]?["path"]?.ToString();
                    artifactUrl = downloadsToken["artifact"]?["url"]?.ToString();
                }

                // Some manifest entries do not include an artifact path, construct Maven path from name
                if (string.IsNullOrEmpty(relativePath) && libToken["name"] != null)
                {
                    // Maven coordinates group:artifact:version, for example
                    // net.fabricmc:fabric-loader:0.20.1 becomes
                    // net/fabricmc/fabric-loader/0.20.1/fabric-loader-0.20.1.jar; a fourth
                    // classifier part is ignored.
                    string[] parts = libToken["name"]?.ToString().Split(':');
                    if (parts != null && parts.Length >= 3)
                    {
                        string group = parts[0].Replace('.', '/');
                        string artifact = parts[1];
                        string version = parts[2];
                        string fileName = $"{artifact}-{version}.jar";
                        relativePath = $"{group}/{artifact}/{version}/{fileName}";

                        // The entry's own repository url is used when present; a missing trailing
                        // slash is added before the path is appended.
                        string baseUrl = libToken["url"]?.ToString() ?? "https://libraries.minecraft.net/";
                        if (!baseUrl.EndsWith("/")) baseUrl += "/";
                        artifactUrl = baseUrl + relativePath;
                    }
                }

                if (relativePath == null || relativePath.Length == 0)
                    return false;
                // Only 32-bit and ARM Windows native JARs are dropped; natives for other systems
                // are excluded by the rules check.
                if (relativePath.EndsWith("-natives-windows-x86.jar", StringComparison.OrdinalIgnoreCase) ||
                    relativePath.EndsWith("-natives-windows-arm64.jar", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Maven paths use forward slashes; they are turned into local separators under the
                // libraries folder.
                localPath = Path.Combine(librariesDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Applies the profile's allow/disallow rules for Windows only; architecture and feature
        /// conditions are not read.
        /// </summary>
        private static bool IsLibraryAllowedForWindowsX64(JToken libToken)
        {
            var rules = libToken["rules"] as JArray;
            // An entry with no rules is always allowed.
            if (rules == null || rules.Count == 0)
                return true;

            bool allowed = false;
            // Rules are read in order and the last one that applies wins; rules for other OS names
            // are skipped. Example: an allow with no OS followed by a disallow for osx gives true,
            // while a single allow for linux gives false.
            foreach (var rule in rules)
            {
                string action = rule["action"]?.ToString();
                string osName = rule["os"]?["name"]?.ToString();
                if (string.IsNullOrEmpty(osName) || string.Equals(osName, "windows", StringComparison.OrdinalIgnoreCase))
                    allowed = string.Equals(action, "allow", StringComparison.OrdinalIgnoreCase);
            }
            return allowed;
        }
    }
}
