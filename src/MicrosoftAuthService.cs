/*
 * Turns a Microsoft OAuth authorization code into a signed-in Minecraft account by running a fixed
 * chain of five HTTP calls, where each call feeds the next. The code becomes a Microsoft access
 * token, which becomes an Xbox Live token plus a user hash. The Xbox token becomes an XSTS token,
 * the hash and XSTS token together become a Minecraft access token, and that token fetches the
 * player profile. Every call goes through the one HttpClient held by the instance. Any non-success
 * status or missing field throws an Exception carrying the status and response body, so callers
 * receive either a complete Account or an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    public class MicrosoftAuthService
    {
        private const string ClientId = "YOUR_MICROSOFT_CLIENT_ID";
        /// <summary>
        /// The same client id, redirect URI and scope are sent in the login URL and again in the
        /// token exchange. The login window detects completion by this redirect URI as a URL
        /// prefix, so changing it here means changing that check too.
        /// </summary>
        private const string RedirectUri = "https://login.live.com/oauth20_desktop.srf";
        private const string Scope = "service::user.auth.xboxlive.com::MBI_SSL";

        /// <summary>
        /// Every request in the chain uses this client. An injected client has its default headers
        /// changed by the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;

        public MicrosoftAuthService(HttpClient httpClient = null)
        {
            _httpClient = httpClient ?? new HttpClient();
            // The User-Agent is added only when absent, so an injected client that already set one
            // keeps it, and sharing one client across several instances does not add duplicate
            // values.
            if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
            {
                _httpClient.DefaultRequestHeaders.Add("User-Agent", "TalnoBex-Launcher/2.0");
            }
        }

        /// <summary>
        /// Microsoft OAuth giriş URL'sini üretir.
        /// </summary>
        public static string GetLoginUrl()
        {
            // Scope and redirect URI are percent-escaped because they contain colons and slashes,
            // while ClientId is inserted as is. prompt=select_account asks the Microsoft page to
            // show an account chooser instead of reusing the last session.
            return $"https://login.live.com/oauth20_authorize.srf?client_id={ClientId}&response_type=code&scope={Uri.EscapeDataString(Scope)}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&prompt=select_account";
        }

        /// <summary>
        /// Yetkilendirme kodu ile tüm Xbox/Minecraft oturum zincirini tamamlar.
        /// </summary>
        public async Task<Account> AuthenticateWithCodeAsync(string code)
        {
            // 1. Microsoft Access Token & Refresh Token al
            var (msAccessToken, refreshToken) = await ExchangeCodeForTokenAsync(code);

            // 2. Xbox Live Token al
            var (xblToken, userHash) = await GetXboxLiveTokenAsync(msAccessToken);

            // 3. XSTS Token al
            string xstsToken = await GetXstsTokenAsync(xblToken);

            // 4. Minecraft Token al
            string mcAccessToken = await GetMinecraftTokenAsync(userHash, xstsToken);

            // 5. Minecraft Profil bilgilerini (UUID & İsim) al
            var (username, uuid) = await GetMinecraftProfileAsync(mcAccessToken);

            // Only the Minecraft token is stored as AccessToken, and the Microsoft, Xbox and XSTS
            // tokens are dropped after use. The refresh token is kept, even when null. CreatedAt
            // is Unix time in milliseconds.
            return new Account
            {
                Username = username,
                Uuid = uuid,
                AccessToken = mcAccessToken,
                RefreshToken = refreshToken,
                IsOffline = false,
                Type = "microsoft",
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
        }

        /// <summary>
        /// Yetkilendirme kodunu Microsoft erişim ve yenileme belirteçleriyle değiştirir.
        /// </summary>
        private async Task<(string accessToken, string refreshToken)> ExchangeCodeForTokenAsync(string code)
        {
            // These are the form-encoded fields of the authorization-code grant. redirect_uri must
            // equal the value used when the code was issued, as OAuth requires.
            var formData = new Dictionary<string, string>
            {
                ["client_id"] = ClientId,
                ["code"] = code,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = RedirectUri,
                ["scope"] = Scope
            };

            var request = new HttpRequestMessage(HttpMethod.Post, "https://login.live.com/oauth20_token.srf")
            {
                Content = new FormUrlEncodedContent(formData)
            };

            var res = await _httpClient.SendAsync(request);
            string body = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                // The raw body is included so the OAuth error text reaches the caller.
                throw new Exception($"Microsoft belirteç değişimi başarısız ({res.StatusCode}): {body}");
            }

            var json = JObject.Parse(body);
            string accessToken = json["access_token"]?.ToString();
            // A missing refresh_token is tolerated; only a missing access token is treated as
            // failure.
            string refreshToken = json["refresh_token"]?.ToString();

            if (string.IsNullOrEmpty(accessToken))
            {
                throw new Exception("Microsoft access_token yanıtı boş döndü.");
            }

            return (accessToken, refreshToken);
        }

        /// <summary>
        /// Microsoft Access Token'ı Xbox Live Token'a dönüştürür.
        /// </summary>
        private async Task<(string xblToken, string userHash)> GetXboxLiveTokenAsync(string msAccessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://user.auth.xboxlive.com/user/authenticate");
            request.Headers.Accept.ParseAdd("application/json");

            // Json.NET serializes this anonymous object with member names exactly as written, so
            // these PascalCase names are the JSON keys the service receives.
            var body = new
            {
                Properties = new
                {
                    AuthMethod = "RPS",
                    SiteName = "user.auth.xboxlive.com",
                    RpsTicket = $"d={msAccessToken}"
                },
                RelyingParty = "http://auth.xboxlive.com",
                TokenType = "JWT"
            };

            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var res = await _httpClient.SendAsync(request);
            string resBody = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                throw new Exception($"Xbox Live kimlik doğrulaması başarısız ({res.StatusCode}): {resBody}");
            }

            var json = JObject.Parse(resBody);
            string token = json["Token"]?.ToString();
            // The user hash is read from DisplayClaims.xui[0].uhs. Null-conditional access makes a
            // missing level yield null, so the check below throws a descriptive error.
            string userHash = json["DisplayClaims"]?["xui"]?[0]?["uhs"]?.ToString();

            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(userHash))
            {
                throw new Exception("Xbox Live belirteci veya kullanıcı hash'i alınamadı.");
            }

            return (token, userHash);
        }

        /// <summary>
        /// Xbox Live Token'ı XSTS Token'a dönüştürür.
        /// </summary>
        private async Task<string> GetXstsTokenAsync(string xblToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://xsts.auth.xboxlive.com/xsts/authorize");
            request.Headers.Accept.ParseAdd("application/json");

            // The Xbox token from the previous step goes into UserTokens, and the relying party
            // names the Minecraft services API whose login endpoint receives the resulting XSTS
            // token.
            var body = new
            {
                Properties = new
                {
                    SandboxId = "RETAIL",
                    UserTokens = new[] { xblToken }
                },
                RelyingParty = "rp://api.minecraftservices.com/",
                TokenType = "JWT"
            };

            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var res = await _httpClient.SendAsync(request);
            string resBody = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                // On failure the body is parsed for an XErr value, and a few specific values are
                // replaced by readable messages.
                try
                {
                    var errJson = JObject.Parse(resBody);
                    string xerr = errJson["XErr"]?.ToString();
                    if (xerr == "2148916233")
                    {
                        throw new Exception("Bu Microsoft hesabına bağlı bir Xbox hesabı bulunamadı. Lütfen önce https://xbox.com adresinden ücretsiz bir Xbox profili oluşturun.");
                    }
                    else if (xerr == "2148916235")
                    {
                        throw new Exception("Xbox Live bu bölgede kullanılamıyor.");
                    }
                    else if (xerr == "2148916238")
                    {
                        throw new Exception("Bu Microsoft hesabı bir çocuk hesabı olarak kayıtlı. Bir aile grubuna eklenmeli veya ebeveyn onayı verilmelidir.");
                    }
                }
                catch (JsonReaderException) { }

                // This is reached for unlisted XErr values, a missing XErr and unparsable bodies
                // alike; the readable messages above leave the method as they are.
                throw new Exception($"Xbox XSTS yetkilendirmesi başarısız ({res.StatusCode}): {resBody}");
            }

            var json = JObject.Parse(resBody);
            string token = json["Token"]?.ToString();

            if (string.IsNullOrEmpty(token))
            {
                throw new Exception("XSTS belirteci alınamadı.");
            }

            return token;
        }

        /// <summary>
        /// XSTS Token ve User Hash üzerinden Minecraft Access Token alır.
        /// </summary>
        private async Task<string> GetMinecraftTokenAsync(string userHash, string xstsToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://api.minecraftservices.com/authentication/login_with_xbox");
            request.Headers.Accept.ParseAdd("application/json");

            var body = new
            {
                identityToken = $"XBL3.0 x={userHash};{xstsToken}"
            };

            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var res = await _httpClient.SendAsync(request);
            string resBody = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                throw new Exception($"Minecraft kimlik doğrulaması başarısız ({res.StatusCode}): {resBody}");
            }

            var json = JObject.Parse(resBody);
            string mcToken = json["access_token"]?.ToString();

            if (string.IsNullOrEmpty(mcToken))
            {
                throw new Exception("Minecraft erişim anahtarı boş döndü.");
            }

            return mcToken;
        }

        /// <summary>
        /// Minecraft profilini (İsim ve UUID) getirir.
        /// </summary>
        private async Task<(string username, string uuid)> GetMinecraftProfileAsync(string mcAccessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
            // The token is set as a per-request Bearer header rather than on the shared client's
            // defaults, so it is not added to later requests on that HttpClient.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcAccessToken);

            var res = await _httpClient.SendAsync(request);
            string resBody = await res.Content.ReadAsStringAsync();

            // A 404 is tested before the general failure check so that it gets its own message
            // about a missing Java Edition profile. Every other non-success status falls through
            // to the generic error.
            if (res.StatusCode == HttpStatusCode.NotFound)
            {
                throw new Exception("Bu Microsoft hesabına ait orijinal Minecraft Java Edition oyunu veya oyuncu profili bulunamadı. Lütfen minecraft.net üzerinden oyuna sahip olduğunuzdan emin olun.");
            }

            if (!res.IsSuccessStatusCode)
            {
                throw new Exception($"Minecraft profili yüklenemedi ({res.StatusCode}): {resBody}");
            }

            var json = JObject.Parse(resBody);
            string name = json["name"]?.ToString();
            // id defaults to an empty string so the Length check below never meets null. An empty
            // id is returned as is, while a missing name throws.
            string uuid = json["id"]?.ToString() ?? "";

            if (string.IsNullOrEmpty(name))
            {
                throw new Exception("Minecraft profil adı bulunamadı.");
            }

            // Format 32-chars UUID to 36-chars UUID with dashes if needed
            string formattedUuid = uuid;
            // A 32-character id is split 8-4-4-4-12, so aaaaaaaabbbbccccddddeeeeeeeeeeee becomes
            // aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee. Any other length, including an already dashed
            // 36-character id, is returned unchanged.
            if (uuid.Length == 32)
            {
                formattedUuid = uuid.Substring(0, 8) + "-" +
                                uuid.Substring(8, 4) + "-" +
                                uuid.Substring(12, 4) + "-" +
                                uuid.Substring(16, 4) + "-" +
                                uuid.Substring(20, 12);
            }

            return (name, formattedUuid);
        }
    }
}
