/*
 * Data shape for one news entry, mapped to camelCase JSON keys. Defaults fill the tag, its style
 * class, date label and author, so a partial entry still shows something; only ImageUrl stays null
 * when absent. NewsService reads a list of them from the launcher's web portal.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    public class NewsItem
    {
        [JsonProperty("title")]    public string Title    { get; set; } = "";
        [JsonProperty("url")]      public string Url      { get; set; } = "";
        [JsonProperty("tag")]      public string Tag      { get; set; } = "Duyuru";
        [JsonProperty("tagClass")] public string TagClass { get; set; } = "pill-blue";
        [JsonProperty("imageUrl")] public string ImageUrl { get; set; }
        [JsonProperty("dateTag")]  public string DateTag  { get; set; } = "Yeni";
        [JsonProperty("snippet")]  public string Snippet  { get; set; } = "";
        [JsonProperty("metaDate")] public string MetaDate { get; set; } = "";
        [JsonProperty("author")]   public string Author   { get; set; } = "Yönetim";
    }

    public class NewsService
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string _baseUrl;

        public NewsService(string baseUrl)
        {
            _baseUrl = baseUrl.TrimEnd('/');
        }

        /// <summary>
        /// Any failure gives an empty list, so the page shows no news instead of an error.
        /// </summary>
        public async Task<List<NewsItem>> GetLatestNewsAsync()
        {
            try
            {
                string json = await _httpClient.GetStringAsync(_baseUrl + "/launcher/news.json");
                return JArray.Parse(json).ToObject<List<NewsItem>>() ?? new List<NewsItem>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[NewsService] News fetch error: " + ex.Message);
                return new List<NewsItem>();
            }
        }
    }
}
