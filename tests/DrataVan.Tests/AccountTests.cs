using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using DrataVan.Stubs;
using Xunit;

namespace DrataVan.Tests
{
    public class OfflineAccountTests
    {
        [Fact]
        public void LoginOfflineSavesAReadableAccountUntilLogout()
        {
            string game = TestFolder.Create();
            var auth = new AuthManager(game);

            var account = auth.LoginOffline("  Ash ");

            Assert.Equal("Ash", account.Username);
            Assert.True(account.IsOffline);
            Assert.Equal(AuthManager.GenerateOfflineUuid("Ash"), account.Uuid);
            Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-3[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", account.Uuid);
            Assert.NotEqual(account.Uuid, AuthManager.GenerateOfflineUuid("ash"));
            var saved = auth.GetSavedAccount();
            Assert.Equal(("Ash", account.Uuid, "offline"), (saved.Username, saved.Uuid, saved.Type));

            auth.Logout();
            Assert.False(File.Exists(Path.Combine(game, "launcher_account.json")));
            Assert.Null(auth.GetSavedAccount());
        }

        [Fact]
        public void EmptyNameThrowsAndADamagedFileReadsAsNoAccount()
        {
            string game = TestFolder.Create();
            var auth = new AuthManager(game);
            var error = Assert.Throws<ArgumentException>(() => auth.LoginOffline("   "));
            Assert.Equal("Kullanıcı adı boş olamaz.", error.Message);

            TestFolder.Write(game, "launcher_account.json", "{ \"username\": ");
            Assert.Null(auth.GetSavedAccount());
        }
    }

    public class MicrosoftSignInTests
    {
        private static MicrosoftAuthService Service(SignInChainStub chain) => new MicrosoftAuthService(new HttpClient(chain));

        [Fact]
        public async Task CodeBecomesASavedMicrosoftAccount()
        {
            var chain = new SignInChainStub("AshKetchum", "0f3c2b1a9e8d4c7b6a5f4e3d2c1b0a99");

            var account = await Service(chain).AuthenticateWithCodeAsync("M.C123_code");

            Assert.Equal("AshKetchum", account.Username);
            Assert.Equal("0f3c2b1a-9e8d-4c7b-6a5f-4e3d2c1b0a99", account.Uuid);
            Assert.StartsWith("game-", account.AccessToken);
            Assert.Equal("refresh-M.C123_code", account.RefreshToken);
            Assert.False(account.IsOffline);
            Assert.Equal("microsoft", account.Type);

            var auth = new AuthManager(TestFolder.Create());
            auth.SaveAccount(account);
            var saved = auth.GetSavedAccount();
            Assert.Equal((account.Username, account.Uuid, account.AccessToken, false), (saved.Username, saved.Uuid, saved.AccessToken, saved.IsOffline));
        }

        [Fact]
        public async Task XstsErrorsGiveTheirReadableMessages()
        {
            var chain = new SignInChainStub("Ash", "0f3c2b1a9e8d4c7b6a5f4e3d2c1b0a99") { XErr = "2148916233" };
            var noXbox = await Assert.ThrowsAsync<Exception>(() => Service(chain).AuthenticateWithCodeAsync("code"));
            Assert.StartsWith("Bu Microsoft hesabına bağlı bir Xbox hesabı bulunamadı.", noXbox.Message);

            chain.XErr = "2148916238";
            var child = await Assert.ThrowsAsync<Exception>(() => Service(chain).AuthenticateWithCodeAsync("code"));
            Assert.StartsWith("Bu Microsoft hesabı bir çocuk hesabı olarak kayıtlı.", child.Message);

            chain.XErr = "2148916227";
            var other = await Assert.ThrowsAsync<Exception>(() => Service(chain).AuthenticateWithCodeAsync("code"));
            Assert.StartsWith("Xbox XSTS yetkilendirmesi başarısız (Unauthorized)", other.Message);
        }

        [Fact]
        public async Task MissingGameProfileGivesItsMessage()
        {
            var chain = new SignInChainStub("Ash", "0f3c2b1a9e8d4c7b6a5f4e3d2c1b0a99") { NoProfile = true };
            var error = await Assert.ThrowsAsync<Exception>(() => Service(chain).AuthenticateWithCodeAsync("code"));
            Assert.StartsWith("Bu Microsoft hesabına ait orijinal Minecraft Java Edition oyunu veya oyuncu profili bulunamadı.", error.Message);
        }
    }
}
