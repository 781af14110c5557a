/*
 * Hosts a local web UI in WebView2 and acts as its native bridge. The page posts JSON messages
 * carrying an action, an optional numeric id and a payload. CoreWebView2_WebMessageReceived routes
 * each one to a window command, a shell action or one of the services built in the constructor.
 * Replies go back through SendResponse or SendError under the same id, while unrequested updates
 * such as sync progress go out as {event, data} messages through SendWebEvent. Game sync, launch
 * and download, account login, log upload and update checks run in separate async handlers that
 * post staged progress. After a launch, a monitor follows the game log, raises startup stages and
 * hides the window once the game process shows a main window; LaunchEvent brings it back on crash,
 * close or error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Animation;
using System.IO.Compression;

namespace DrataVan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// ReleaseCapture and SendMessage together let the borderless window be dragged from the
        /// web page: the mouse capture is released, then a left press on the caption is reported so
        /// the system runs its own move loop.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Win32 message for a left button press in the non-client area; HT_CAPTION is the hit-test
        /// code for the title bar, and the two are paired in the "window-drag" action.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        /// <summary>
        /// Game data root; it is created in the constructor before any service receives it.
        /// </summary>
        private readonly string _gameDir;
        private readonly AuthManager _authManager;
        private readonly ServerStatusService _serverStatusService;
        private readonly NewsService _newsService;
        private readonly SyncEngine _syncEngine;
        private readonly LauncherEngine _launcherEngine;
        private readonly DiscordRpcService _discordRpc;
        private readonly MicrosoftAuthService _msAuthService;
        private readonly UpdateService _updateService;
        /// <summary>
        /// Assigned once in MainWindow_Loaded and null until then; HandleMicrosoftLoginAsync checks
        /// it because the login window is built on the same environment.
        /// </summary>
        private CoreWebView2Environment _webViewEnv;
        /// <summary>
        /// Last known online player count, shared by every presence update; null until a
        /// "server-status-get" reply reports the server online with a player list.
        /// </summary>
        private int? _lastOnlineCount = null;

        public MainWindow()
        {
            InitializeComponent();

            // The folder sits under roaming AppData, and CreateDirectory runs before any service
            // is built so each service is handed a path that exists.
            _gameDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".talnobex");
            if (!Directory.Exists(_gameDir))
            {
                Directory.CreateDirectory(_gameDir);
            }

            // Each service is created once and lives as long as the window; AuthManager,
            // SyncEngine and LauncherEngine all share the same _gameDir root.
            _authManager = new AuthManager(_gameDir);
            _serverStatusService = new ServerStatusService("203.0.113.10", 25565);
            _newsService = new NewsService("https://launcher-portal.example");
            _syncEngine = new SyncEngine(_gameDir);
            _launcherEngine = new LauncherEngine(_gameDir);
            _discordRpc = new DiscordRpcService();
            _msAuthService = new MicrosoftAuthService(null);
            _updateService = new UpdateService();

            // Presence setup is not awaited; ContinueWith runs SetInLauncher after InitializeAsync
            // completes in any state, reading _lastOnlineCount at that moment, which is normally
            // still null this early.
            _ = _discordRpc.InitializeAsync().ContinueWith(_ => _discordRpc.SetInLauncher(_lastOnlineCount));

            // Hook to forward launch events to the web UI and handle fast tray window expansion
            _launcherEngine.LaunchEvent += (evt, data) =>
            {
                // Dispatcher.Invoke runs the handler on the UI thread, which Show, WindowState and
                // WebView2 posting require, and it blocks the raising thread until the handler
                // returns.
                Dispatcher.Invoke(() =>
                {
                    // Every engine event is forwarded unchanged before the special cases below, so
                    // the page also sees "launched", "crash", "close" and "error" in raw form.
                    SendWebEvent("launch-event", new { @event = evt, data });
                    if (evt == "launched")
                    {
                        // The game process is running. Report the loader stage in the UI.
                        SendWebEvent("sync-progress", new SyncProgressData { Step = "startup", Message = "JVM başlatıldı, Fabric Loader hazırlanıyor...", Percent = 30 });
                    }
                    else if (evt == "crash")
                    {
                        // Expand window to show crash
                        Show();
                        // The window may have been hidden by MonitorMinecraftStartupAndHideAsync
                        // or minimized; Show alone would leave a minimized window minimized, so
                        // the state is reset and the window is brought forward.
                        WindowState = WindowState.Normal;
                        Activate();
                        Focus();

                        // Presence goes back to the launcher state with the last known count; the
                        // task is discarded, not awaited.
                        _ = _discordRpc.OnGameExitedAsync(_lastOnlineCount);
                        // Progress is reset to the idle stage at 100% before the crash details are
                        // sent, so the page leaves its startup display.
                        SendWebEvent("sync-progress", new SyncProgressData { Step = "idle", Message = "Sunucu aktif. Maceraya hazırsınız!", Percent = 100 });
                        // The crash data is passed on exactly as the engine supplied it.
                        SendWebEvent("game-crash", data);
                    }
                    else if (evt == "close" || evt == "error")
                    {
                        // Expand window to main UI
                        Show();
                        // Same restore sequence as the crash case, without sending crash details.
                        WindowState = WindowState.Normal;
                        Activate();
                        Focus();

                        // Presence returns to the launcher state for both a normal close and an
                        // error.
                        _ = _discordRpc.OnGameExitedAsync(_lastOnlineCount);
                        SendWebEvent("sync-progress", new SyncProgressData { Step = "idle", Message = "Sunucu aktif. Maceraya hazırsınız!", Percent = 100 });
                    }
                });
            };

            // WebView2 setup waits for Loaded so that the webView control from the XAML tree
            // exists.
            Loaded += MainWindow_Loaded;

            // Only the presence client is disposed when the window closes; the other services are
            // not released here.
            Closed += (s, e) => 
            {
                _discordRpc.Dispose();
            };
        }

        /// <summary>
        /// async void event handler: a single try covers every setup step, so a failure at any step
        /// skips navigation and the background pre-sync and shows a message box instead.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // WebView2 keeps its per-user data under local AppData; null as the first
                // CreateAsync argument selects the installed runtime.
                string userDataFolder = Path.Combine(localAppData, "DrataVan", "WebView2");
                // The environment is kept in _webViewEnv so that the login window can reuse it.
                _webViewEnv = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await webView.EnsureCoreWebView2Async(_webViewEnv);

                // Map the web UI from the application folder, with fallback to local app data and the development folder
                string wwwrootFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
                // The folder is chosen in order: the app folder's wwwroot if it holds index.html,
                // then the local AppData copy if it holds index.html, then the folder two levels
                // above the app base if it exists (without checking index.html); if none
                // qualifies, the first path is kept.
                if (!Directory.Exists(wwwrootFolder) || !File.Exists(Path.Combine(wwwrootFolder, "index.html")))
                {
                    string appDataWwwroot = Path.Combine(localAppData, "DrataVan", "wwwroot");
                    if (Directory.Exists(appDataWwwroot) && File.Exists(Path.Combine(appDataWwwroot, "index.html")))
                    {
                        wwwrootFolder = appDataWwwroot;
                    }
                    else
                    {
                        string devFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "wwwroot");
                        if (Directory.Exists(devFolder)) wwwrootFolder = Path.GetFullPath(devFolder);
                    }
                }
 
                // The page is served under a virtual https host, so relative paths inside it
                // resolve against the chosen folder.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("app.talnobex.local", wwwrootFolder, CoreWebView2HostResourceAccessKind.Allow);

                // Map screenshots folder for the stunning in-launcher gallery
                string screenshotsFolder = Path.Combine(_gameDir, "screenshots");
                if (!Directory.Exists(screenshotsFolder))
                {
                    Directory.CreateDirectory(screenshotsFolder);
                }
                // A second virtual host exposes the screenshots folder; GetScreenshotsList builds
                // image URLs on this same host name, so the two must stay in step.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping("screenshots.talnobex.local", screenshotsFolder, CoreWebView2HostResourceAccessKind.Allow);
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = true;

                // Add native .NET message handler
                webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                // Navigate locally
                webView.CoreWebView2.Navigate("https://app.talnobex.local/index.html");

                // Pre-sync the modpack in the background shortly after startup
                _ = Task.Run(async () =>
                {
                    // The pre-sync waits 1.2 s after navigation starts, then pre-syncs the modpack
                    // from the default manifest and pre-warms game files, in that order. The task
                    // is discarded, so its exceptions stay inside the task and never reach the
                    // catch below.
                    await Task.Delay(1200);
                    await _syncEngine.PreSyncBackgroundAsync("https://launcher-portal.example/launcher/modpack/manifest.json");
                    await _launcherEngine.PreWarmGameFilesAsync();
                });
            }
            catch (Exception ex)
            {
                // Shown for any exception in setup, not only for a missing runtime.
                MessageBox.Show("WebView2 başlatılamadı: " + ex.Message + "\n\nLütfen Microsoft Edge WebView2 Runtime'ın yüklü olduğundan emin olun.", "TalnoBex Launcher Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Message dispatcher: each message is JSON with "action", optional integer "id" and
        /// "payload", and unknown actions are ignored. Handlers that await let later messages run
        /// meanwhile. The outer catch only logs, so malformed JSON or a thrown handler leaves that
        /// request without a reply.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = JObject.Parse(e.WebMessageAsJson);
                string action = msg["action"]?.ToString();
                // The cast yields null when "id" is missing or JSON null, and throws for a
                // non-numeric value, which lands in the outer catch.
                int? id = (int?)msg["id"];
                JToken payload = msg["payload"];

                switch (action)
                {
                    case "window-minimize":
                        WindowState = WindowState.Minimized;
                        break;

                    case "window-maximize":
                        // Toggles between maximized and normal; no reply is sent for any of the
                        // window actions.
                        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                        break;

                    case "window-close":
                        // Close raises Closed, which disposes the presence client.
                        Close();
                        break;

                    case "window-expand":
                        // Triggered when "Minecraft Başlat" is clicked in the unified main window
                        Dispatcher.Invoke(() => ExpandToMainWindow());
                        break;

                    case "window-drag":
                        Dispatcher.Invoke(() =>
                        {
                            // WindowInteropHelper supplies the native handle that SendMessage
                            // needs.
                            var helper = new WindowInteropHelper(this);
                            ReleaseCapture();
                            // The press is reported as landing on the caption, so the system
                            // starts a window move that follows the mouse until release.
                            SendMessage(helper.Handle, WM_NCLBUTTONDOWN, (IntPtr)HT_CAPTION, IntPtr.Zero);
                        });
                        break;

                    case "open-external":
                        string externalUrl = (string)payload?["url"];
                        // Only absolute http or https URLs are opened; anything else is dropped,
                        // and no reply is sent either way.
                        if (!string.IsNullOrEmpty(externalUrl)
                            && Uri.TryCreate(externalUrl, UriKind.Absolute, out Uri extUri)
                            && (extUri.Scheme == Uri.UriSchemeHttp || extUri.Scheme == Uri.UriSchemeHttps))
                        {
                            // UseShellExecute lets the shell open the URL in the default browser,
                            // and AbsoluteUri passes the normalized form.
                            Process.Start(new ProcessStartInfo(extUri.AbsoluteUri) { UseShellExecute = true });
                        }
                        break;

                    case "launcher-check-update":
                        // The handler replies by itself, first with availability and later through
                        // update-status events.
                        _ = HandleLauncherCheckUpdateAsync(id);
                        break;

                    case "launcher-restart-install":
                        // No reply is sent; what happens next depends on UpdateService.
                        _updateService.InstallAndRestart();
                        break;

                    case "crash-open-folder":
                        // Folder choice: crash-reports if it exists and has files, otherwise logs
                        // if it exists, otherwise crash-reports. For example, with crash-reports
                        // missing and logs present, logs is opened; with both missing, an empty
                        // crash-reports is created and opened.
                        string crashFolder = Path.Combine(_gameDir, "crash-reports");
                        if (!Directory.Exists(crashFolder) || Directory.GetFiles(crashFolder).Length == 0)
                        {
                            string logsFolder = Path.Combine(_gameDir, "logs");
                            if (Directory.Exists(logsFolder)) crashFolder = logsFolder;
                        }
                        if (!Directory.Exists(crashFolder)) Directory.CreateDirectory(crashFolder);
                        Process.Start(new ProcessStartInfo("explorer.exe", crashFolder) { UseShellExecute = true });
                        // The reply is true as soon as Explorer is started.
                        SendResponse(id, true);
                        break;

                    case "crash-upload-mclogs":
                        _ = HandleMclogsUploadAsync(id, payload);
                        break;

                    case "clipboard-copy":
                        // A missing "text" becomes an empty string, which is still placed on the
                        // clipboard.
                        string clipText = (string)payload?["text"] ?? "";
                        Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                // Passing true keeps the data on the clipboard after this process
                                // exits; a busy clipboard throws, which is logged here.
                                Clipboard.SetDataObject(clipText, true);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("[Clipboard] Error: " + ex.Message);
                            }
                        });
                        // Invoke is synchronous, so this reply follows the copy attempt, but it is
                        // true even when the copy failed.
                        SendResponse(id, true);
                        break;

                    case "screenshot-copy-image":
                        // A missing path becomes an empty string, which fails File.Exists and gets
                        // the not-found reply.
                        string shotPath = (string)payload?["path"] ?? "";
                        if (File.Exists(shotPath))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                                    bitmap.BeginInit();
                                    // OnLoad reads the whole image during EndInit so the file is
                                    // not held open afterward, and Freeze makes the bitmap
                                    // immutable and usable across threads.
                                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                    bitmap.UriSource = new Uri(shotPath, UriKind.Absolute);
                                    bitmap.EndInit();
                                    bitmap.Freeze();

                                    var dataObject = new DataObject();
                                    dataObject.SetImage(bitmap);
                                    
                                    // The image and a file drop list go on the same data object,
                                    // so pasting works both in image editors and in file windows.
                                    var dropList = new System.Collections.Specialized.StringCollection();
                                    dropList.Add(shotPath);
                                    dataObject.SetFileDropList(dropList);
                                    
                                    Clipboard.SetDataObject(dataObject, true);
                                    // Each outcome replies inside the Invoke with {success,
                                    // error}, the same shape as the not-found case below.
                                    SendResponse(id, new { success = true });
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("[Clipboard Image] Error: " + ex.Message);
                                    SendResponse(id, new { success = false, error = ex.Message });
                                }
                            });
                        }
                        else
                        {
                            SendResponse(id, new { success = false, error = "Dosya bulunamadı." });
                        }
                        break;

                    case "screenshot-show-file":
                        string filePath = (string)payload?["path"] ?? "";
                        if (File.Exists(filePath))
                        {
                            // The /select switch opens the containing folder with the file
                            // highlighted; the quotes keep paths with spaces as one argument.
                            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"")
                            {
                                UseShellExecute = true
                            });
                            SendResponse(id, true);
                        }
                        else
                        {
                            SendResponse(id, false);
                        }
                        break;

                    case "auth-get-saved":
                        // Whatever GetSavedAccount returns is sent as is, so no saved account
                        // arrives as a null result.
                        var saved = _authManager.GetSavedAccount();
                        SendResponse(id, saved);
                        break;

                    case "auth-login-offline":
                        string username = (string)payload?["username"] ?? "";
                        // The username is passed as given, or as an empty string when missing; any
                        // checks belong to AuthManager.
                        var offlineAcc = _authManager.LoginOffline(username);
                        SendResponse(id, offlineAcc);
                        break;

                    case "auth-login-microsoft":
                        // The handler replies by itself after the login window closes.
                        _ = HandleMicrosoftLoginAsync(id);
                        break;

                    case "auth-logout":
                        _authManager.Logout();
                        SendResponse(id, true);
                        break;

                    case "auth-get-skin-and-cape":
                        string sUser = (string)payload?["username"] ?? "";
                        string sUuid = (string)payload?["uuid"];
                        // The uuid stays null when missing; this case awaits inline, so other
                        // messages can be handled in the meantime.
                        var skinCape = await SkinService.GetSkinAndCapeAsync(sUser, sUuid);
                        SendResponse(id, skinCape);
                        break;

                    case "server-status-get":
                        // Only a status that is online with a player list updates the shared count
                        // and presence; a null or offline status keeps the previous
                        // _lastOnlineCount and is still sent to the page.
                        var status = await _serverStatusService.GetStatusAsync(2500);
                        if (status != null && status.Online && status.Players != null)
                        {
                            _lastOnlineCount = status.Players.Online;
                            _discordRpc.SetInLauncher(_lastOnlineCount);
                        }
                        SendResponse(id, status);
                        break;

                    case "news-get-latest":
                        var news = await _newsService.GetLatestNewsAsync();
                        SendResponse(id, news);
                        break;

                    case "gallery-get-screenshots":
                        // Runs synchronously on the UI thread and never throws, because
                        // GetScreenshotsList catches its own errors.
                        var shots = GetScreenshotsList();
                        SendResponse(id, shots);
                        break;

                    case "gallery-open-folder":
                        string galleryFolder = Path.Combine(_gameDir, "screenshots");
                        // The folder is created when missing, so Explorer opens an empty folder
                        // rather than nothing.
                        if (!Directory.Exists(galleryFolder)) Directory.CreateDirectory(galleryFolder);
                        Process.Start(new ProcessStartInfo("explorer.exe", galleryFolder) { UseShellExecute = true });
                        SendResponse(id, true);
                        break;

                    case "hardware-info-get":
                        // The hardware report is built around the Java executable that
                        // LauncherEngine locates.
                        var info = HardwareOptimizer.GetHardwareInfo(LauncherEngine.FindJavaExecutable());
                        SendResponse(id, info);
                        break;

                    case "mods-audit":
                        // The page may supply its own manifest URL; otherwise the default manifest
                        // is audited.
                        string auditUrl = payload?["manifestUrl"]?.ToString() ?? "https://launcher-portal.example/launcher/modpack/manifest.json";
                        var auditRes = await ModpackAuditor.AuditModsAsync(_gameDir, auditUrl);
                        SendResponse(id, auditRes);
                        break;

                    case "modpack-version-get":
                        // Perform a fresh, fast-timeout request for the modpack manifest
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                using (var client = new System.Net.Http.HttpClient())
                                {
                                    client.Timeout = TimeSpan.FromSeconds(5);
                                    string url = "https://launcher-portal.example/launcher/modpack/manifest.json";
                                    string json = await client.GetStringAsync(url);
                                    var manifest = JObject.Parse(json);
                                    string serverVer = manifest["version"]?.ToString() ?? "1.2.0";
                                    Dispatcher.Invoke(() => SendResponse(id, new { version = serverVer }));
                                }
                            }
                            catch
                            {
                                Dispatcher.Invoke(() => SendResponse(id, new { version = "1.2.0" }));
                            }
                        });
                        break;

                    case "mods-clean":
                        // A missing "mods" list becomes an empty list, and the reply reports the
                        // count that CleanForeignMods returns.
                        var fileList = payload?["mods"]?.ToObject<List<string>>() ?? new List<string>();
                        int count = ModpackAuditor.CleanForeignMods(_gameDir, fileList);
                        SendResponse(id, new { cleaned = count });
                        break;

                    case "game-launch":
                        // Handle launch in background
                        _ = HandleGameLaunchAsync(id, payload);
                        break;

                    case "game-download":
                        // Handle download in background
                        _ = HandleGameDownloadAsync(id, payload);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WebMessage] Error: {ex}");
            }
        }

        /// <summary>
        /// Returns at most 40 PNG files, newest first by last write time. Each entry carries the
        /// name, the full path used by the copy and show actions, a URL on the screenshots host, a
        /// local time stamp and the size in whole KB, rounded down: 1,500,000 bytes gives 1464 KB.
        /// A missing folder or any error returns an empty array.
        /// </summary>
        private object GetScreenshotsList()
        {
            try
            {
                string screenshotsFolder = Path.Combine(_gameDir, "screenshots");
                if (!Directory.Exists(screenshotsFolder))
                {
                    return Array.Empty<object>();
                }

                var dirInfo = new DirectoryInfo(screenshotsFolder);
                // The name is percent-escaped in the URL, so "a b.png" becomes "a%20b.png" and
                // still maps to the file.
                return dirInfo.GetFiles("*.png")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Take(40)
                    .Select(f => new
                    {
                        name = f.Name,
                        path = f.FullName,
                        url = "https://screenshots.talnobex.local/" + Uri.EscapeDataString(f.Name),
                        date = f.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                        size = (f.Length / 1024L).ToString() + " KB"
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Gallery] Error: " + ex.Message);
                return Array.Empty<object>();
            }
        }

        /// <summary>
        /// Order: modpack sync with progress up to 25%, a fixed 28% step, options built from the
        /// payload, account filled in, launch, then either the success path or a full reset to
        /// idle. Callbacks use BeginInvoke so the sync work does not wait on the UI; the direct
        /// SendWebEvent calls run after awaits that resume on the UI thread that started this task.
        /// </summary>
        private async Task HandleGameLaunchAsync(int? id, JToken payload)
        {
            try
            {
                string manifestUrl = payload?["manifestUrl"]?.ToString() ?? "https://launcher-portal.example/launcher/modpack/manifest.json";

                // Pre-Launch high speed modpack sync phase
                SendWebEvent("sync-progress", new SyncProgressData { Step = "syncing", Message = "Modpack dosyaları kontrol ediliyor...", Percent = 10 });
                // 25 is passed as completePercent, between the 10% posted before and the 28%
                // posted after.
                await _syncEngine.SyncAsync(manifestUrl, progress =>
                {
                    Dispatcher.BeginInvoke(new Action(() => SendWebEvent("sync-progress", progress)));
                }, completePercent: 25);

                SendWebEvent("sync-progress", new SyncProgressData { Step = "launching", Message = "Java 21 ve kütüphaneler hazırlanıyor...", Percent = 28 });

                // The whole payload is deserialized into LaunchOptions; a missing payload gives
                // default options.
                var launchOpts = payload?.ToObject<LaunchOptions>() ?? new LaunchOptions();
                // The saved account fills in only when none is given or its username is empty; if
                // nothing is saved, Account stays as it was and goes to LaunchAsync that way.
                if (launchOpts.Account == null || string.IsNullOrEmpty(launchOpts.Account.Username))
                {
                    // Load the current authenticated account from AuthManager if not provided
                    var savedAcc = _authManager.GetSavedAccount();
                    if (savedAcc != null)
                    {
                        launchOpts.Account = savedAcc;
                    }
                }
                
                // The time is taken before LaunchAsync so the monitor can tell whether latest.log
                // belongs to this run.
                DateTime launchStartUtc = DateTime.UtcNow;
                // The same managed resource-pack list is given to ApplyHardwareOptimizations in
                // the download path.
                var proc = await _launcherEngine.LaunchAsync(launchOpts, _syncEngine.GetManagedResourcePacks());

                if (proc != null)
                {
                    // Presence shows the account name, or a fixed default name when there is none,
                    // together with the process id.
                    _discordRpc.SetInGame(launchOpts.Account?.Username ?? "Oyuncu", _lastOnlineCount, proc.Id);
                    // Success is reported as soon as a process exists, well before the game window
                    // appears; hiding comes later from the monitor.
                    SendResponse(id, new { success = true });
                    
                    // Track the Minecraft rendering delay and hide our launcher to the system tray
                    _ = MonitorMinecraftStartupAndHideAsync(proc, launchStartUtc);
                }
                else
                {
                    // A null process resets presence and progress to idle before the error reply,
                    // so the page does not stay stuck mid-progress.
                    _discordRpc.SetInLauncher(_lastOnlineCount);
                    SendWebEvent("sync-progress", new SyncProgressData { Step = "idle", Message = "Sunucu aktif. Maceraya hazırsınız!", Percent = 100 });
                    SendError(id, "Minecraft başlatılamadı.");
                }
            }
            catch (Exception ex)
            {
                // Any exception gets the same reset as a null process, plus a log line, before the
                // error reply.
                _discordRpc.SetInLauncher(_lastOnlineCount);
                SendWebEvent("sync-progress", new SyncProgressData { Step = "idle", Message = "Sunucu aktif. Maceraya hazırsınız!", Percent = 100 });
                Console.WriteLine($"[GameLaunch] Failed: {ex}");
                SendError(id, ex.Message);
            }
        }

        /// <summary>
        /// Polls every 100 ms for up to 900 rounds, about 90 s plus the time spent reading the log.
        /// Each round stops if the game has exited, reads newly written log lines into stage
        /// reports, then checks for a main window. Exceptions end the monitor with a log line and
        /// leave the window as it is.
        /// </summary>
        private async Task MonitorMinecraftStartupAndHideAsync(Process proc, DateTime launchStartUtc)
        {
            try
            {
                string logPath = Path.Combine(_gameDir, "logs", "latest.log");
                long logReadOffset = 0;
                bool logReadyForThisRun = false;
                int currentStagePct = 30;
                var stageReported = new HashSet<int>();

                // Stages only rise: a percentage not above the current one, or already sent, is
                // ignored. After 66 is reported, a later mod-loading line that maps to 40 changes
                // nothing. Starting at 30 matches the 30% posted on "launched", and the post is
                // dropped if the game has exited by the time the dispatcher runs it.
                void ReportStage(int pct, string stageMsg)
                {
                    if (pct <= currentStagePct || !stageReported.Add(pct))
                    {
                        return;
                    }
                    currentStagePct = pct;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!proc.HasExited)
                        {
                            SendWebEvent("sync-progress", new SyncProgressData { Step = "startup", Message = stageMsg, Percent = pct });
                        }
                    }));
                }

                // Monitor MainWindowHandle for up to 90 seconds
                for (int i = 0; i < 900; i++)
                {
                    if (proc.HasExited) return;

                    // Follow the game log to report loading stages
                    try
                    {
                        // Log errors such as a locked or rotated file fall into the empty catch,
                        // so polling goes on.
                        if (File.Exists(logPath))
                        {
                            var logInfo = new FileInfo(logPath);
                            // The log is taken as this run's only if it was written no earlier
                            // than 2 s before launch began, which skips a previous session's file.
                            // With the launch at t=100 s, a write at t=99 is accepted and one at
                            // t=95 waits. Once accepted, reading starts from offset 0.
                            if (!logReadyForThisRun && logInfo.LastWriteTimeUtc >= launchStartUtc.AddSeconds(-2))
                            {
                                logReadyForThisRun = true;
                                logReadOffset = 0;
                            }

                            // The file is opened only when it has grown past what was already
                            // read.
                            if (logReadyForThisRun && logInfo.Length > logReadOffset)
                            {
                                // FileShare.ReadWrite | Delete lets the game keep writing to the
                                // file, or replace it, while it is open here.
                                using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                                {
                                    // A file shorter than the saved offset has been replaced, so
                                    // reading restarts from its beginning.
                                    if (stream.Length < logReadOffset)
                                    {
                                        logReadOffset = 0;
                                    }
                                    stream.Seek(logReadOffset, SeekOrigin.Begin);
                                    // UTF-8 is the default, and true lets a byte-order mark
                                    // override it.
                                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                                    {
                                        string line;
                                        while ((line = reader.ReadLine()) != null)
                                        {
                                            // Markers are matched as case-sensitive substrings in
                                            // the order written, and the first match per line sets
                                            // the stage: 40, 52, 66, 78 and then 92.
                                            if (line.Contains("Loading ") && line.Contains(" mods"))
                                            {
                                                ReportStage(40, "Fabric ve modlar taranıyor...");
                                            }
                                            else if (line.Contains("SpongePowered MIXIN"))
                                            {
                                                ReportStage(52, "Mixin ve performans yamaları uygulanıyor...");
                                            }
                                            else if (line.Contains("Datafixer Bootstrap") || line.Contains("Vanilla bootstrap"))
                                            {
                                                ReportStage(66, "Minecraft motoru başlatılıyor...");
                                            }
                                            else if (line.Contains("Launching Cobblemon") || line.Contains("Cobblemon Showdown"))
                                            {
                                                ReportStage(78, "Cobblemon ve Showdown yükleniyor...");
                                            }
                                            else if (line.Contains("OpenGL Vendor:") || line.Contains("Initializing ImmediatelyFast") || line.Contains("Reloading ResourceManager"))
                                            {
                                                ReportStage(92, "Oyun penceresi ve dokular açılıyor...");
                                            }
                                        }
                                        // The reader has consumed up to end of file, so the stream
                                        // position marks where the next poll should resume.
                                        logReadOffset = stream.Position;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Refresh drops cached process data; without it MainWindowHandle would keep
                    // its first value and the window would never be seen.
                    proc.Refresh();
                    if (proc.MainWindowHandle != IntPtr.Zero)
                    {
                        // The native Minecraft window has visually rendered and is ready!
                        await Dispatcher.InvokeAsync(() => SendWebEvent("launch-event", new { @event = "window-opened", data = (object)null }));

                        // Give the window 150ms to show its first visual frame smoothly
                        await Task.Delay(150);

                        // Hide the launcher window to the system tray
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // Checked again on the UI thread because the game may have exited
                            // during the 150 ms wait.
                            if (!proc.HasExited)
                            {
                                Hide();
                            }
                        });

                        // The monitor stops after the first hide; later restores come only from
                        // LaunchEvent.
                        return;
                    }

                    // The 100 ms pause times the 900 rounds into roughly 90 s.
                    await Task.Delay(100);
                }

                // If MainWindowHandle is not found after 90 seconds (fallback), hide anyway
                if (!proc.HasExited)
                {
                    // After the time limit the window is hidden anyway if the game still runs,
                    // with a second exit check on the UI thread.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (!proc.HasExited)
                        {
                            Hide();
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Only logged; the window remains in whatever state it reached.
                Console.WriteLine("[MonitorMinecraftStartup] Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sync progress fills 10–70%, then game-file progress is scaled into 70–100% with integer
        /// math: 50 gives 70 + 1500/100 = 85, and 33 gives 70 + 990/100 = 79. Hardware
        /// optimizations follow, then the ready event and the success reply. Presence and window
        /// state are not touched.
        /// </summary>
        private async Task HandleGameDownloadAsync(int? id, JToken payload)
        {
            try
            {
                string manifestUrl = payload?["manifestUrl"]?.ToString() ?? "https://launcher-portal.example/launcher/modpack/manifest.json";

                SendWebEvent("sync-progress", new SyncProgressData { Step = "syncing", Message = "Modpack taranıyor...", Percent = 10 });
                await _syncEngine.SyncAsync(manifestUrl, progress =>
                {
                    Dispatcher.BeginInvoke(new Action(() => SendWebEvent("sync-progress", progress)));
                }, completePercent: 70);

                SendWebEvent("sync-progress", new SyncProgressData { Step = "assets", Message = "Minecraft kütüphaneleri ve varlıkları kontrol ediliyor...", Percent = 70 });
                await _launcherEngine.PrepareGameFilesAsync((msg, pct) =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SendWebEvent("sync-progress", new SyncProgressData { Step = "assets", Message = msg, Percent = 70 + pct * 30 / 100 });
                    }));
                });
                
                // The managed resource-pack list is the same one the launch path passes to
                // LaunchAsync.
                _launcherEngine.ApplyHardwareOptimizations(_syncEngine.GetManagedResourcePacks());
                 
                SendWebEvent("sync-progress", new SyncProgressData { Step = "ready", Message = "Tüm dosyalar başarıyla indirildi ve hazır!", Percent = 100 });
                
                // The reply comes only after every step, including the optimizations, has
                // finished.
                SendResponse(id, new { success = true });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GameDownload] Failed: {ex}");
                SendError(id, ex.Message);
            }
        }

        /// <summary>
        /// Opens MicrosoftLoginWindow owned by this window and awaits the TaskCompletionSource
        /// handed to it. A null or empty token counts as cancelled. Otherwise the token is
        /// exchanged through AuthenticateWithCodeAsync, then saved, then returned. Exceptions from
        /// the exchange pass through the finally and reach the outer catch as an error reply.
        /// </summary>
        private async Task HandleMicrosoftLoginAsync(int? id)
        {
            try
            {
                if (_webViewEnv == null)
                {
                    SendError(id, "Tarayıcı motoru henüz hazır değil.");
                    return;
                }

                var tcs = new TaskCompletionSource<string>();
                var loginWindow = new MicrosoftLoginWindow(_webViewEnv, tcs)
                {
                    Owner = this
                };

                // The login window is shown modelessly with Show, so disabling this window is what
                // blocks input to it meanwhile.
                IsEnabled = false;
                try
                {
                    loginWindow.Show();
                    
                    // Wait for window closure or capture
                    string msToken = await tcs.Task;
                    
                    if (string.IsNullOrEmpty(msToken))
                    {
                        SendError(id, "Giriş işlemi iptal edildi.");
                        return;
                    }

                    // Authenticate via Xbox Live and Minecraft Services
                    var account = await _msAuthService.AuthenticateWithCodeAsync(msToken);
                    // Saved before replying, so a following "auth-get-saved" already returns this
                    // account.
                    _authManager.SaveAccount(account);

                    SendResponse(id, account);
                }
                finally
                {
                    // Runs on every outcome, cancel and error included, so the main window never
                    // stays disabled after the await returns.
                    IsEnabled = true;
                    Activate();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MicrosoftLogin] Error: {ex}");
                SendError(id, ex.Message);
            }
        }

        /// <summary>
        /// Blank content is refused with a failure reply and no network call. Otherwise the text is
        /// posted form-encoded as "content" to the log paste service with a 15 s timeout. Every
        /// outcome, including exceptions, replies through SendResponse as {success, url} or
        /// {success, error}, never through SendError.
        /// </summary>
        private async Task HandleMclogsUploadAsync(int? id, JToken payload)
        {
            try
            {
                string content = payload?["content"]?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(content))
                {
                    SendResponse(id, new { success = false, error = "İçerik boş." });
                    return;
                }

                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(15);
                    var formData = new System.Net.Http.FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("content", content)
                    });

                    var response = await client.PostAsync("https://api.mclo.gs/1/log", formData);
                    string respString = await response.Content.ReadAsStringAsync();
                    var resJson = JObject.Parse(respString);

                    // Success requires both a true "success" and a "url"; a non-boolean "success"
                    // makes the cast throw into the catch.
                    if (resJson["success"] != null && (bool)resJson["success"] && resJson["url"] != null)
                    {
                        SendResponse(id, new { success = true, url = resJson["url"].ToString() });
                    }
                    else
                    {
                        SendResponse(id, new { success = false, error = "mclo.gs yüklemesi başarısız." });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[mclogs] Upload error: " + ex.Message);
                SendResponse(id, new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Two phases: the reply to the id goes out first with availability and versions, then the
        /// download reports through "launcher-update-status" events with downloading percent, ready
        /// or error. Installing happens only on a later "launcher-restart-install". ToString(3)
        /// gives major.minor.build, for example 1.4.2.
        /// </summary>
        private async Task HandleLauncherCheckUpdateAsync(int? id)
        {
            try
            {
                var update = await _updateService.CheckForUpdateAsync("https://launcher-portal.example/launcher/version.json");
                if (update != null)
                {
                    SendResponse(id, new { updateAvailable = true, currentVersion = _updateService.CurrentVersion.ToString(3), version = update.Version, changelog = update.Changelog });
                    bool ok = await _updateService.DownloadUpdateAsync(update, pct =>
                    {
                        // Invoke blocks the download callback until the event is posted on the UI
                        // thread.
                        Dispatcher.Invoke(() => SendWebEvent("launcher-update-status", new { status = "downloading", percent = pct, version = update.Version }));
                    });
                    if (ok)
                        Dispatcher.Invoke(() => SendWebEvent("launcher-update-status", new { status = "ready", version = update.Version }));
                    else
                        Dispatcher.Invoke(() => SendWebEvent("launcher-update-status", new { status = "error", message = "İndirme tamamlanamadı." }));
                }
                else
                {
                    SendResponse(id, new { updateAvailable = false, version = _updateService.CurrentVersion.ToString(3) });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[UpdateCheck] Error: " + ex.Message);
                SendResponse(id, new { updateAvailable = false, error = ex.Message });
            }
        }

        /// <summary>
        /// Animates the already-open fast tray window to full size to display the Main Window UI.
        /// </summary>
        private void ExpandToMainWindow()
        {
            // A window already at least 1024×640 counts as expanded, so calling again does
            // nothing.
            if (Width >= 1024 && Height >= 640)
            {
                return;
            }

            double targetWidth = 1280;
            double targetHeight = 720;

            var workArea = SystemParameters.WorkArea;
            // Centers the 1280×720 target in the work area, and Math.Max keeps the top-left corner
            // on screen. A work area 1366 wide at left 0 gives (1366-1280)/2 = 43, while one 1024
            // wide gives -128, clamped to 0.
            double targetLeft = Math.Max(workArea.Left, workArea.Left + (workArea.Width - targetWidth) / 2);
            double targetTop = Math.Max(workArea.Top, workArea.Top + (workArea.Height - targetHeight) / 2);

            // The minimum size is raised before animating, so the window cannot later be shrunk
            // back below it.
            MinWidth = 1024;
            MinHeight = 640;

            var dur = TimeSpan.FromMilliseconds(320);
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

            var animWidth = new DoubleAnimation(targetWidth, dur) { EasingFunction = easing };
            var animHeight = new DoubleAnimation(targetHeight, dur) { EasingFunction = easing };
            var animLeft = new DoubleAnimation(targetLeft, dur) { EasingFunction = easing };
            var animTop = new DoubleAnimation(targetTop, dur) { EasingFunction = easing };

            // Finished animations keep holding their properties, so each is cleared with null and
            // the final values set as plain local values; otherwise later changes to size or
            // position would be masked. Only the width animation's Completed is used, since all
            // four share one duration.
            animWidth.Completed += (s, e) =>
            {
                BeginAnimation(WidthProperty, null);
                BeginAnimation(HeightProperty, null);
                BeginAnimation(LeftProperty, null);
                BeginAnimation(TopProperty, null);

                Width = targetWidth;
                Height = targetHeight;
                Left = targetLeft;
                Top = targetTop;
            };

            BeginAnimation(WidthProperty, animWidth);
            BeginAnimation(HeightProperty, animHeight);
            BeginAnimation(LeftProperty, animLeft);
            BeginAnimation(TopProperty, animTop);
        }

        /// <summary>
        /// Without an id nothing is sent, so messages with no id get no reply. It writes to
        /// CoreWebView2 without a null check and therefore needs WebView2 to be initialized.
        /// </summary>
        private void SendResponse(int? id, object result)
        {
            if (!id.HasValue) return;
            var response = new { id, result };
            string json = JsonConvert.SerializeObject(response);
            webView.CoreWebView2.PostWebMessageAsJson(json);
        }

        /// <summary>
        /// The page can tell a failure from a success by the "error" field in place of "result".
        /// </summary>
        private void SendError(int? id, string error)
        {
            if (!id.HasValue) return;
            var response = new { id, error };
            string json = JsonConvert.SerializeObject(response);
            webView.CoreWebView2.PostWebMessageAsJson(json);
        }

        /// <summary>
        /// Events carry no id; the null-conditional chain makes this a no-op until WebView2 is
        /// ready, for example when a launch event arrives early.
        /// </summary>
        private void SendWebEvent(string eventName, object data)
        {
            var msg = new { @event = eventName, data };
            string json = JsonConvert.SerializeObject(msg);
            webView?.CoreWebView2?.PostWebMessageAsJson(json);
        }
    }
}
