/*
 * Data shape for one news entry, mapped to camelCase JSON keys. Defaults fill the tag, its style
 * class, date label and author, so a partial entry still shows something; only ImageUrl stays null
 * when absent.
 */
using System.Net.Http;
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
}
