/*
 * Reads a player's skin and cape urls from the game's public profile API. The session server's
 * profile for the uuid (dashes removed) is asked first; where the uuid is missing or unknown there,
 * as offline accounts' uuids are, the profile-by-name API gives the uuid for the name. The
 * profile's base64 textures property names the SKIN and CAPE urls. Nothing is thrown: what cannot
 * be found stays null.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    public class SkinCapeResult
    {
        [JsonProperty("skinUrl")] public string SkinUrl { get; set; }
        [JsonProperty("capeUrl")] public string CapeUrl { get; set; }
    }

    public static class SkinService
    {
        private const string ProfileUrl = "https://sessionserver.mojang.com/session/minecraft/profile/";
        private const string ProfileByNameUrl = "https://api.mojang.com/users/profiles/minecraft/";
        private static readonly HttpClient _sharedClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static async Task<SkinCapeResult> GetSkinAndCapeAsync(string username, string uuid, HttpClient httpClient = null)
        {
            var result = new SkinCapeResult();
            var http = httpClient ?? _sharedClient;
            try
            {
                JObject profile = string.IsNullOrEmpty(uuid) ? null : await GetJsonAsync(http, ProfileUrl + uuid.Replace("-", ""));
                if (profile == null && !string.IsNullOrEmpty(username))
                {
                    JObject byName = await GetJsonAsync(http, ProfileByNameUrl + Uri.EscapeDataString(username));
                    string id = byName?["id"]?.ToString();
                    if (!string.IsNullOrEmpty(id)) profile = await GetJsonAsync(http, ProfileUrl + id);
                }

                foreach (JToken property in profile?["properties"] as JArray ?? new JArray())
                {
                    if (property["name"]?.ToString() != "textures") continue;
                    var textures = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(property["value"].ToString())))["textures"];
                    result.SkinUrl = textures?["SKIN"]?["url"]?.ToString();
                    result.CapeUrl = textures?["CAPE"]?["url"]?.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SkinService] Skin/cape lookup error: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// An unknown profile answers 204 or 404 with no body: both give null.
        /// </summary>
        private static async Task<JObject> GetJsonAsync(HttpClient http, string url)
        {
            using var response = await http.GetAsync(url);
            string body = await response.Content.ReadAsStringAsync();
            return response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(body) ? JObject.Parse(body) : null;
        }
    }
}
