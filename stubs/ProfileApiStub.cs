/*
 * Stand-in for the game's public profile API, as an HttpMessageHandler: the session server's
 * profile by undashed uuid (its textures property base64-encoded, as the real one sends it) and the
 * profile-by-name lookup. It answers from the players it is given; an unknown uuid gets 204 and an
 * unknown name 404, as the real service answers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DrataVan.Stubs
{
    public sealed class ProfileApiStub : HttpMessageHandler
    {
        private readonly List<(string Name, string Uuid, string SkinUrl, string CapeUrl)> _players = new();

        public ProfileApiStub Add(string name, string uuid, string skinUrl, string capeUrl)
        {
            _players.Add((name, uuid, skinUrl, capeUrl));
            return this;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri;
            string last = Uri.UnescapeDataString(uri.Segments[^1]);
            if (uri.Host == "sessionserver.mojang.com" && uri.AbsolutePath.StartsWith("/session/minecraft/profile/"))
            {
                var player = _players.Find(p => p.Uuid == last);
                if (player.Name == null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NoContent));

                var textures = new JObject();
                if (player.SkinUrl != null) textures["SKIN"] = new JObject { ["url"] = player.SkinUrl };
                if (player.CapeUrl != null) textures["CAPE"] = new JObject { ["url"] = player.CapeUrl };
                var value = new JObject { ["profileId"] = player.Uuid, ["profileName"] = player.Name, ["textures"] = textures };
                return Json(new JObject
                {
                    ["id"] = player.Uuid,
                    ["name"] = player.Name,
                    ["properties"] = new JArray(new JObject
                    {
                        ["name"] = "textures",
                        ["value"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(value.ToString()))
                    })
                });
            }
            if (uri.Host == "api.mojang.com" && uri.AbsolutePath.StartsWith("/users/profiles/minecraft/"))
            {
                var player = _players.Find(p => string.Equals(p.Name, last, StringComparison.OrdinalIgnoreCase));
                if (player.Name != null) return Json(new JObject { ["id"] = player.Uuid, ["name"] = player.Name });
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        private static Task<HttpResponseMessage> Json(JObject body) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") });
    }
}
