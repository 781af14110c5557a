using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrataVan.Stubs;
using Xunit;

namespace DrataVan.Tests
{
    public class CrashReportTests
    {
        [Fact]
        public void SourcesGoNewestCrashReportThenLatestLogThenJvmLog()
        {
            string game = TestFolder.Create();
            string older = TestFolder.Write(game, "crash-reports/older.txt", "GLFW error 65542");
            File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddHours(-1));
            TestFolder.Write(game, "crash-reports/newest.txt", "java.lang.OutOfMemoryError");
            TestFolder.Write(game, "logs/latest.log", "Incompatible mods found");
            TestFolder.Write(game, "hs_err_pid42.log", "UnsupportedClassVersionError");

            var fromReport = CrashAnalyzer.Analyze(game, 1);
            Assert.True(fromReport.HasCrash);
            Assert.Equal("Yetersiz Bellek (RAM) Hatası", fromReport.Title);
            Assert.Equal("[Kaynak: Crash Report: newest.txt | Exit Code: 1]\njava.lang.OutOfMemoryError", fromReport.Details);

            Directory.Delete(Path.Combine(game, "crash-reports"), true);
            var fromLog = CrashAnalyzer.Analyze(game, 1);
            Assert.Equal("Mod Çakışması / Uyumsuzluk", fromLog.Title);
            Assert.StartsWith("[Kaynak: logs/latest.log | Exit Code: 1]", fromLog.Details);

            File.Delete(Path.Combine(game, "logs", "latest.log"));
            var fromJvm = CrashAnalyzer.Analyze(game, 1);
            Assert.Equal("Java Sürüm Uyumsuzluğu", fromJvm.Title);
            Assert.StartsWith("[Kaynak: hs_err_pid42.log | Exit Code: 1]", fromJvm.Details);
        }

        [Fact]
        public void KnownPhrasesMatchInTheirOrder()
        {
            string game = TestFolder.Create();
            string log = Path.Combine(game, "logs", "latest.log");
            TestFolder.Write(game, "logs/latest.log", "OpenGL 4.6\nGC overhead limit exceeded");
            Assert.Equal("Yetersiz Bellek (RAM) Hatası", CrashAnalyzer.Analyze(game, 1).Title);

            File.WriteAllText(log, "Incompatible mods found\norg.lwjgl.LWJGLException");
            Assert.Equal("Ekran Kartı / OpenGL Hatası", CrashAnalyzer.Analyze(game, 1).Title);

            File.WriteAllText(log, "has been compiled by a more recent version\nnet.fabricmc.loader.impl.FormattedException");
            Assert.Equal("Java Sürüm Uyumsuzluğu", CrashAnalyzer.Analyze(game, 1).Title);

            // Only the last 200 lines of latest.log are read.
            File.WriteAllText(log, "OutOfMemoryError\n" + string.Concat(Enumerable.Repeat("ok\n", 200)));
            var unknown = CrashAnalyzer.Analyze(game, 3);
            Assert.Equal("Oyun Beklenmedik Şekilde Kapandı", unknown.Title);
            Assert.Equal("Minecraft çıkış kodu 3 ile kapandı.", unknown.Message);
        }

        [Fact]
        public void DetailsKeepTheLastEightThousandCharacters()
        {
            string game = TestFolder.Create();
            TestFolder.Write(game, "crash-reports/crash.txt", new string('A', 2000) + new string('B', 8000));

            var result = CrashAnalyzer.Analyze(game, -1);

            Assert.Equal("[Kaynak: Crash Report: crash.txt | Exit Code: -1]\n" + new string('B', 8000), result.Details);
        }

        [Fact]
        public void WithoutAnySourceTheDetailsSaySoWithTheExitCode()
        {
            var result = CrashAnalyzer.Analyze(TestFolder.Create(), 137);

            Assert.Equal("Oyun Beklenmedik Şekilde Kapandı", result.Title);
            Assert.StartsWith("[Exit Code: 137]\nMinecraft çıkış kodu (137) ile kapandı.", result.Details);
            Assert.Contains("Herhangi bir crash-reports dosyası üretilmedi.", result.Details);
        }
    }

    public class LauncherUpdateTests
    {
        private static string ServeVersion(PortalStub portal, string version, string file) =>
            TestFolder.Write(portal.Root, "launcher/version.json",
                $"{{\"version\":\"{version}\",\"downloadUrl\":\"{portal.Url(file)}\",\"changelog\":\"Yenilikler\"}}");

        [Fact]
        public async Task NewerVersionIsOfferedAndItsDownloadAccepted()
        {
            using var portal = new PortalStub(TestFolder.Create());
            ServeVersion(portal, "2.0.2", "launcher/DrataVan.exe");
            File.WriteAllBytes(Path.Combine(portal.Root, "launcher", "DrataVan.exe"), new byte[600 * 1024]);
            var service = new UpdateService();

            var update = await service.CheckForUpdateAsync(portal.Url("launcher/version.json"));

            Assert.NotNull(update);
            Assert.Equal("Yenilikler", update.Changelog);
            var percents = new List<int>();
            Assert.True(await service.DownloadUpdateAsync(update, percents.Add));
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public async Task SameOrOlderVersionIsNotOfferedAndASmallDownloadIsRefused()
        {
            using var portal = new PortalStub(TestFolder.Create());
            var service = new UpdateService();
            string url = portal.Url("launcher/version.json");

            ServeVersion(portal, "2.0.1", "launcher/small.exe");
            Assert.Null(await service.CheckForUpdateAsync(url));
            ServeVersion(portal, "1.9.9", "launcher/small.exe");
            Assert.Null(await service.CheckForUpdateAsync(url));

            TestFolder.Write(portal.Root, "launcher/small.exe", "<html>hata</html>");
            Assert.False(await service.DownloadUpdateAsync(new UpdateInfo { Version = "2.0.3", DownloadUrl = portal.Url("launcher/small.exe") }));
        }
    }
}
