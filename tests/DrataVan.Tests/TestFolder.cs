/*
 * Test helpers that build files on disk. TestFolder makes a fresh folder per call under the temp
 * path and writes text files at relative paths. It also gives lowercase hex SHA-1 hashes of text,
 * in the form the test manifests and profiles carry. GameSetup uses these helpers to lay out a
 * game folder and the portal's library files, which the launch and game-file tests depend on.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DrataVan.Stubs;
using Newtonsoft.Json.Linq;

namespace DrataVan.Tests
{
    internal static class TestFolder
    {
        public static string Create()
        {
            // The N format gives 32 hex digits without dashes, so every call gets its own folder
            // under dratavan-tests.
            string path = Path.Combine(Path.GetTempPath(), "dratavan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Write(string root, string relative, string content)
        {
            string path = Path.Combine(root, relative);
            // Parent folders are created first, so nested paths such as mods/sub/inner.jar can be
            // written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text and lowercases the hex, matching the sha1 values
        /// these tests write into manifests and profiles.
        /// </summary>
        public static string Sha1(string content) =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>
    /// A game folder holding the fabric profile, whose libraries the portal stand-in serves (one
    /// for another OS, and on request one with a wrong sha1), an asset index whose object is
    /// present, and the stand-in java under runtime/java21/bin.
    /// </summary>
    internal static class GameSetup
    {
        /// <summary>
        /// Used both as the profile id and as the name of its folder and json file under versions.
        /// </summary>
        public const string Custom = "fabric-loader-0.20.1-1.21.1";

        public static string LoaderJar(string game) => Path.Combine(game, "libraries", "net", "fabricmc", "fabric-loader", "0.20.1", "fabric-loader-0.20.1.jar");
        public static string GoodJar(string game) => Path.Combine(game, "libraries", "org", "example", "good", "1.0", "good-1.0.jar");
        public static string BadJar(string game) => Path.Combine(game, "libraries", "org", "example", "bad", "1.0", "bad-1.0.jar");

        public static string Create(PortalStub portal, bool badLibrary = false)
        {
            string game = TestFolder.Create();
            // The loader file sits at its maven path because its library entry gives only a name
            // and a repository URL.
            TestFolder.Write(portal.Root, "maven/net/fabricmc/fabric-loader/0.20.1/fabric-loader-0.20.1.jar", "loader");
            TestFolder.Write(portal.Root, "libs/good.jar", "good");
            TestFolder.Write(portal.Root, "libs/bad.jar", "bad");
            var libraries = new JArray(
                new JObject { ["name"] = "net.fabricmc:fabric-loader:0.20.1", ["url"] = portal.Url("maven/") },
                Artifact("org/example/good/1.0/good-1.0.jar", portal.Url("libs/good.jar"), TestFolder.Sha1("good")),
                new JObject
                {
                    ["name"] = "org.example:mac-only:1.0",
                    ["url"] = portal.Url("maven/"),
                    ["rules"] = new JArray(new JObject { ["action"] = "allow", ["os"] = new JObject { ["name"] = "osx" } })
                });
            // The bad library's sha1 is of the text not bad while the served file holds bad, so
            // its check always fails.
            if (badLibrary)
                libraries.Add(Artifact("org/example/bad/1.0/bad-1.0.jar", portal.Url("libs/bad.jar"), TestFolder.Sha1("not bad")));
            var profile = new JObject
            {
                ["id"] = Custom,
                ["mainClass"] = "net.fabricmc.loader.impl.launch.knot.KnotClient",
                ["assetIndex"] = new JObject { ["id"] = "17" },
                ["libraries"] = libraries
            };
            TestFolder.Write(game, $"versions/{Custom}/{Custom}.json", profile.ToString());

            // The asset object is stored in a subfolder named by the first two hex digits of its
            // hash, so the index's only object is already present.
            string hash = TestFolder.Sha1("sound");
            TestFolder.Write(game, $"assets/objects/{hash.Substring(0, 2)}/{hash}", "sound");
            var objects = new JObject { ["minecraft/sounds/a.ogg"] = new JObject { ["hash"] = hash, ["size"] = 5 } };
            TestFolder.Write(game, "assets/indexes/1.21.1.json", new JObject { ["objects"] = objects }.ToString());

            string java = Path.Combine(game, "runtime", "java21", "bin", "javaw.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(java));
            // The executable is copied from the test output folder, and SetUnixFileMode then
            // grants the owner read, write and execute.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "javaw.exe"), java);
            File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return game;
        }

        /// <summary>
        /// Builds a library entry with an explicit download path, URL and sha1, named from the file
        /// name without its extension.
        /// </summary>
        private static JObject Artifact(string path, string url, string sha1) => new JObject
        {
            ["name"] = "org.example:" + Path.GetFileNameWithoutExtension(path),
            ["downloads"] = new JObject { ["artifact"] = new JObject { ["path"] = path, ["url"] = url, ["sha1"] = sha1 } }
        };
    }
}
