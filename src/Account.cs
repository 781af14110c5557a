/*
 * Plain data object for one launcher account, which Json.NET serializes under the snake_case names
 * in its attributes. A new instance describes an offline account with an empty name and the access
 * token "offline", and the Microsoft sign-in sets every field.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    /// <summary>
    /// Tekil Account nesnesi.
    /// </summary>
    public class Account
    {
        [JsonProperty("username")]      public string Username    { get; set; } = "";
        [JsonProperty("uuid")]          public string Uuid        { get; set; } = "";
        [JsonProperty("access_token")]  public string AccessToken { get; set; } = "offline";
        [JsonProperty("refresh_token")] public string RefreshToken{ get; set; }
        [JsonProperty("is_offline")]    public bool   IsOffline   { get; set; } = true;
        [JsonProperty("type")]          public string Type        { get; set; } = "offline";
        [JsonProperty("created_at")]    public long   CreatedAt   { get; set; }
    }
}
