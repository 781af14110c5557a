/*
 * Exercises LauncherEngine against a game folder built by GameSetup, with library files served by
 * PortalStub. It covers preparing game files, writing options.txt and launching the game. The
 * game-file tests check downloaded library contents, the asset verification marker and progress
 * reporting. They also check that a library failing its checksum stops both preparation and
 * launch. LaunchTests share one helper that launches with an offline account, waits for a close or
 * crash event and returns the recorded events and that event's data for each test to inspect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrataVan.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrataVan.Tests
{
    public class GameFilesTests
    {
        [Fact]
        public async Task PrepareDownloadsTheProfileLibrariesAndMarksTheAssets()
        {
            // The portal is disposed at the end of the test through using, and GameSetup writes
            // the served library files under its Root.
            using var portal = new PortalStub(TestFolder.Create());
            string game = GameSetup.Create(portal);
            var engine = new LauncherEngine(game);
            var percents = new List<int>();

            await engine.PrepareGameFilesAsync((message, percent) => percents.Add(percent));

            Assert.Equal("loader", File.ReadAllText(GameSetup.LoaderJar(game)));
            Assert.Equal("good", File.ReadAllText(GameSetup.GoodJar(game)));
            // The profile lists a library allowed only on osx, and the test expects it never to be
            // requested here.
            Assert.DoesNotContain(portal.Served, path => path.Contains("mac-only"));
            string index = Path.Combine(game, "assets", "indexes", "1.21.1.json");
            // The marker is expected to hold the asset index's byte length, a colon and 1; the
            // index GameSetup writes lists exactly one object, whose file is already in place.
            Assert.Equal($"{new FileInfo(index).Length}:1", File.ReadAllText(Path.Combine(game, "assets", ".verified_1.21.1")));
            Assert.True(engine.AreCoreGameFilesVerified());
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public async Task ALibraryFailingItsChecksumStopsPrepareAndLaunch()
        {
            using var portal = new PortalStub(TestFolder.Create());
            // badLibrary adds a library whose declared sha1 is of other text than the served file,
            // so its checksum cannot match.
            string game = GameSetup.Create(portal, badLibrary: true);
            var engine = new LauncherEngine(game);
            var percents = new List<int>();

            // Assert.ThrowsAsync requires exactly IOException here, not a subclass, and progress
            // must never reach 100 after the failure.
            var error = await Assert.ThrowsAsync<IOException>(() => engine.PrepareGameFilesAsync((message, percent) => percents.Add(percent)));
            Assert.Equal("Kütüphane dosyasının doğrulaması başarısız.", error.Message);
            Assert.DoesNotContain(100, percents);
            // The download that failed its check must not be left on disk.
            Assert.False(File.Exists(GameSetup.BadJar(game)));

            // Launching after the failed preparation must throw the same exception type, and no
            // launch_args.txt may appear in the game folder.
            var options = new LaunchOptions { Account = new AuthManager(game).LoginOffline("Ash"), ServerHost = "127.0.0.1" };
            await Assert.ThrowsAsync<IOException>(() => engine.LaunchAsync(options, Array.Empty<string>()));
            Assert.False(File.Exists(Path.Combine(game, "launch_args.txt")));
        }

        [Fact]
        public void FreshInstallGetsDefaultsAndTheManagedPacks()
        {
            string game = TestFolder.Create();
            TestFolder.Write(game, "resourcepacks/pack.zip", "zip");

            // absent.zip has no file under resourcepacks, so only pack.zip is expected in the
            // written pack list.
            new LauncherEngine(game).ApplyHardwareOptimizations(new[] { "pack.zip", "absent.zip" });

            var lines = File.ReadAllLines(Path.Combine(game, "options.txt"));
            // With no options.txt present, a new file is written whose first line is the version
            // line.
            Assert.Equal("version:3955", lines[0]);
            Assert.Contains("lang:tr_tr", lines);
            Assert.Contains("narrator:0", lines);
            Assert.Contains("resourcePacks:[\"vanilla\",\"file/pack.zip\"]", lines);
            Assert.Contains("enableShaders=false", File.ReadAllText(Path.Combine(game, "config", "iris.properties")));
        }

        [Fact]
        public void ExistingOptionsKeepTheUsersChoicesAndPacks()
        {
            string game = TestFolder.Create();
            TestFolder.Write(game, "resourcepacks/pack.zip", "zip");
            // The existing file names an older version, a different language and a pack the user
            // chose.
            TestFolder.Write(game, "options.txt", "version:3700\nlang:en_us\nresourcePacks:[\"vanilla\",\"file/user.zip\"]\n");

            new LauncherEngine(game).ApplyHardwareOptimizations(new[] { "pack.zip" });

            var lines = File.ReadAllLines(Path.Combine(game, "options.txt"));
            // The version line is raised while the user's language stays, and guiScale:2 is not
            // added to an existing file.
            Assert.Equal("version:3955", lines[0]);
            Assert.Contains("lang:en_us", lines);
            Assert.DoesNotContain("guiScale:2", lines);
            // The managed pack goes right after vanilla and ahead of the user's pack, which is
            // kept.
            Assert.Contains("resourcePacks:[\"vanilla\",\"file/pack.zip\",\"file/user.zip\"]", lines);
        }
    }

    public class LaunchTests
    {
        /// <summary>
        /// Shared launch path: builds a game folder, logs in offline, launches with a 4G maximum
        /// heap and waits up to 30 seconds for a close or crash event, whose data becomes Ended.
        /// </summary>
        private static async Task<(string Game, Account Account, List<string> Events, object Ended)> LaunchAsync()
        {
            using var portal = new PortalStub(TestFolder.Create());
            string game = GameSetup.Create(portal);
            var account = new AuthManager(game).LoginOffline("Ash");
            var engine = new LauncherEngine(game);
            var events = new ConcurrentQueue<string>();
            // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
            // thread that raises LaunchEvent, and TrySetResult ignores any second ending event.
            var ended = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            engine.LaunchEvent += (evt, data) =>
            {
                events.Enqueue(evt);
                if (evt == "close" || evt == "crash") ended.TrySetResult(data);
            };
            var options = new LaunchOptions { Account = account, ServerHost = "127.0.0.1", Memory = new LaunchMemory { Max = "4G" } };

            var process = await engine.LaunchAsync(options, Array.Empty<string>());

            Assert.NotNull(process);
            object result = await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // Only these three event names are kept, so the ordered comparisons in the tests
            // ignore any other events the engine raises.
            return (game, account, events.Where(e => e == "launched" || e == "close" || e == "crash").ToList(), result);
        }

        [Fact]
        public async Task LaunchStartsTheGameWithTheAccountAndReportsItsClose()
        {
            var (game, account, events, ended) = await LaunchAsync();

            Assert.Equal(new[] { "launched", "close" }, events);
            // A clean close is expected to carry the exit code 0 as its data.
            Assert.Equal(0, ended);
            var args = File.ReadAllLines(Path.Combine(game, "launch_args.txt"));
            Assert.Contains("-Xmx4G", args);
            // The argument after -cp is taken as the classpath and split on ';' to find the full
            // path of the good library.
            var classpath = args[Array.IndexOf(args, "-cp") + 1].Split(';');
            Assert.Contains(GameSetup.GoodJar(game), classpath);
            Assert.Equal("Ash", args[Array.IndexOf(args, "--username") + 1]);
            // ServerHost gives no port, so the default port 25565 is expected to be appended.
            Assert.Equal("127.0.0.1:25565", args[Array.IndexOf(args, "--quickPlayMultiplayer") + 1]);
            // The session file written into the game folder must name the same account uuid and
            // username.
            var session = JObject.Parse(File.ReadAllText(Path.Combine(game, "talnobex_session.json")));
            Assert.Equal(account.Uuid, (string)session["uuid"]);
            Assert.Equal("Ash", (string)session["username"]);
        }

        [Fact]
        public async Task NonZeroExitIsReportedAsACrashWithItsAnalysis()
        {
            // Environment variables are process-wide, so the finally block resets them to keep
            // later tests unaffected.
            Environment.SetEnvironmentVariable("STUB_GAME_EXIT", "1");
            Environment.SetEnvironmentVariable("STUB_GAME_CAUSE", "java.lang.OutOfMemoryError: Java heap space");
            try
            {
                var (_, _, events, ended) = await LaunchAsync();

                Assert.Equal(new[] { "launched", "crash" }, events);
                // For a non-zero exit the ending data is a CrashResult, and an OutOfMemoryError
                // cause is expected to map to the memory title.
                var crash = Assert.IsType<CrashResult>(ended);
                Assert.Equal("Yetersiz Bellek (RAM) Hatası", crash.Title);
                Assert.StartsWith("[Kaynak: Crash Report: crash-", crash.Details);
                Assert.Contains("| Exit Code: 1]", crash.Details);
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_GAME_EXIT", null);
                Environment.SetEnvironmentVariable("STUB_GAME_CAUSE", null);
            }
        }

        [Fact]
        public async Task LaunchWithoutAnAccountThrows()
        {
            var engine = new LauncherEngine(TestFolder.Create());
            // An empty folder is enough because the missing account is rejected first; ThrowsAsync
            // requires the exact Exception type, not a subclass.
            var error = await Assert.ThrowsAsync<Exception>(() => engine.LaunchAsync(new LaunchOptions { Account = null }, Array.Empty<string>()));
            Assert.Equal("Giriş yapılmış bir oyuncu hesabı bulunamadı!", error.Message);
        }
    }
}
