/*
 * Tests ServerStatusService against GameServerStub and against ports that refuse or never answer.
 * It tests NewsService against a news.json served by PortalStub, and SkinService against profiles
 * that ProfileApiStub supplies through an HttpClient. Each service is expected to turn a missing
 * or failing source into an offline status, an empty list or null URLs instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using DrataVan.Stubs;
using Xunit;

namespace DrataVan.Tests
{
    public class ServerStatusTests
    {
        [Fact]
        public async Task StatusPingOfARunningServerGivesItsCountsAndMotd()
        {
            // The motd mixes a text part, a bare string and a nested object in extra, and all
            // three are expected to be joined in order into one line.
            var motd = new { text = "TalnoBex ", extra = new object[] { "Cobblemon", new { text = " Sunucusu" } } };
            using var server = new GameServerStub(motd, 7, 100);

            // 2500 is the timeout for the whole status ping.
            var status = await new ServerStatusService("127.0.0.1", server.Port).GetStatusAsync(2500);

            Assert.True(status.Online);
            Assert.Equal(7, status.Players.Online);
            Assert.Equal(100, status.Players.Max);
            Assert.Equal("TalnoBex Cobblemon Sunucusu", status.Motd);
            Assert.True(status.Ping >= 0);
        }

        [Fact]
        public async Task ClosedPortOrSilentServerGivesOffline()
        {
            // Port 0 lets the system pick a free port, and stopping the listener leaves that port
            // closed, so the connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var refused = await new ServerStatusService("127.0.0.1", closedPort).GetStatusAsync(2500);
            Assert.NotNull(refused);
            Assert.False(refused.Online);

            // A listener that accepts but never answers must end at the timeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // A started listener that never calls Accept still completes TCP connections from its
            // backlog, so the connect succeeds and no reply ever comes.
            silent.Start();
            try
            {
                // A short 300 timeout keeps this case quick.
                var timedOut = await new ServerStatusService("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port).GetStatusAsync(300);
                Assert.False(timedOut.Online);
            }
            finally { silent.Stop(); }
        }
    }

    public class NewsTests
    {
        [Fact]
        public async Task NewsOfThePortalComeWithTheirFieldsAndDefaults()
        {
            var root = TestFolder.Create();
            Directory.CreateDirectory(Path.Combine(root, "launcher"));
            // The first item fills every field, while the second has only a title so the defaults
            // show.
            File.WriteAllText(Path.Combine(root, "launcher", "news.json"),
                "[{\"title\":\"Yeni sezon\",\"url\":\"https://example.invalid/a\",\"tag\":\"Etkinlik\",\"tagClass\":\"pill-green\",\"imageUrl\":\"https://example.invalid/a.png\",\"snippet\":\"Özet\",\"metaDate\":\"1 Ocak\",\"author\":\"Ekip\"}," +
                "{\"title\":\"Bakım\"}]");
            using var portal = new PortalStub(root);

            // BaseUrl is given with a trailing slash here and without one in the next test.
            var news = await new NewsService(portal.BaseUrl + "/").GetLatestNewsAsync();

            Assert.Equal(2, news.Count);
            Assert.Equal("Yeni sezon", news[0].Title);
            Assert.Equal("pill-green", news[0].TagClass);
            Assert.Equal("https://example.invalid/a.png", news[0].ImageUrl);
            Assert.Equal("Ekip", news[0].Author);
            Assert.Equal("Bakım", news[1].Title);
            // A missing tag becomes Duyuru and a missing imageUrl stays null.
            Assert.Equal("Duyuru", news[1].Tag);
            Assert.Null(news[1].ImageUrl);
        }

        [Fact]
        public async Task MissingNewsFileGivesAnEmptyList()
        {
            using var portal = new PortalStub(TestFolder.Create());
            Assert.Empty(await new NewsService(portal.BaseUrl).GetLatestNewsAsync());
        }
    }

    public class SkinTests
    {
        private const string Uuid = "0f3c2b1a9e8d4c7b6a5f4e3d2c1b0a99";

        /// <summary>
        /// Each call builds a client over a fresh ProfileApiStub holding two profiles, the second
        /// without a cape URL.
        /// </summary>
        private static HttpClient Api() => new HttpClient(new ProfileApiStub()
            .Add("Ash", Uuid, "https://textures.example.invalid/skin", "https://textures.example.invalid/cape")
            .Add("Misty", "11112222333344445555666677778888", "https://textures.example.invalid/misty", null));

        [Fact]
        public async Task SkinAndCapeByDashedUuid()
        {
            // The dashed form of Uuid must match the undashed id the profile was added with.
            var result = await SkinService.GetSkinAndCapeAsync("Ash", "0f3c2b1a-9e8d-4c7b-6a5f-4e3d2c1b0a99", Api());
            Assert.Equal("https://textures.example.invalid/skin", result.SkinUrl);
            Assert.Equal("https://textures.example.invalid/cape", result.CapeUrl);
        }

        [Fact]
        public async Task OfflineUuidFallsBackToTheName()
        {
            // The generated offline uuid is not a registered id, so the lookup is expected to fall
            // back to the name.
            var result = await SkinService.GetSkinAndCapeAsync("Misty", AuthManager.GenerateOfflineUuid("Misty"), Api());
            Assert.Equal("https://textures.example.invalid/misty", result.SkinUrl);
            Assert.Null(result.CapeUrl);

            // With no uuid at all, the name is used directly.
            var byNameOnly = await SkinService.GetSkinAndCapeAsync("Ash", null, Api());
            Assert.Equal("https://textures.example.invalid/skin", byNameOnly.SkinUrl);
        }

        [Fact]
        public async Task UnknownNameGivesNulls()
        {
            // A name with no profile gives null for both URLs instead of an error.
            var result = await SkinService.GetSkinAndCapeAsync("Nobody", AuthManager.GenerateOfflineUuid("Nobody"), Api());
            Assert.Null(result.SkinUrl);
            Assert.Null(result.CapeUrl);
        }
    }
}
