/*
 * Prepares a Fabric-based Minecraft install under one game directory and starts it as a Java
 * process. PrepareGameFilesAsync and LaunchAsync share one semaphore, so only one of them at a
 * time touches the profile, the Java runtime, the libraries and the assets. Both run the same
 * order: the Fabric profile (which first fetches the vanilla version), then Java 21, then
 * libraries, then assets. LaunchAsync also writes a session file, rewrites game and mod config
 * files, builds the JVM command line with memory and AppCDS flags, and reports status, launch,
 * crash and close through LaunchEvent. A volatile observer lets a foreground caller see the
 * progress of a background preparation that already holds the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    /// <summary>
    /// All paths it reads and writes are rooted at _gameDir. Instances share the static HttpClient,
    /// but each has its own lock, so two instances on the same directory are not serialized against
    /// each other.
    /// </summary>
    public class LauncherEngine
    {
        /// <summary>
        /// Root for the versions, libraries, assets, runtime, config and marker files; it is also
        /// the JVM working directory and the value of the --gameDir argument.
        /// </summary>
        private readonly string _gameDir;
        /// <summary>
        /// Shared by every instance and every download in this class. The constructor adds the
        /// User-Agent header only if it is not already there, so creating several engines does not
        /// add it twice.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        // A pre-warm may already hold the lock when the user clicks Play. Let the
        // foreground launch report those progress changes instead of sitting idle.
        private volatile Action<string, int> _foregroundPrepObserver;

        /// <summary>
        /// Raised with an event name and a payload. "status" and "error" carry a message string,
        /// and "java-progress" carries an anonymous object with message and percent. "launched"
        /// carries a message, "crash" a CrashResult and "close" the exit code. The crash and close
        /// events come from the process Exited handler, which runs on a thread-pool thread.
        /// </summary>
        public event Action<string, object> LaunchEvent;

        /// <summary>
        /// Binary semaphore that serializes PrepareGameFilesAsync and the preparation phase of
        /// LaunchAsync. Both read CurrentCount == 0 as "another preparation is running" to decide
        /// whether to attach the foreground observer.
        /// </summary>
        private readonly SemaphoreSlim _prepareLock = new SemaphoreSlim(1, 1);

        public LauncherEngine(string gameDir)
        {
            _gameDir = gameDir;
            if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
            {
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "DrataVan/2.0 (Windows)");
            }
        }

        // ==========================================================
        // PRE-WARM: Downloads profile, libraries, and assets in background
        // ==========================================================
        public async Task PrepareGameFilesAsync(Action<string, int> onProgress = null, bool forceVerify = true)
        {
            // When a verifying call arrives while the lock is held, usually by a pre-warm, it
            // installs its own callback as the shared observer and shows 70% at once. The running
            // preparation's reportProgress then forwards to it. The pre-warm passes forceVerify
            // false, so it never installs an observer itself.
            var hasForegroundObserver = forceVerify &&
                _prepareLock.CurrentCount == 0;
            if (hasForegroundObserver)
            {
                _foregroundPrepObserver = onProgress;
                onProgress?.Invoke("Arka plan dosya hazırlığı tamamlanıyor...", 70);
            }

            // Sends each update both to this call's callback and to whatever foreground observer
            // is installed at that moment, which may belong to a later caller.
            void reportProgress(string message, int percent)
            {
                onProgress?.Invoke(message, percent);
                _foregroundPrepObserver?.Invoke(message, percent);
            }

            // Rescales Java's 0-100 progress into the 40-60 band of the overall bar. For example,
            // Java at 50 gives 40 + 50*20/100 = 50, and Java at 100 gives 60.
            void reportJavaProgress(string message, int percent)
            {
                reportProgress(
                    message,
                    40 + percent * 20 / 100);
            }

            // Because the observer is installed before this wait, the foreground call first
            // watches the running preparation and then runs every step itself. Those steps skip
            // downloads for files that already exist.
            await _prepareLock.WaitAsync();
            try
            {
                // Fixed versions. LaunchAsync uses the same values only as defaults, so a launch
                // with other options prepares other files.
                string mcVersion = "1.21.1";
                string customVersion = "fabric-loader-0.20.1-1.21.1";

                reportProgress("", 20);
                await EnsureFabricProfileAsync(mcVersion, customVersion);

                reportProgress("", 40);
                await EnsureJava21Async(reportJavaProgress);

                reportProgress("", 70);
                string customVersionDir = Path.Combine(_gameDir, "versions", customVersion);
                string customVersionJsonPath = Path.Combine(customVersionDir, customVersion + ".json");

                // Libraries and assets are read from the Fabric profile, so both steps are skipped
                // when the file is absent.
                if (File.Exists(customVersionJsonPath))
                {
                    JObject profileJson = JObject.Parse(File.ReadAllText(customVersionJsonPath, Encoding.UTF8));
                    string librariesDir = Path.Combine(_gameDir, "libraries");

                    await EnsureLibrariesAsync(profileJson["libraries"] as JArray, librariesDir);

                    reportProgress("", 85);
                    // forceVerify true makes EnsureAssetsAsync ignore the verified marker and
                    // check each object on disk. The pre-warm passes false and can return at once
                    // when the marker matches.
                    int failedAssets = await EnsureAssetsAsync(profileJson, mcVersion, forceVerify);
                    // A partial asset failure is not an error. The warning text replaces the empty
                    // message at 100% and the method returns, while the verified marker stays
                    // unwritten so the next run retries.
                    if (failedAssets > 0)
                    {
                        reportProgress(
                            AssetWarning(failedAssets),
                            100);
                        return;
                    }
                }

                reportProgress("", 100);
            }
            finally
            {
                // Only verifying calls clear the observer, so a pre-warm that finishes does not
                // drop an observer a foreground caller installed. Release comes last, so no other
                // caller starts before the observer is cleared.
                if (forceVerify)
                {
                    _foregroundPrepObserver = null;
                }
                _prepareLock.Release();
            }
        }

        // Fire and forget version for background execution
        public async Task PreWarmGameFilesAsync(Action<string, int> onProgress = null)
        {
            // Any exception from preparation is logged and swallowed, so the background task never
            // faults. The foreground launch repeats the steps and surfaces errors itself.
            try
            {
                await PrepareGameFilesAsync(onProgress, forceVerify: false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] Background pre-warm warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks only that the Fabric profile file and the asset marker exist. It does not compare
        /// the marker's signature with the asset index the way EnsureAssetsAsync does.
        /// </summary>
        public bool AreCoreGameFilesVerified(
            string mcVersion = "1.21.1",
            string customVersion = "fabric-loader-0.20.1-1.21.1")
        {
            string profilePath = Path.Combine(
                _gameDir,
                "versions",
                customVersion,
                customVersion + ".json");
            string assetsMarker = Path.Combine(
                _gameDir,
                "assets",
                ".verified_" + mcVersion);
            return File.Exists(profilePath) && File.Exists(assetsMarker);
        }

        // ==========================================================
        // LAUNCHER: Prepares the game and spawns Java process
        // ==========================================================
        public async Task<Process> LaunchAsync(LaunchOptions options, IReadOnlyList<string> managedResourcePacks)
        {
            // Without a username no command line can be built, so this throws before taking the
            // lock or touching any file.
            if (options.Account == null || string.IsNullOrEmpty(options.Account.Username))
                throw new Exception("Giriş yapılmış bir oyuncu hesabı bulunamadı!");

            string mcVersion = options.Version ?? "1.21.1";
            string customVersion = options.Custom ?? "fabric-loader-0.20.1-1.21.1";

            var sw = Stopwatch.StartNew();
            // Shaped as PKB-<username>-<Unix milliseconds>-<first 8 hex digits of a new GUID>. The
            // same value goes into the session file and into a JVM system property.
            string sessionToken = $"PKB-{options.Account.Username}-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";

            // If a pre-warm holds the lock, its progress is forwarded as java-progress events
            // until this launch takes the lock. The observer is reset in the finally below.
            if (_prepareLock.CurrentCount == 0)
            {
                _foregroundPrepObserver = (msg, pct) => LaunchEvent?.Invoke("java-progress", new { message = msg, percent = pct });
                LaunchEvent?.Invoke("status", "Arka plan oyun dosyası indirmesi tamamlanıyor...");
            }

            string javaPath;
            JObject profileJson;
            List<string> classpaths;

            // Everything up to the classpath is done under the lock, so a pre-warm never downloads
            // into the same files while the launch reads them.
            await _prepareLock.WaitAsync();
            try
            {
                // 1. Ensure Fabric profile exists
                await EnsureFabricProfileAsync(mcVersion, customVersion);
                long tProfile = sw.ElapsedMilliseconds;

                // 2. Write Session file for Mod validation
                try
                {
                    // The session file is rewritten on each launch. A write failure is only
                    // logged, so launching goes on without it.
                    string sessionFile = Path.Combine(_gameDir, "talnobex_session.json");
                    var sessionObj = new
                    {
                        username = options.Account.Username,
                        uuid = options.Account.Uuid,
                        token = sessionToken,
                        createdAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    File.WriteAllText(sessionFile, JsonConvert.SerializeObject(sessionObj, Formatting.Indented), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[LauncherEngine] Session file warning: " + ex.Message);
                }

                // 3. Ensure Java 21 runtime
                javaPath = await EnsureJava21Async((msg, pct) =>
                    LaunchEvent?.Invoke("java-progress", new { message = msg, percent = pct }));
                long tJava = sw.ElapsedMilliseconds;

                // 4. Apply hardware optimizations and dedicated GPU preference
                HardwareOptimizer.ForceDedicatedGpu(javaPath);
                ApplyHardwareOptimizations(managedResourcePacks);
                long tOpts = sw.ElapsedMilliseconds;

                // 5. Resolve classpaths and download missing client/library files
                string customVersionDir = Path.Combine(_gameDir, "versions", customVersion);
                string customVersionJsonPath = Path.Combine(customVersionDir, customVersion + ".json");
                // Reads the profile that EnsureFabricProfileAsync ensured. If the file is missing
                // or not valid JSON this throws, and the launch fails after the finally releases
                // the lock.
                profileJson = JObject.Parse(File.ReadAllText(customVersionJsonPath, Encoding.UTF8));
                string librariesDir = Path.Combine(_gameDir, "libraries");

                // A failed library download rethrows here and aborts the launch. The returned list
                // holds only existing files, in profile order with Fabric libraries first.
                classpaths = await EnsureLibrariesAsync(profileJson["libraries"] as JArray, librariesDir);
                long tLibs = sw.ElapsedMilliseconds;

                // 6. Resolve and download missing Minecraft assets.
                LaunchEvent?.Invoke("status", "Minecraft sesleri ve oyun varlıkları kontrol ediliyor...");
                // Uses the default forceVerify false, so a matching verified marker skips the
                // per-object check. Failed objects only produce a status warning, and the game
                // still starts.
                int failedAssetCount = await EnsureAssetsAsync(profileJson, mcVersion);
                long tAssets = sw.ElapsedMilliseconds;
                // Each figure after total is the time of one step, taken as the difference between
                // consecutive stopwatch readings.
                Console.WriteLine(
                    $"[StartupTiming] LauncherPrep total={tAssets}ms " +
                    $"(profile={tProfile}ms, java={tJava - tProfile}ms, opts={tOpts - tJava}ms, libs={tLibs - tOpts}ms, assets={tAssets - tLibs}ms)");
                if (failedAssetCount > 0)
                {
                    LaunchEvent?.Invoke(
                        "status",
                        AssetWarning(failedAssetCount));
                }

                // Include the versioned client jar.
                string clientJarPath = Path.Combine(_gameDir, "versions", mcVersion, mcVersion + ".jar");
                if (File.Exists(clientJarPath))
                {
                    classpaths.Add(clientJarPath);
                }
            }
            finally
            {
                // Cleared before release so a later preparation does not keep sending progress to
                // this launch.
                _foregroundPrepObserver = null;
                _prepareLock.Release();
            }

            // 7. Build JVM Launch Command
            string mainClass = profileJson["mainClass"]?.ToString() ?? "net.fabricmc.loader.impl.launch.knot.KnotClient";

            StringBuilder argsBuilder = new StringBuilder();

            // JVM flags (tuned G1GC for high average FPS, reduced stutter, and SSD loading speed)
            string maxMemory = ResolveSafeMaxMemory(options.Memory?.Max ?? "6G");
            string initialMemory = "1G";
            argsBuilder.Append("-Xmx" + maxMemory + " ");
            argsBuilder.Append("-Xms" + initialMemory + " ");
            argsBuilder.Append("-XX:+UnlockExperimentalVMOptions -XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=37 ");
            argsBuilder.Append("-XX:+DisableExplicitGC -XX:+PerfDisableSharedMem -XX:+UseCompressedOops ");
            argsBuilder.Append("-XX:G1NewSizePercent=20 -XX:G1MaxNewSizePercent=40 -XX:G1HeapRegionSize=8M ");
            argsBuilder.Append("-XX:G1ReservePercent=15 -XX:G1HeapWastePercent=5 -XX:G1MixedGCCountTarget=4 ");
            argsBuilder.Append("-XX:InitiatingHeapOccupancyPercent=15 -XX:G1MixedGCLiveThresholdPercent=90 -XX:G1RSetUpdatingPauseTimePercent=5 ");
            argsBuilder.Append("-XX:SurvivorRatio=32 -XX:MaxTenuringThreshold=1 -XX:-UseAdaptiveSizePolicy -XX:-OmitStackTraceInFastThrow ");
            // Allow the JVM to reuse large NIO buffers (beneficial for audio/resource packs)
            argsBuilder.Append("-Djdk.nio.maxCachedBufferSize=262144 ");

            // Application Class-Data Sharing. Prefer the immutable archive from a
            // previous exact classpath/Java identity; fall back to the training
            // phase only when a fresh archive is due and no other session owns it.
            AppCdsSessionContext appCdsContext =
                ConfigureAppCds(argsBuilder, javaPath, classpaths);
            argsBuilder.Append("-Dfml.ignorePatchDiscrepancies=true ");
            argsBuilder.Append("-Dfml.ignoreInvalidMinecraftCertificates=true ");

            // Custom launcher flags for mod authentication and branding
            argsBuilder.Append("-Dtalnobex.launcher=true ");
            argsBuilder.Append("-Dtalnobex.launcher.version=2.0.0 ");
            // The whole -D argument is quoted so the JVM receives it as one argument. ArgSafe
            // strips double quotes from the token so it cannot end the quoted span early.
            argsBuilder.Append("\"-Dtalnobex.launcher_token=" + ArgSafe(sessionToken) + "\" ");
            argsBuilder.Append("-Dtalnobex.user=\"" + ArgSafe(options.Account.Username) + "\" ");

            // Classpath
            string cpSeparator = ";";
            // Entries are joined with the Windows path separator and wrapped in one pair of
            // quotes, so directories with spaces stay one argument.
            argsBuilder.Append("-cp \"" + string.Join(cpSeparator, classpaths) + "\" ");

            // Main Class
            argsBuilder.Append(mainClass + " ");

            // Minecraft & Fabric Loader Arguments
            argsBuilder.Append("--version \"" + mcVersion + "\" ");
            argsBuilder.Append("--gameDir \"" + _gameDir + "\" ");
            argsBuilder.Append("--assetsDir \"" + Path.Combine(_gameDir, "assets") + "\" ");
            argsBuilder.Append("--assetIndex \"" + mcVersion + "\" ");
            argsBuilder.Append("--username \"" + ArgSafe(options.Account.Username) + "\" ");
            argsBuilder.Append("--uuid \"" + ArgSafe(options.Account.Uuid) + "\" ");
            argsBuilder.Append("--accessToken \"" + ArgSafe(options.Account.AccessToken) + "\" ");
            argsBuilder.Append("--userType mojang ");
            argsBuilder.Append("--versionType release");

            // Quick Play Multiplayer
            if (!options.SkipQuickPlay)
            {
                // Without a configured server, the game connects to the host and port shown. They
                // are joined as host:port in one quoted argument.
                string host = options.ServerHost ?? "203.0.113.10";
                string port = options.ServerPort ?? "25565";
                argsBuilder.Append(" --quickPlayMultiplayer \"" + ArgSafe(host) + ":" + ArgSafe(port) + "\"");
            }

            // Setup Process Info
            ProcessStartInfo psi = new ProcessStartInfo()
            {
                FileName = javaPath,
                Arguments = argsBuilder.ToString(),
                WorkingDirectory = _gameDir,
                UseShellExecute = false,
                CreateNoWindow = false
            };

            Console.WriteLine("[LauncherEngine] Starting Minecraft via: " + javaPath);
            // Process.Start returns null when no new process was started. That case raises an
            // error event and returns null instead of throwing.
            Process process = Process.Start(psi);

            if (process == null)
            {
                LaunchEvent?.Invoke("error", "Minecraft başlatılamadı.");
                return null;
            }

            // Handle exit and crash analysis
            process.Exited += (s, e) =>
            {
                // The AppCDS archive is finalized before any crash event, so its markers reflect
                // this run whatever the listeners do. Exit code 0 counts as a normal close, and
                // every other code goes to CrashAnalyzer.
                int exit = process.ExitCode;
                FinalizeAppCdsArchive(appCdsContext, exit);
                if (exit != 0)
                {
                    CrashResult crash = CrashAnalyzer.Analyze(_gameDir, exit);
                    LaunchEvent?.Invoke("crash", crash);
                }
                else
                {
                    LaunchEvent?.Invoke("close", exit);
                }
            };

            LaunchEvent?.Invoke("launched", "Minecraft başlatıldı!");
            // Exited is raised only once EnableRaisingEvents is true. The handler is attached
            // first, so it is in place when raising is turned on.
            process.EnableRaisingEvents = true;

            return process;
        }

        /// <summary>
        /// Turns null into an empty string and removes double quotes, so a value placed inside
        /// quotes on the command line stays inside them. Every other character passes unchanged.
        /// </summary>
        private static string ArgSafe(string value)
        {
            return (value ?? "").Replace("\"", "");
        }

        // ==========================================================
        // HARDWARE CONFIG HELPERS
        // ==========================================================
        public void ApplyHardwareOptimizations(IReadOnlyList<string> managedResourcePacks)
        {
            // Runs on every launch, and any exception is logged instead of stopping the launch. An
            // exception part way leaves earlier files written and options.txt unwritten. That
            // includes a null managedResourcePacks, which makes the LINQ Where below throw.
            try
            {
                string configDir = Path.Combine(_gameDir, "config");
                if (!Directory.Exists(configDir))
                    Directory.CreateDirectory(configDir);

                // Both helpers return early unless the map mod's jar is in the mods folder. Each
                // stops running once its own marker file exists.
                ApplyJourneyMapIconDefaults();
                ApplyJourneyMapPokemonScaleDefault();

                // Iris shader settings
                string irisConfigPath = Path.Combine(configDir, "iris.properties");
                // The shader settings file is created only when absent, so player changes survive.
                // ApplyPerformanceConfigTweaks may still set its update-message option.
                if (!File.Exists(irisConfigPath))
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("# TalnoBex Iris Configuration");
                    sb.AppendLine("allowUnknownShaders=false");
                    sb.AppendLine("colorSpace=SRGB");
                    sb.AppendLine("disableUpdateMessage=true");
                    sb.AppendLine("enableDebugOptions=false");
                    sb.AppendLine("enableShaders=false");
                    sb.AppendLine("maxShadowRenderDistance=32");
                    sb.AppendLine("shaderPack=");
                    File.WriteAllText(irisConfigPath, sb.ToString(), Encoding.UTF8);
                }

                // Runs after the shader settings file exists, so on a first run that step always
                // finds a file to edit.
                ApplyPerformanceConfigTweaks(configDir);

                // Cobblemon Highlight settings
                try
                {
                    string highlightPath = Path.Combine(configDir, "cobblemon-highlight.json");
                    if (File.Exists(highlightPath))
                    {
                        JObject hlConfig = JObject.Parse(File.ReadAllText(highlightPath, Encoding.UTF8));
                        // A missing key counts as true, so the option is written as false both
                        // when it was on and when it was absent. An existing false leaves the file
                        // untouched. Errors here are ignored so the options step still runs.
                        if ((bool?)hlConfig["moveAnimations"] ?? true)
                        {
                            hlConfig["moveAnimations"] = false;
                            File.WriteAllText(highlightPath, hlConfig.ToString(Formatting.Indented), Encoding.UTF8);
                        }
                    }
                }
                catch { }

                // Minecraft options settings
                string optionsPath = Path.Combine(_gameDir, "options.txt");
                var utf8NoBom = new UTF8Encoding(false);
                // Remembered before reading, because new files get extra defaults below and are
                // always written.
                bool createdOptions = !File.Exists(optionsPath);
                string originalContent = createdOptions
                    ? ""
                    : File.ReadAllText(optionsPath, utf8NoBom);
                // Strips a leading byte-order mark, spaces and blank lines, so the first option
                // sits at the start of the text.
                string content = originalContent.TrimStart(
                    '\uFEFF', ' ', '\r', '\n');

                // Puts the version entry first when the file has none; otherwise the existing
                // value is overwritten in place.
                if (!content.Contains("version:"))
                    content = "version:3955" + Environment.NewLine + content;
                else
                    content = SetOptionValue(content, "version", "3955");

                string rpDir = Path.Combine(_gameDir, "resourcepacks");
                // Only packs whose file exists in the resourcepacks folder are activated, named
                // with the file/ prefix. If none exist, the resourcePacks line is left as it is.
                var rpNames = managedResourcePacks
                    .Where(name => File.Exists(Path.Combine(rpDir, name)))
                    .Select(name => "file/" + name)
                    .ToList();

                if (rpNames.Count > 0)
                {
                    content = EnsureActiveResourcePacks(content, rpNames);
                }

                // Disable the narrator and accessibility onboarding
                content = SetOptionValue(content, "onboardAccessibility", "false");
                content = SetOptionValue(content, "narrator", "0");
                content = SetOptionValue(content, "narratorHotkey", "false");

                // Set standard default and careful Pokemón keybinds only for fresh
                // installations. Existing players may have deliberately changed these.
                if (createdOptions)
                {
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
                    // Essential voice chat defaults on fresh installs.
                    content = SetOptionValue(content, "key_key.voice_chat", "key.keyboard.v");
                    content = SetOptionValue(content, "key_key.voice_chat_settings", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.mute_microphone", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.disable_voice_chat", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.voice_chat_group", "key.keyboard.unknown");

                    content = SetOptionValue(content, "key_key.lumymon.dismount", "key.keyboard.unknown");
                    content = SetOptionValue(content, "key_key.cobblemon_highlight.settings", "key.keyboard.unknown");
                    content = SetOptionValue(content, "guiScale", "2");
                    content = SetOptionValue(content, "lang", "tr_tr");
                    content = SetOptionValue(content, "renderDistance", "10");
                    content = SetOptionValue(content, "simulationDistance", "8");
                    content = SetOptionValue(content, "graphicsMode", "1");
                    content = SetOptionValue(content, "ao", "true");
                    content = SetOptionValue(content, "particles", "1");
                    content = SetOptionValue(content, "entityShadows", "true");
                    content = SetOptionValue(content, "biomeBlendRadius", "2");
                    content = SetOptionValue(content, "entityDistanceScaling", "1.0");
                }

                // Resolve the Tab conflict between the player list and JourneyMap entity names.
                var optionLines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // The map binding is cleared only when both actions are bound to Tab; the player
                // list keeps Tab.
                if (optionLines.Contains("key_key.playerlist:key.keyboard.tab") &&
                    optionLines.Contains("key_key.journeymap.hold_entity_names:key.keyboard.tab"))
                {
                    content = SetOptionValue(content, "key_key.journeymap.hold_entity_names", "key.keyboard.unknown");
                }

                // Free C for Zoomify by unbinding shortcuts that also use it.
                if (optionLines.Contains("key_zoomify.key.zoom:key.keyboard.c"))
                {
                    // Each of the two actions is cleared only if it is bound to C, so other
                    // bindings of these actions are kept.
                    foreach (string action in new[] { "key_key.journeymap.fullscreen_chat_position", "key_key.saveToolbarActivator" })
                    {
                        if (optionLines.Contains(action + ":key.keyboard.c"))
                        {
                            content = SetOptionValue(content, action, "key.keyboard.unknown");
                        }
                    }
                }

                // Normalized to trimmed text with one trailing newline. The file is written only
                // when it is new or when this differs from the raw original, so an already
                // normalized, unchanged file keeps its timestamp.
                string normalizedContent = content.Trim() + Environment.NewLine;

                if (createdOptions || !string.Equals(
                    normalizedContent,
                    originalContent,
                    StringComparison.Ordinal))
                {
                    File.WriteAllText(optionsPath, normalizedContent, utf8NoBom);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] ApplyHardwareOptimizations warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets mobDisplay to Icons in the fullmap, minimap and minimap2 profiles of the map mod.
        /// The marker file is written only after all three succeed. A failure part way is logged,
        /// and all three are tried again on the next launch.
        /// </summary>
        private void ApplyJourneyMapIconDefaults()
        {
            string modsDir = Path.Combine(_gameDir, "mods");
            if (!Directory.Exists(modsDir) ||
                !Directory.EnumerateFiles(modsDir, "journeymap-fabric-*.jar").Any())
            {
                return;
            }

            string configDir = Path.Combine(_gameDir, "journeymap", "config", "6.0");
            string markerPath = Path.Combine(configDir, ".talnobex-mob-icons-v1");
            if (File.Exists(markerPath))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(configDir);
                string[] propertiesFiles = { "fullmap", "minimap", "minimap2" };
                for (int propertiesId = 0; propertiesId < propertiesFiles.Length; propertiesId++)
                {
                    // New files get propertiesId 0, 1 or 2 by their position in the array, plus a
                    // configVersion. Existing files keep every other key.
                    string path = Path.Combine(configDir, "journeymap." + propertiesFiles[propertiesId] + ".config");
                    JObject profile = File.Exists(path)
                        ? JObject.Parse(File.ReadAllText(path))
                        : new JObject
                        {
                            ["propertiesId"] = propertiesId,
                            ["configVersion"] = "6.0.10"
                        };
                    profile["mobDisplay"] = "Icons";
                    // Writing to a staging file first and then replacing or moving it means the
                    // real config is never half written. File.Replace needs an existing target,
                    // which is why new files take the Move branch.
                    string stagingPath = path + ".talnobex-stage";
                    File.WriteAllText(stagingPath, profile.ToString(Formatting.Indented), new UTF8Encoding(false));
                    if (File.Exists(path))
                    {
                        File.Replace(stagingPath, path, null);
                    }
                    else
                    {
                        File.Move(stagingPath, path);
                    }
                }
                File.WriteAllText(markerPath, string.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] JourneyMap icon defaults warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the map addon's display scale to 5.0 in three cases: the field or its value is
        /// missing, the stored value is 1 or 1.0, or the v1 marker exists and the value is 3 or
        /// 3.0. Any other value, e.g. 2.5, is kept. The v2 marker is written either way, so the
        /// check stops once it succeeds.
        /// </summary>
        private void ApplyJourneyMapPokemonScaleDefault()
        {
            const string defaultScale = "5.0";

            string modsDir = Path.Combine(_gameDir, "mods");
            if (!Directory.Exists(modsDir) ||
                !Directory.EnumerateFiles(modsDir, "journeymap-fabric-*.jar").Any())
            {
                return;
            }

            string addonsDir = Path.Combine(_gameDir,
                "journeymap", "config", "6.0", "addons");
            string markerPath = Path.Combine(addonsDir,
                ".talnobex-pokemon-scale-v2");
            if (File.Exists(markerPath))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(addonsDir);
                string configPath = Path.Combine(addonsDir,
                    "addon.cobblemon.config");
                JObject addon = File.Exists(configPath)
                    ? JObject.Parse(File.ReadAllText(configPath))
                    : new JObject
                    {
                        ["name"] = "cobblemon",
                        ["configVersion"] = "6.0.10"
                    };
                // A missing fields object is replaced by an empty one, which has no scale entry
                // and so counts as missing.
                JObject fields = addon["fields"] as JObject ?? new JObject();
                var value = fields["pokemon_display_scale"] as JObject;
                string storedValue = (string)value?["value"];
                // Only with the v1 marker present are 3 and 3.0 overwritten; without it those
                // values are kept.
                bool isStaleScale =
                    File.Exists(Path.Combine(addonsDir,
                        ".talnobex-pokemon-scale-v1")) &&
                    (storedValue == "3.0" || storedValue == "3");
                bool shouldApply = isStaleScale ||
                    value == null ||
                    (storedValue == "1.0" || storedValue == "1" ||
                     storedValue == null);
                if (shouldApply)
                {
                    fields["pokemon_display_scale"] =
                        new JObject
                        {
                            ["value"] = defaultScale,
                            ["type"] = "FloatField"
                        };
                    addon["fields"] = fields;
                    string stagingPath = configPath + ".talnobex-stage";
                    File.WriteAllText(stagingPath,
                        addon.ToString(Formatting.Indented),
                        new UTF8Encoding(false));
                    if (File.Exists(configPath))
                    {
                        File.Replace(stagingPath, configPath, null);
                    }
                    else
                    {
                        File.Move(stagingPath, configPath);
                    }
                }
                File.WriteAllText(markerPath, string.Empty);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] JourneyMap Pokémon scale warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies four one-time edits to mod config files that exist, each in its own try so one
        /// bad file does not stop the others. The marker is written even when a step failed, so
        /// failed steps are not retried.
        /// </summary>
        private void ApplyPerformanceConfigTweaks(string configDir)
        {
            try
            {
                string markerPath = Path.Combine(_gameDir, ".perf_tweaks_v1");
                if (File.Exists(markerPath)) return;

                // 1. Cobbleboost
                try
                {
                    string path = Path.Combine(configDir, "cobbleboost.json");
                    if (File.Exists(path))
                    {
                        JObject json = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                        // A missing key counts as true; an existing false leaves the file
                        // unchanged.
                        if ((bool?)json["precacheOnStartup"] ?? true)
                        {
                            json["precacheOnStartup"] = false;
                            File.WriteAllText(path, json.ToString(Formatting.Indented), Encoding.UTF8);
                        }
                    }
                }
                catch { }

                // 2. ModernFix
                try
                {
                    string path = Path.Combine(configDir, "modernfix-mixins.properties");
                    if (File.Exists(path))
                    {
                        string content = File.ReadAllText(path, Encoding.UTF8);
                        content = SetPropertyOption(content, "mixin.perf.dynamic_resources", "true");
                        content = SetPropertyOption(content, "mixin.perf.clear_fabric_mapping_tables", "true");
                        content = SetPropertyOption(content, "mixin.perf.clear_mixin_classinfo", "true");
                        // The properties file is rewritten without a BOM even when no value
                        // changed.
                        File.WriteAllText(path, content, new UTF8Encoding(false));
                    }
                }
                catch { }

                // 3. ModMenu
                try
                {
                    string path = Path.Combine(configDir, "modmenu.json");
                    if (File.Exists(path))
                    {
                        JObject json = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                        // Both flags are set and the file is written on every first run, whatever
                        // their earlier values.
                        json["update_checker"] = false;
                        json["button_update_badge"] = false;
                        File.WriteAllText(path, json.ToString(Formatting.Indented), Encoding.UTF8);
                    }
                }
                catch { }

                // 4. Iris
                try
                {
                    string path = Path.Combine(configDir, "iris.properties");
                    if (File.Exists(path))
                    {
                        string content = File.ReadAllText(path, Encoding.UTF8);
                        content = SetPropertyOption(content, "disableUpdateMessage", "true");
                        File.WriteAllText(path, content, new UTF8Encoding(false));
                    }
                }
                catch { }

                // Create marker file
                File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] ApplyPerformanceConfigTweaks warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces every uncommented line for the key with key=value, allowing spaces around the
        /// key and the equals sign; e.g. "  a.b = false" becomes "a.b=true". Lines starting with #
        /// are skipped by the lookahead. With no such line, it trims trailing whitespace and
        /// appends the pair and a newline.
        /// </summary>
        private static string SetPropertyOption(string content, string key, string value)
        {
            var regex = new Regex("^(?!#)\\s*" + Regex.Escape(key) + "\\s*=.*$", RegexOptions.Multiline);
            if (regex.IsMatch(content))
            {
                return regex.Replace(content, key + "=" + value);
            }
            else
            {
                return content.TrimEnd() + Environment.NewLine + key + "=" + value + Environment.NewLine;
            }
        }

        /// <summary>
        /// Replaces each line that begins exactly with "key:" (no leading spaces) by key:value. For
        /// example, "guiScale:3" with key guiScale and value 2 becomes "guiScale:2". Otherwise it
        /// appends a newline and the pair; the final Trim in the caller drops any resulting leading
        /// blank line.
        /// </summary>
        private static string SetOptionValue(string content, string key, string value)
        {
            string pattern = "^" + Regex.Escape(key) + ":.*$";
            var regex = new Regex(pattern, RegexOptions.Multiline);
            if (regex.IsMatch(content))
            {
                return regex.Replace(content, key + ":" + value);
            }
            else
            {
                return content + Environment.NewLine + key + ":" + value;
            }
        }

        /// <summary>
        /// Adds each managed pack missing from the JSON array on the resourcePacks line, comparing
        /// names without case, and leaves present packs where they are. Example:
        /// ["vanilla","file/A.zip","file/User.zip"] with A and B stops the scan at index 2, skips A
        /// and inserts B there, giving ["vanilla","file/A.zip","file/B.zip","file/User.zip"]. A
        /// missing or unparsable line starts from ["vanilla"].
        /// </summary>
        private static string EnsureActiveResourcePacks(string content, List<string> packsToActivate)
        {
            try
            {
                var match = Regex.Match(content, @"^resourcePacks:(.*)$", RegexOptions.Multiline);
                JArray activeArr;
                if (match.Success)
                {
                    try
                    {
                        activeArr = JArray.Parse(match.Groups[1].Value.Trim());
                    }
                    catch
                    {
                        activeArr = new JArray("vanilla");
                    }
                }
                else
                {
                    activeArr = new JArray("vanilla");
                }

                bool changed = false;
                var existing = new HashSet<string>(activeArr.Select(x => x.ToString()), StringComparer.OrdinalIgnoreCase);
                var incoming = new HashSet<string>(packsToActivate, StringComparer.OrdinalIgnoreCase);

                // Insert new managed packs before the first file pack that the
                // launcher does not manage.
                int insertAt = 0;
                // Skips leading entries that are not folder packs or are managed packs. New
                // managed packs land after them and before the first folder pack the player added.
                while (insertAt < activeArr.Count)
                {
                    string current = activeArr[insertAt].ToString();
                    if (current.StartsWith("file/", StringComparison.OrdinalIgnoreCase) &&
                        !incoming.Contains(current))
                    {
                        break;
                    }

                    insertAt++;
                }

                foreach (string pack in packsToActivate)
                {
                    if (existing.Add(pack))
                    {
                        activeArr.Insert(insertAt++, new JValue(pack));
                        changed = true;
                    }
                }

                // Rewritten when a pack was added or no line existed. Replacing through a match
                // evaluator inserts the JSON literally, so no character in it is read as a
                // substitution pattern.
                if (changed || !match.Success)
                {
                    string newLine = "resourcePacks:" + activeArr.ToString(Formatting.None);
                    if (match.Success)
                    {
                        content = Regex.Replace(content, @"^resourcePacks:.*$", _ => newLine, RegexOptions.Multiline);
                    }
                    else
                    {
                        content = (string.IsNullOrWhiteSpace(content) ? "" : content.Trim() + Environment.NewLine) + newLine;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] Resource pack activation warning: " + ex.Message);
            }

            return content;
        }

        /// <summary>
        /// Returns a javaw.exe path in this order: the first one found under runtime/java21, then a
        /// system Java whose file version major part is 21, then a newly downloaded and extracted
        /// runtime. Any download or extract error is logged, and the bare name javaw.exe is
        /// returned for process start to resolve.
        /// </summary>
        public async Task<string> EnsureJava21Async(Action<string, int> onProgress = null)
        {
            string runtimeDir = Path.Combine(_gameDir, "runtime", "java21");

            // 1. Already downloaded local portable Java?
            if (Directory.Exists(runtimeDir))
            {
                // Searching all subfolders means the binary may sit at any depth below the runtime
                // folder.
                var found = Directory.GetFiles(runtimeDir, "javaw.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (found != null) return found;
            }

            // 2. System installed Java?
            string sys = FindSystemJava21();
            if (sys != null && sys.Length > 0) return sys;

            // 3. Download portable JRE 21 from Adoptium
            try
            {
                onProgress?.Invoke("Java 21 indiriliyor (Adoptium Temurin)...", 20);
                string jreUrl = "https://api.adoptium.net/v3/binary/latest/21/ga/windows/x64/jre/hotspot/normal/eclipse?project=jdk";
                string runtimeBase = Path.Combine(_gameDir, "runtime");
                if (!Directory.Exists(runtimeBase)) Directory.CreateDirectory(runtimeBase);

                // The archive is saved beside the runtime folder, not inside it, so deleting that
                // folder before extraction keeps the download.
                string zipPath = Path.Combine(runtimeBase, "java21_download.zip");

                using (HttpResponseMessage response = await _httpClient.GetAsync(jreUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length, the fixed fallback size is used only to compute
                    // the percentage.
                    long totalBytes = response.Content.Headers.ContentLength ?? 45000000;

                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    using (FileStream fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[81920];
                        long downloaded = 0;
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fs.WriteAsync(buffer, 0, read);
                            downloaded += read;
                            // Maps download progress into the 20-75 band: half of the bytes gives
                            // 20 + 55/2 = 47 in integer math. The message is capped at 75, while
                            // the percent argument is passed as computed.
                            int pct = 20 + (int)((downloaded * 55) / totalBytes);
                            onProgress?.Invoke($"Java 21 indiriliyor... %{Math.Min(75, pct)}", pct);
                        }
                    }
                }

                // Extract zip
                onProgress?.Invoke("Java 21 dosyaları çıkartılıyor...", 80);
                // The old runtime folder is removed first because ExtractToDirectory throws when a
                // target file already exists.
                if (Directory.Exists(runtimeDir)) Directory.Delete(runtimeDir, true); // start clean
                ZipFile.ExtractToDirectory(zipPath, runtimeDir);

                // Clean up
                try { File.Delete(zipPath); } catch { }

                // If extraction produced no javaw.exe, control falls through to the bare-name
                // fallback without an error.
                var foundAfterExtract = Directory.GetFiles(runtimeDir, "javaw.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (foundAfterExtract != null)
                {
                    onProgress?.Invoke("Java 21 hazırlandı!", 100);
                    return foundAfterExtract;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] Java download error: " + ex.Message);
            }

            // Absolute fallback
            return "javaw.exe";
        }

        /// <summary>
        /// Same result as FindSystemJava21; it does not look in the downloaded runtime folder.
        /// </summary>
        public static string FindJavaExecutable()
        {
            return FindSystemJava21();
        }

        /// <summary>
        /// Checks the JAVA_HOME bin folder first, then fixed install paths. It returns the first
        /// existing file whose version resource reports major part 21, or null when none does.
        /// </summary>
        public static string FindSystemJava21()
        {
            var candidates = new List<string>();
            candidates.Add(Path.Combine(Environment.GetEnvironmentVariable("JAVA_HOME") ?? "", "bin", "javaw.exe"));
            candidates.Add(@"C:\Program Files\Java\jdk-21.0.12\bin\javaw.exe");
            candidates.Add(@"C:\Program Files\Common Files\Oracle\Java\javapath\javaw.exe");
            candidates.Add(@"C:\Program Files\Java\jdk-21\bin\javaw.exe");
            candidates.Add(@"C:\Program Files\Eclipse Adoptium\jre-21\bin\javaw.exe");

            foreach (var path in candidates)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path) && FileVersionInfo.GetVersionInfo(path).ProductMajorPart == 21) return path;
            }
            return null;
        }

        /// <summary>
        /// Returns at once when both versions/&lt;mc&gt;/&lt;mc&gt;.json and the .jar exist.
        /// Otherwise it finds the version package URL in the manifest, falling back to a fixed URL
        /// only for 1.21.1 and throwing for any other version. The JSON and the jar are each
        /// downloaded only if missing, the jar checked against the profile's SHA-1 when one is
        /// given. With no jar URL, nothing is written and it returns normally.
        /// </summary>
        private async Task EnsureVanillaVersionAsync(string mcVersion)
        {
            string versionsDir = Path.Combine(_gameDir, "versions", mcVersion);
            string vanillaJsonPath = Path.Combine(versionsDir, mcVersion + ".json");
            string vanillaJarPath = Path.Combine(versionsDir, mcVersion + ".jar");

            if (File.Exists(vanillaJsonPath) && File.Exists(vanillaJarPath)) return;

            if (!Directory.Exists(versionsDir)) Directory.CreateDirectory(versionsDir);
            LaunchEvent?.Invoke("status", "Minecraft " + mcVersion + " temel dosyaları hazırlanıyor...");

            // 1. Get version URL from Piston Manifest
            string versionPkgUrl = null;
            try
            {
                string manifestRaw = await _httpClient.GetStringAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json");
                JObject manifest = JObject.Parse(manifestRaw);
                JArray versionsArr = manifest["versions"] as JArray;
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
            catch (Exception ex)
            {
                // A manifest failure is only logged, so the fixed fallback can still be used.
                Console.WriteLine("[LauncherEngine] Mojang manifest warning: " + ex.Message);
            }

            // Fallback URL for 1.21.1 if API fails
            if (string.IsNullOrEmpty(versionPkgUrl))
            {
                if (mcVersion == "1.21.1")
                    versionPkgUrl = "https://piston-meta.mojang.com/v1/packages/ff7ef54488da4a711f3c8a781a9f79105bbe801a/1.21.1.json";
                else
                    throw new Exception("Minecraft " + mcVersion + " sürüm paketi Mojang sunucularında bulunamadı.");
            }

            // 2. Download vanilla json
            JObject vanillaProfile;
            if (!File.Exists(vanillaJsonPath))
            {
                string versionPkgRaw = await _httpClient.GetStringAsync(versionPkgUrl);
                // The raw text is stored exactly as downloaded, so the file matches what was
                // parsed.
                File.WriteAllText(vanillaJsonPath, versionPkgRaw, Encoding.UTF8);
                vanillaProfile = JObject.Parse(versionPkgRaw);
            }
            else
            {
                vanillaProfile = JObject.Parse(File.ReadAllText(vanillaJsonPath, Encoding.UTF8));
            }

            // 3. Download vanilla client jar
            if (!File.Exists(vanillaJarPath))
            {
                string clientJarUrl = vanillaProfile["downloads"]?["client"]?["url"]?.ToString();
                if (string.IsNullOrEmpty(clientJarUrl) && mcVersion == "1.21.1")
                    clientJarUrl = "https://piston-data.mojang.com/v1/objects/30c73b1c5da787909b2f73340419fdf13b9def88/client.jar";

                if (!string.IsNullOrEmpty(clientJarUrl))
                {
                    LaunchEvent?.Invoke("status", "Minecraft " + mcVersion + " istemci dosyası indiriliyor...");
                    byte[] jarBytes = await _httpClient.GetByteArrayAsync(clientJarUrl);
                    string clientSha1 = vanillaProfile["downloads"]?["client"]?["sha1"]?.ToString();
                    // On a SHA-1 mismatch the jar is not written, and the IOException propagates
                    // out of EnsureFabricProfileAsync.
                    if (!string.IsNullOrEmpty(clientSha1) &&
                        !clientSha1.Equals(ComputeSha1Hex(jarBytes), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Minecraft istemci dosyasının doğrulaması başarısız.");
                    }
                    File.WriteAllBytes(vanillaJarPath, jarBytes);
                }
            }
        }

        // ==========================================================
        // APPLICATION CLASS-DATA SHARING (AppCDS) — startup speed
        // ==========================================================
        private AppCdsSessionContext ConfigureAppCds(
            StringBuilder args,
            string javaPath,
            IReadOnlyList<string> classpaths)
        {
            // Returns a context only when it schedules training. Every other path returns null, so
            // FinalizeAppCdsArchive has nothing to do. Setup errors are logged and also return
            // null.
            try
            {
                string cdsDir = Path.Combine(_gameDir, "runtime", "appcds");
                Directory.CreateDirectory(cdsDir);
                // The archive captures the JVM identity and classpath. If either
                // changes, a new archive is trained. Archives are immutable by
                // name — a running JVM may memory-map one, so it is never deleted
                // or overwritten while a launch may consult it. Only a launch
                // with no archive and no earlier failed training may train.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // The key is the first 12 hex digits of SHA-256 over the Java path and the
                    // joined classpath. Any change of Java binary, library set or library order
                    // gives a new archive name and a fresh training cycle.
                    byte[] identity = Encoding.UTF8.GetBytes(
                        javaPath + "|" + string.Join(";", classpaths));
                    string key = BitConverter.ToString(sha.ComputeHash(identity))
                        .Replace("-", "").ToLowerInvariant().Substring(0, 12);
                    string archivePath = Path.Combine(
                        cdsDir, "talnobex_" + key + ".jsa");
                    string tempArchivePath = archivePath + ".tmp";
                    string inProgressMarker = Path.Combine(
                        cdsDir, ".generating_" + key);
                    string disabledMarker = Path.Combine(
                        cdsDir, ".disabled_" + key);

                    var readableArchive = new FileInfo(archivePath);
                    // An archive of 1 MiB or less is not used. The same threshold decides in
                    // FinalizeAppCdsArchive whether a trained archive is kept.
                    if (readableArchive.Exists &&
                        readableArchive.Length > 1024 * 1024)
                    {
                        // Use CDS if supported, otherwise let the JVM ignore it.
                        // Never add -Xshare:on: it would turn an archive problem
                        // into a failed Minecraft launch.
                        args.Append("-Xshare:auto \"-XX:SharedArchiveFile=" +
                            archivePath + "\" ");
                        Console.WriteLine(
                            "[LauncherEngine] AppCDS read-only archive enabled: " +
                            Path.GetFileName(archivePath));
                        return null;
                    }

                    // A disabled key launches without any CDS flag for as long as the marker
                    // exists.
                    if (File.Exists(disabledMarker))
                    {
                        return null;
                    }

                    if (File.Exists(inProgressMarker))
                    {
                        // The previous training process did not finish through
                        // FinalizeAppCdsArchive. Training for this identity is
                        // disabled from now on.
                        try
                        {
                            File.WriteAllText(
                                disabledMarker,
                                DateTime.UtcNow.ToString("O"));
                        }
                        catch { }
                        try { File.Delete(inProgressMarker); } catch { }
                        try
                        {
                            if (File.Exists(tempArchivePath))
                                File.Delete(tempArchivePath);
                        }
                        catch { }
                        Console.WriteLine(
                            "[LauncherEngine] AppCDS training disabled after " +
                            "previous unclean exit.");
                        return null;
                    }

                    // Written before the JVM starts. If the exit handler never runs, the next
                    // launch for this key finds the marker and disables training.
                    File.WriteAllText(
                        inProgressMarker,
                        DateTime.UtcNow.ToString("O"));
                    // A leftover temporary archive is removed so the JVM writes a fresh one.
                    if (File.Exists(tempArchivePath))
                        File.Delete(tempArchivePath);

                    args.Append("\"-XX:ArchiveClassesAtExit=" +
                        tempArchivePath + "\" ");
                    Console.WriteLine(
                        "[LauncherEngine] AppCDS one-time training archive " +
                        "scheduled: " + Path.GetFileName(archivePath));
                    return new AppCdsSessionContext
                    {
                        CdsDir = cdsDir,
                        ArchivePath = archivePath,
                        TempArchivePath = tempArchivePath,
                        InProgressMarker = inProgressMarker,
                        DisabledMarker = disabledMarker
                    };
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] AppCDS setup warning: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs from the process Exited handler, and the in-progress marker is always removed. On
        /// exit code 0 with a temporary archive over 1 MiB, archives of other keys are deleted and
        /// the temporary file becomes the named archive. Otherwise the temporary file is removed
        /// and the disabled marker records the exit code, so that key is not trained again while
        /// the marker exists.
        /// </summary>
        private static void FinalizeAppCdsArchive(
            AppCdsSessionContext ctx,
            int exitCode)
        {
            if (ctx == null)
            {
                return;
            }

            try
            {
                if (File.Exists(ctx.InProgressMarker))
                {
                    try { File.Delete(ctx.InProgressMarker); } catch { }
                }

                if (exitCode == 0 &&
                    File.Exists(ctx.TempArchivePath) &&
                    new FileInfo(ctx.TempArchivePath).Length > 1024 * 1024)
                {
                    // Matches only talnobex_*.jsa files. The current key's path is kept and then
                    // replaced below.
                    foreach (string oldArchive in Directory.GetFiles(
                        ctx.CdsDir, "talnobex_*.jsa"))
                    {
                        if (!string.Equals(oldArchive, ctx.ArchivePath,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // Remove archives of other runtime identities.
                            try { File.Delete(oldArchive); } catch { }
                        }
                    }

                    if (File.Exists(ctx.ArchivePath))
                    {
                        File.Replace(
                            ctx.TempArchivePath,
                            ctx.ArchivePath,
                            null);
                    }
                    else
                    {
                        File.Move(ctx.TempArchivePath, ctx.ArchivePath);
                    }

                    Console.WriteLine(
                        "[LauncherEngine] AppCDS archive ready for future launches: " +
                        Path.GetFileName(ctx.ArchivePath));
                    return;
                }

                if (File.Exists(ctx.TempArchivePath))
                {
                    try { File.Delete(ctx.TempArchivePath); } catch { }
                }
                try
                {
                    File.WriteAllText(
                        ctx.DisabledMarker,
                        "exit=" + exitCode);
                }
                catch { }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] AppCDS finalize warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Paths of one training run, carried from ConfigureAppCds to the exit handler so both use
        /// the same key.
        /// </summary>
        private sealed class AppCdsSessionContext
        {
            public string CdsDir { get; set; } = "";
            public string ArchivePath { get; set; } = "";
            public string TempArchivePath { get; set; } = "";
            public string InProgressMarker { get; set; } = "";
            public string DisabledMarker { get; set; } = "";
        }

        /// <summary>
        /// Accepts only whole gigabytes written as digits and G, with optional spaces before the G:
        /// "8 g" becomes "8G", while "6144M" or "6.5G" is returned unchanged. When reported RAM is
        /// above 0 and at most 8.5 GB, a request above 4G is cut to 4G, so 6G on 8 GB gives 4G and
        /// 6G on 16 GB stays 6G. A reading of 0 or less leaves the request as it is.
        /// </summary>
        private static string ResolveSafeMaxMemory(string requestedMax)
        {
            double installedGb = HardwareOptimizer.GetTotalPhysicalMemoryGb();
            Match match = Regex.Match(requestedMax ?? "6G", @"^(\d+)\s*[gG]$");
            if (!match.Success ||
                !int.TryParse(match.Groups[1].Value, out int requestedGb))
            {
                return requestedMax ?? "6G";
            }

            if (installedGb > 0 && installedGb <= 8.5 && requestedGb > 4)
            {
                Console.WriteLine(
                    $"[LauncherEngine] Clamped -Xmx from {requestedGb}G to 4G for {installedGb} GB physical RAM.");
                return "4G";
            }
            return $"{requestedGb}G";
        }

        /// <summary>
        /// Builds the user-facing message with the count of failed assets and a note that the
        /// launcher will retry on its next start.
        /// </summary>
        private static string AssetWarning(int remaining)
        {
            return $"{remaining} Minecraft varlığı indirilemedi. " +
                "Launcher sonraki açılışta tekrar deneyecek.";
        }

        /// <summary>
        /// Loads the asset index from a local file named by version, then one named by index id,
        /// then the profile URL. It checks every object by size on disk and downloads missing ones,
        /// 8 at a time with up to 3 attempts. It returns how many unique objects still failed. The
        /// marker "index length:object count" is written only when none failed, and lets a later
        /// non-verifying call return 0 without touching objects.
        /// </summary>
        private async Task<int> EnsureAssetsAsync(
            JObject profile,
            string mcVersion,
            bool forceVerify = false)
        {
            JToken assetIndexToken = profile["assetIndex"];
            string indexId = assetIndexToken?["id"]?.ToString() ?? mcVersion;
            string indexDir = Path.Combine(_gameDir, "assets", "indexes");
            // The index is cached under the version name, and LaunchAsync passes the version name
            // as --assetIndex, so the two agree.
            string indexPath = Path.Combine(indexDir, mcVersion + ".json");
            string markerPath = Path.Combine(_gameDir, "assets", ".verified_" + mcVersion);

            JObject assetIndex;
            if (File.Exists(indexPath))
            {
                assetIndex = JObject.Parse(File.ReadAllText(indexPath, Encoding.UTF8));
            }
            else
            {
                // Fall back to an index stored under the asset index id, or download it.
                string indexIdPath = Path.Combine(indexDir, indexId + ".json");
                string indexRaw;
                if (File.Exists(indexIdPath))
                {
                    indexRaw = File.ReadAllText(indexIdPath, Encoding.UTF8);
                }
                else if (!string.IsNullOrEmpty(assetIndexToken?["url"]?.ToString()))
                {
                    indexRaw = await _httpClient.GetStringAsync(
                        assetIndexToken["url"].ToString());
                }
                else
                {
                    throw new IOException("Minecraft varlık listesi bulunamadı.");
                }
                assetIndex = JObject.Parse(indexRaw);
                Directory.CreateDirectory(indexDir);
                File.WriteAllText(indexPath, indexRaw, Encoding.UTF8);
            }

            JObject objects = assetIndex["objects"] as JObject
                ?? throw new IOException("Minecraft varlık listesi geçersiz.");
            // For example, an index file of 400000 bytes with 3900 objects gives "400000:3900"; an
            // index with a different length or count no longer matches the marker.
            string expectedSignature =
                $"{new FileInfo(indexPath).Length}:{objects.Count}";
            if (!forceVerify && File.Exists(markerPath))
            {
                try
                {
                    if (string.Equals(File.ReadAllText(markerPath, Encoding.UTF8).Trim(), expectedSignature, StringComparison.Ordinal))
                    {
                        return 0;
                    }
                }
                catch { }
            }

            string objectsDir = Path.Combine(_gameDir, "assets", "objects");

            // Assets sharing a hash are downloaded once, so several tasks
            // never write the same object file.
            var uniqueAssets = new Dictionary<
                string,
                (string Path, long ExpectedSize)>(StringComparer.Ordinal);
            // An entry without a 40-character lowercase hex hash or a non-negative size throws
            // before any download starts, so one bad entry fails the whole call.
            foreach (JProperty entry in objects.Properties())
            {
                string hash = entry.Value["hash"]?.ToString();
                long? expectedSize =
                    entry.Value["size"] == null
                        ? null
                        : entry.Value["size"].Value<long>();
                if (hash == null ||
                    !Regex.IsMatch(hash, "^[a-f0-9]{40}$") ||
                    expectedSize == null ||
                    expectedSize.Value < 0)
                {
                    throw new IOException(
                        "Geçersiz Minecraft varlığı: " + entry.Name);
                }

                string destination = Path.Combine(
                    objectsDir,
                    hash.Substring(0, 2),
                    hash);
                var localFile = new FileInfo(destination);
                // For files already on disk only the size is compared; their content hash is not
                // recomputed.
                if (localFile.Exists &&
                    localFile.Length == expectedSize.Value)
                {
                    continue;
                }

                // Keyed by hash, so names that share an object collapse into one download whose
                // path, derived from the hash, is the same.
                uniqueAssets[hash] =
                    (destination, expectedSize.Value);
            }
            // Nothing to fetch: the marker is written on a best-effort basis, and no failures are
            // reported.
            if (uniqueAssets.Count == 0)
            {
                try
                {
                    File.WriteAllText(markerPath, expectedSignature, Encoding.UTF8);
                }
                catch { }
                return 0;
            }

            // All tasks are created up front and wait here, so at most 8 downloads run at once.
            using var semaphore = new SemaphoreSlim(8);
            // Each task returns true on success and false after its third failure, and Count turns
            // the results into the failure total. Exceptions outside the four filtered types are
            // not retried; they fault Task.WhenAll, which then throws out of this method.
            int failures = (await Task.WhenAll(uniqueAssets.Select(
                async entry =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        for (int attempt = 1; attempt <= 3; attempt++)
                        {
                            try
                            {
                                await DownloadAssetAsync(
                                    entry.Key,
                                    entry.Value.Path,
                                    entry.Value.ExpectedSize);
                                return true;
                            }
                            catch (Exception ex) when (
                                ex is IOException ||
                                ex is HttpRequestException ||
                                ex is TaskCanceledException ||
                                ex is UnauthorizedAccessException)
                            {
                                if (attempt == 3)
                                {
                                    Console.Error.WriteLine(
                                        "[LauncherEngine] Asset " +
                                        entry.Key + ": " + ex.Message);
                                    return false;
                                }
                                // Backoff grows with the attempt: 400 ms after the first failure
                                // and 800 ms after the second.
                                await Task.Delay(400 * attempt);
                            }
                        }
                        return false;
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }))).Count(success => !success);

            if (failures == 0)
            {
                try
                {
                    File.WriteAllText(markerPath, expectedSignature, Encoding.UTF8);
                }
                catch { }
            }
            return failures;
        }

        /// <summary>
        /// Fetches the object from the resource host at &lt;first two hash chars&gt;/&lt;hash&gt;
        /// and checks its byte count and SHA-1 against the index. It then writes a uniquely named
        /// temporary file and moves it onto the destination, or replaces the destination. The
        /// finally removes the temporary file if a later step failed.
        /// </summary>
        private static async Task DownloadAssetAsync(
            string hash,
            string destination,
            long expectedSize)
        {
            string objectUrl =
                "https://resources.download.minecraft.net/" +
                hash.Substring(0, 2) + "/" + hash;
            // A new GUID in the temporary name keeps concurrent writers from sharing one file.
            string temporary =
                destination + "." +
                Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                // The 20-second limit is passed to GetAsync, which by default reads the whole body
                // before completing, so the limit covers the full download. A timeout surfaces as
                // TaskCanceledException, one of the retried types.
                using var timeout = new CancellationTokenSource(
                    TimeSpan.FromSeconds(20));
                using HttpResponseMessage response = await _httpClient.GetAsync(
                    objectUrl,
                    timeout.Token);
                response.EnsureSuccessStatusCode();

                byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                using var sha = System.Security.Cryptography.SHA1.Create();
                string actualHash = BitConverter.ToString(
                        sha.ComputeHash(bytes))
                    .Replace("-", "");
                // A mismatch throws IOException before anything is written, and the caller treats
                // it as a retryable failure.
                if (bytes.Length != expectedSize ||
                    !hash.Equals(actualHash,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException(
                        "İndirilen varlığın doğrulaması başarısız.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(destination))
                {
                    File.Replace(temporary, destination, null);
                }
                else
                {
                    File.Move(temporary, destination);
                }
            }
            finally
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Returns at once when the Fabric profile JSON exists, so a present profile is never
        /// rebuilt. Otherwise it ensures the vanilla version and fetches the loader profile from
        /// the Fabric meta service. It then writes a profile built from the vanilla one, with id,
        /// inheritsFrom and mainClass changed and the libraries listed Fabric first, then vanilla.
        /// </summary>
        private async Task EnsureFabricProfileAsync(string mcVersion, string customVersion)
        {
            string targetDir = Path.Combine(_gameDir, "versions", customVersion);
            string targetJsonPath = Path.Combine(targetDir, customVersion + ".json");

            if (File.Exists(targetJsonPath)) return;

            if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);

            // Prepare the vanilla version first
            await EnsureVanillaVersionAsync(mcVersion);

            string vanillaJsonPath = Path.Combine(_gameDir, "versions", mcVersion, mcVersion + ".json");
            if (!File.Exists(vanillaJsonPath))
                throw new Exception("Minecraft " + mcVersion + ".json temel sürüm dosyası oluşturulamadı.");

            // Combine with Fabric loader profile from Fabric Meta API
            try
            {
                string[] parts = customVersion.Split('-');
                // The loader version is the third dash-separated part:
                // "fabric-loader-0.20.1-1.21.1" splits into fabric, loader, 0.20.1 and 1.21.1,
                // giving 0.20.1. Names with fewer parts use 0.20.1.
                string loaderVersion = parts.Length >= 3 ? parts[2] : "0.20.1";
                string apiUrl = "https://meta.fabricmc.net/v2/versions/loader/" + mcVersion + "/" + loaderVersion + "/profile/json";

                string fabricProfileRaw = await _httpClient.GetStringAsync(apiUrl);
                JObject fabricProfile = JObject.Parse(fabricProfileRaw);

                // Clone vanilla profile to fabric custom
                JObject vanillaProfile = JObject.Parse(File.ReadAllText(vanillaJsonPath, Encoding.UTF8));
                JObject customProfile = new JObject(vanillaProfile);
                customProfile["id"] = customVersion;
                customProfile["inheritsFrom"] = mcVersion;
                customProfile["mainClass"] = fabricProfile["mainClass"] ?? "net.fabricmc.loader.impl.launch.knot.KnotClient";

                // Ensure libraries include both fabric libraries and base libraries
                JArray combinedLibraries = new JArray();
                // Fabric libraries come first, so they precede the vanilla ones on the classpath
                // built from this list.
                JArray fabricLibs = fabricProfile["libraries"] as JArray;
                if (fabricLibs != null)
                {
                    foreach (JToken lib in fabricLibs) combinedLibraries.Add(lib);
                }
                JArray baseLibs = vanillaProfile["libraries"] as JArray;
                if (baseLibs != null)
                {
                    foreach (JToken lib in baseLibs) combinedLibraries.Add(lib);
                }
                customProfile["libraries"] = combinedLibraries;

                // The profile is written before the jar copy, so a failed copy below does not undo
                // it.
                File.WriteAllText(targetJsonPath, customProfile.ToString(Formatting.Indented), Encoding.UTF8);

                // Copy vanilla jar to custom jar
                string vanillaJarPath = Path.Combine(_gameDir, "versions", mcVersion, mcVersion + ".jar");
                string customJarPath = Path.Combine(targetDir, customVersion + ".jar");
                // Copy errors are swallowed. The launch classpath uses the vanilla jar under
                // versions/<mc>, not this copy.
                if (!File.Exists(customJarPath) && File.Exists(vanillaJarPath))
                {
                    try
                    {
                        File.Copy(vanillaJarPath, customJarPath, true);
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherEngine] Fabric profile ensure failed: " + ex.Message);
                // Errors are logged and rethrown, so both PrepareGameFilesAsync and LaunchAsync
                // fail with the original exception.
                throw;
            }
        }

        /// <summary>
        /// Resolves each library to a local path and queues missing ones that have a URL. Those are
        /// downloaded 8 at a time, with a SHA-1 check when one is known. It returns, in list order,
        /// the resolved paths that exist afterwards. A null array gives an empty list, and missing
        /// libraries without a URL are left out. A failed download is logged and rethrown, so
        /// Task.WhenAll throws and no list is returned.
        /// </summary>
        private async Task<List<string>> EnsureLibrariesAsync(JArray libraries, string librariesDir)
        {
            var classpaths = new List<string>();
            if (libraries == null) return classpaths;

            var missingDownloads = new List<(string LocalPath, string ArtifactUrl, string Sha1)>();
            foreach (JToken lib in libraries)
            {
                if (TryResolveLibrary(lib, librariesDir, out string localPath, out string artifactUrl))
                {
                    if (File.Exists(localPath))
                    {
                        classpaths.Add(localPath);
                    }
                    else if (!string.IsNullOrEmpty(artifactUrl))
                    {
                        missingDownloads.Add((localPath, artifactUrl, ExpectedLibrarySha1(lib)));
                        classpaths.Add(localPath);
                    }
                }
            }

            if (missingDownloads.Count > 0)
            {
                using var sem = new SemaphoreSlim(8);
                await Task.WhenAll(missingDownloads.Select(async (item) =>
                {
                    await sem.WaitAsync();
                    try
                    {
                        string dir = Path.GetDirectoryName(item.LocalPath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        byte[] bytes = await _httpClient.GetByteArrayAsync(item.ArtifactUrl);
                        if (!string.IsNullOrEmpty(item.Sha1) &&
                            !item.Sha1.Equals(ComputeSha1Hex(bytes), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException("Kütüphane dosyasının doğrulaması başarısız.");
                        }
                        File.WriteAllBytes(item.LocalPath, bytes);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[LauncherEngine] Library download error (" + Path.GetFileName(item.LocalPath) + "): " + ex.Message);
                        throw;
                    }
                    finally
                    {
                        sem.Release();
                    }
                }));
            }

            return classpaths.Where(File.Exists).ToList();
        }

        /// <summary>
        /// Prefers downloads.artifact.sha1, then a top-level sha1 field. Null or empty means the
        /// download is not checked.
        /// </summary>
        private static string ExpectedLibrarySha1(JToken lib)
        {
            string sha1 = lib["downloads"]?["artifact"]?["sha1"]?.ToString();
            if (string.IsNullOrEmpty(sha1))
                sha1 = lib["sha1"]?.ToString();
            return sha1;
        }

        /// <summary>
        /// Returns uppercase hex without separators; callers compare without case.
        /// </summary>
        private static string ComputeSha1Hex(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            }
        }

        /// <summary>
        /// Produces the local jar path and download URL for a library allowed on Windows, or
        /// returns false. The path comes from downloads.artifact.path, else from the Maven
        /// coordinate: "net.fabricmc:fabric-loader:0.20.1" becomes
        /// net/fabricmc/fabric-loader/0.20.1/fabric-loader-0.20.1.jar. The URL then uses the
        /// library's url field or the Minecraft library host. Any exception returns false, so a
        /// malformed entry is skipped.
        /// </summary>
        private static bool TryResolveLibrary(JToken libToken, string librariesDir, out string localPath, out string artifactUrl)
        {
            localPath = "";
            artifactUrl = null;

            try
            {
                if (!IsLibraryAllowedForWindowsX64(libToken))
                    return false;

                string artifactPath = null;
                JToken downloads = libToken["downloads"];
                if (downloads?["artifact"] != null)
                {
                    artifactPath = downloads["artifact"]?["path"]?.ToString();
                    artifactUrl = downloads["artifact"]?["url"]?.ToString();
                }

                // Maven style resolution if downloads artifact missing
                if (string.IsNullOrEmpty(artifactPath) && libToken["name"] != null)
                {
                    string[] parts = libToken["name"].ToString().Split(':');
                    // A fourth coordinate part, if present, is ignored, so the path names the
                    // plain artifact jar.
                    if (parts.Length >= 3)
                    {
                        string group = parts[0].Replace('.', '/');
                        string artifact = parts[1];
                        string version = parts[2];
                        artifactPath = group + "/" + artifact + "/" + version + "/" + artifact + "-" + version + ".jar";
                        string baseUrl = libToken["url"]?.ToString() ?? "https://libraries.minecraft.net/";
                        if (!baseUrl.EndsWith("/")) baseUrl += "/";
                        artifactUrl = baseUrl + artifactPath;
                    }
                }

                if (artifactPath == null || artifactPath.Length == 0)
                    return false;

                // Skip Windows native packs for non-x64 (arm64/x86)
                if (artifactPath.EndsWith("-natives-windows-x86.jar", StringComparison.OrdinalIgnoreCase) ||
                    artifactPath.EndsWith("-natives-windows-arm64.jar", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                localPath = Path.Combine(librariesDir, artifactPath.Replace('/', Path.DirectorySeparatorChar));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With no rules, a library is allowed. Otherwise, rules with no OS name or naming windows
        /// are applied in order and the last one wins; rules for other systems are ignored. For
        /// example, allow followed by disallow-for-osx stays allowed, while a single allow-for-osx
        /// leaves the library disallowed. Architecture fields in rules are not read.
        /// </summary>
        private static bool IsLibraryAllowedForWindowsX64(JToken libToken)
        {
            var rules = libToken["rules"] as JArray;
            if (rules == null || rules.Count == 0)
                return true;

            bool allowed = false;
            foreach (var rule in rules)
            {
                string action = rule["action"]?.ToString();
                string osName = rule["os"]?["name"]?.ToString();

                if (string.IsNullOrEmpty(osName) || string.Equals(osName, "windows", StringComparison.OrdinalIgnoreCase))
                {
                    allowed = string.Equals(action, "allow", StringComparison.OrdinalIgnoreCase);
                }
            }

            return allowed;
        }
    }
}
