/*
 * Tests ModpackAuditor and SyncEngine against manifests served by PortalStub. The audit tests
 * compare the jars in a game's mods folder with the manifest's files and move unlisted jars into
 * mods_quarantine. They also cover a missing mods folder and a missing manifest. The sync tests
 * check which files are downloaded, kept or removed, and how progress is scaled to a completion
 * percent. They also cover the quick-skip and background pre-sync paths, a hash failure with its
 * later repair, and the offline fallback.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrataVan.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrataVan.Tests
{
    public class ModAuditTests
    {
        [Fact]
        public async Task AuditListsForeignJarsAndCleanMovesThemToQuarantine()
        {
            using var portal = new PortalStub(TestFolder.Create());
            // The manifest lists A.jar in upper case, b.jar twice and one jar under config rather
            // than mods.
            TestFolder.Write(portal.Root, "launcher/modpack/manifest.json",
                "{\"files\":[{\"path\":\"mods/A.jar\"},{\"path\":\"mods/b.jar\"},{\"path\":\"mods/b.jar\"},{\"path\":\"config/a.jar\"}]}");
            string game = TestFolder.Create();
            foreach (var name in new[] { "mods/a.jar", "mods/b.jar", "mods/cheat.jar", "mods/notes.txt", "mods/sub/inner.jar" })
                TestFolder.Write(game, name, "x");

            // The expected values require a.jar on disk to count as listed, the repeated b.jar to
            // count once, and notes.txt and sub/inner.jar to stay out of the foreign list.
            var audit = await ModpackAuditor.AuditModsAsync(game, portal.Url("launcher/modpack/manifest.json"));

            Assert.Equal(2, audit.OfficialModsCount);
            Assert.Equal(new[] { "cheat.jar" }, audit.ForeignMods);
            Assert.True(audit.HasForeignMods);

            // gone.jar does not exist and is skipped without error, so the returned count is 1
            // rather than 2.
            int cleaned = ModpackAuditor.CleanForeignMods(game, audit.ForeignMods.Append("gone.jar").ToList());
            Assert.Equal(1, cleaned);
            Assert.False(File.Exists(Path.Combine(game, "mods", "cheat.jar")));
            // The quarantined file keeps the jar's name after a prefix and an underscore, hence
            // the *_cheat.jar pattern.
            Assert.Single(Directory.GetFiles(Path.Combine(game, "mods_quarantine"), "*_cheat.jar"));
        }

        [Fact]
        public async Task NoModsFolderOrNoManifestGivesAnEmptyAudit()
        {
            using var portal = new PortalStub(TestFolder.Create());
            string game = TestFolder.Create();
            // No mods folder exists yet, and the portal holds no manifest at all.
            var noMods = await ModpackAuditor.AuditModsAsync(game, portal.Url("launcher/modpack/manifest.json"));
            Assert.Equal(0, noMods.OfficialModsCount);

            TestFolder.Write(game, "mods/a.jar", "x");
            // A jar now exists but the manifest still cannot be fetched, so the audit comes back
            // empty instead of calling every jar foreign.
            var noManifest = await ModpackAuditor.AuditModsAsync(game, portal.Url("launcher/modpack/manifest.json"));
            Assert.Empty(noManifest.ForeignMods);
            Assert.Equal(0, noManifest.OfficialModsCount);
        }
    }

    public class ModpackSyncTests
    {
        /// <summary>
        /// Writes four files to the portal and lists each with its size, sha1 and url, adds an
        /// entry whose path climbs out of the game folder, and returns the manifest's URL.
        /// </summary>
        private static string ServeModpack(PortalStub portal)
        {
            var files = new JArray();
            foreach (var (path, content) in new[] { ("mods/a.jar", "new a"), ("mods/b.jar", "b"), ("config/c.json", "server config"), ("resourcepacks/pack.zip", "pack") })
            {
                TestFolder.Write(portal.Root, path, content);
                files.Add(new JObject { ["path"] = path, ["size"] = content.Length, ["sha1"] = TestFolder.Sha1(content), ["url"] = portal.Url(path) });
            }
            // The ../escape.txt entry carries valid size, hash and url for b.jar's content, so
            // only its path can keep it from being written.
            files.Add(new JObject { ["path"] = "../escape.txt", ["size"] = 1, ["sha1"] = TestFolder.Sha1("b"), ["url"] = portal.Url("mods/b.jar") });
            TestFolder.Write(portal.Root, "launcher/modpack/manifest.json", new JObject { ["version"] = "1.4.0", ["files"] = files }.ToString());
            return portal.Url("launcher/modpack/manifest.json");
        }

        [Fact]
        public async Task SyncDownloadsMissingAndChangedFilesAndKeepsTheRest()
        {
            using var portal = new PortalStub(TestFolder.Create());
            string manifestUrl = ServeModpack(portal);
            string game = Path.Combine(TestFolder.Create(), "game");
            TestFolder.Write(game, "mods/a.jar", "old a");
            TestFolder.Write(game, "mods/b.jar", "b");
            TestFolder.Write(game, "mods/stale.jar", "stale");
            TestFolder.Write(game, "config/c.json", "user config");
            var progress = new List<SyncProgressData>();
            var sync = new SyncEngine(game);

            // completePercent 25 caps every progress report, so the sync can fill only the first
            // quarter of a larger progress bar.
            await sync.SyncAsync(manifestUrl, progress.Add, completePercent: 25);

            Assert.Equal("new a", File.ReadAllText(Path.Combine(game, "mods", "a.jar")));
            Assert.Equal("pack", File.ReadAllText(Path.Combine(game, "resourcepacks", "pack.zip")));
            // config/c.json differs from the server copy but is kept and never fetched.
            Assert.Equal("user config", File.ReadAllText(Path.Combine(game, "config", "c.json")));
            // stale.jar is in mods but not in the manifest, so it is removed.
            Assert.False(File.Exists(Path.Combine(game, "mods", "stale.jar")));
            Assert.False(File.Exists(Path.Combine(game, "..", "escape.txt")));
            // b.jar already matches its size and sha1, so it is not downloaded again.
            Assert.DoesNotContain("mods/b.jar", portal.Served);
            Assert.DoesNotContain("config/c.json", portal.Served);
            Assert.All(progress, p => Assert.InRange(p.Percent, 0, 25));
            Assert.Equal(("complete", 25), (progress.Last().Step, progress.Last().Percent));
            // Only the resource pack named in the manifest is reported as managed.
            Assert.Equal(new[] { "pack.zip" }, sync.GetManagedResourcePacks());

            // Inside the quick-skip window nothing is asked again, not even the manifest.
            int served = portal.Served.Count;
            await sync.SyncAsync(manifestUrl, progress.Add, completePercent: 25);
            Assert.Equal(served, portal.Served.Count);
            Assert.Equal("Dosyalar hazır (ön-doğrulama güncel)!", progress.Last().Message);

            // The background pre-sync sends the manifest's ETag and gets 304.
            await sync.PreSyncBackgroundAsync(manifestUrl);
            Assert.Equal(served, portal.Served.Count);
        }

        [Fact]
        public async Task ADownloadStillFailingItsHashFailsTheSyncAndIsRepairedLater()
        {
            using var portal = new PortalStub(TestFolder.Create());
            TestFolder.Write(portal.Root, "mods/a.jar", "bad a");
            // Both texts are five bytes long, so the served file passes the size of 5 and fails
            // only on the sha1, which is of new a.
            var files = new JArray(new JObject { ["path"] = "mods/a.jar", ["size"] = 5, ["sha1"] = TestFolder.Sha1("new a"), ["url"] = portal.Url("mods/a.jar") });
            TestFolder.Write(portal.Root, "launcher/modpack/manifest.json", new JObject { ["files"] = files }.ToString());
            string manifestUrl = portal.Url("launcher/modpack/manifest.json");
            string game = TestFolder.Create();
            var progress = new List<SyncProgressData>();
            var sync = new SyncEngine(game);

            var error = await Assert.ThrowsAsync<System.Exception>(() => sync.SyncAsync(manifestUrl, progress.Add));
            Assert.StartsWith("Dosya doğrulanamadı (a.jar)", error.Message);
            // A failed sync must not report completion.
            Assert.DoesNotContain(progress, p => p.Step == "complete");

            // With the server copy corrected, the next sync is not skipped after the earlier
            // failure and replaces the file.
            TestFolder.Write(portal.Root, "mods/a.jar", "new a");
            await sync.SyncAsync(manifestUrl, progress.Add);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(game, "mods", "a.jar")));
        }

        [Fact]
        public async Task UnreachableManifestEndsInOfflineMode()
        {
            using var portal = new PortalStub(TestFolder.Create());
            var progress = new List<SyncProgressData>();

            // No manifest is written to the portal, so fetching it fails.
            await new SyncEngine(TestFolder.Create()).SyncAsync(portal.Url("launcher/modpack/manifest.json"), progress.Add, completePercent: 25);

            Assert.Equal("Çevrimdışı mod: Dosyalar güncel kabul edildi.", progress.Last().Message);
            // Offline mode still ends at the given completePercent.
            Assert.Equal(25, progress.Last().Percent);
        }
    }
}
