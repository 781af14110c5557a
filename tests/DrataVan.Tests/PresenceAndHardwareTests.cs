/*
 * Checks the presence text that DiscordRpcService sends to ChatClientStub as the launcher and game
 * states change. It also covers HardwareOptimizer's defaults and LauncherEngine's Java lookup in
 * an environment where the hardware probes give nothing and no Java 21 is found.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DrataVan.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DrataVan.Tests
{
    public class ChatClientPresenceTests
    {
        /// <summary>
        /// Reads the next frame, checks it is an opcode 1 SET_ACTIVITY command and returns the
        /// activity's state text.
        /// </summary>
        private static string State(ChatClientStub chat)
        {
            var (opcode, payload) = chat.Next();
            Assert.Equal(1, opcode);
            Assert.Equal("SET_ACTIVITY", (string)payload["cmd"]);
            return (string)payload["args"]["activity"]["state"];
        }

        [Fact]
        public async Task PresenceFollowsTheLauncherAndTheGame()
        {
            using var chat = new ChatClientStub();
            var rpc = new DiscordRpcService();

            await rpc.InitializeAsync();
            var (opcode, handshake) = chat.Next();
            Assert.Equal(0, opcode);
            // InitializeAsync first sends a handshake frame with opcode 0 and version 1.
            Assert.Equal(1, (int)handshake["v"]);

            rpc.SetInLauncher(0);
            Assert.Equal("Launcher'da Hazırlanıyor...", State(chat));
            rpc.SetInLauncher(5);
            Assert.Equal("Launcher'da • Online: 5", State(chat));
            rpc.SetInGame("Ash", 5, 4242);
            Assert.Equal("Macerada: Ash (Online: 5)", State(chat));
            // While the game runs, a new online count keeps the in-game state and only updates the
            // count.
            rpc.SetInLauncher(6);
            Assert.Equal("Macerada: Ash (Online: 6)", State(chat));
            await rpc.OnGameExitedAsync(6);
            Assert.Equal("Launcher'da • Online: 6", State(chat));

            rpc.Dispose();
            var (_, clear) = chat.Next();
            // Dispose clears the presence by sending a null activity.
            Assert.Equal(JTokenType.Null, clear["args"]["activity"].Type);
        }
    }

    public class HardwareInfoTests
    {
        [Fact]
        public void ProbesMissingHereKeepTheirDefaultsAndTheRecommendationFollowsTheTotal()
        {
            var info = HardwareOptimizer.GetHardwareInfo(null);

            Assert.Equal("Bilinmiyor", info.CpuName);
            Assert.Equal("Bilinmiyor", info.GpuName);
            // GetTotalPhysicalMemoryGb gives 0 here, so the total falls back to 8.0, and the
            // recommendation of 4 follows from that total.
            Assert.Equal(8.0, info.TotalRamGb);
            Assert.Equal(4, info.RecommendedRamGb);
            Assert.Equal("Java 21", info.JavaRuntime);
            Assert.EndsWith(Environment.Is64BitOperatingSystem ? "(64-bit)" : "(32-bit)", info.OsName);
            Assert.Equal(0, HardwareOptimizer.GetTotalPhysicalMemoryGb());
        }

        [Fact]
        public void AJavaHomeThatIsNotJava21IsPassedOver()
        {
            // The stand-in java carries no version resource, so it does not read as Java 21.
            string home = TestFolder.Create();
            string java = Path.Combine(home, "bin", "javaw.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(java));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "javaw.exe"), java);
            string before = Environment.GetEnvironmentVariable("JAVA_HOME");
            // JAVA_HOME is process-wide, so its earlier value is restored in finally.
            Environment.SetEnvironmentVariable("JAVA_HOME", home);
            try
            {
                // Null means neither JAVA_HOME nor any other place searched gave a Java 21
                // executable.
                Assert.Null(LauncherEngine.FindJavaExecutable());
            }
            finally
            {
                Environment.SetEnvironmentVariable("JAVA_HOME", before);
            }
        }
    }
}
