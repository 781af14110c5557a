/*
 * Describes one game launch as JSON for the web interface, with defaults for the game version,
 * loader profile, server address and memory limits that apply when a field is absent.
 */
using Newtonsoft.Json;
using System;

namespace DrataVan
{
    public class LaunchOptions
    {
        [JsonProperty("account")]
        public Account Account { get; set; } = new Account();

        [JsonProperty("version")]
        public string Version { get; set; } = "1.21.1";

        [JsonProperty("custom")]
        public string Custom { get; set; } = "fabric-loader-0.20.1-1.21.1";

        [JsonProperty("serverHost")]
        public string ServerHost { get; set; } = "203.0.113.10";

        [JsonProperty("serverPort")]
        public string ServerPort { get; set; } = "25565";

        [JsonProperty("memory")]
        public LaunchMemory Memory { get; set; } = new LaunchMemory();

        [JsonProperty("skipQuickPlay")]
        public bool SkipQuickPlay { get; set; } = false;
    }

    public class LaunchMemory
    {
        /// <summary>
        /// Sizes are strings carrying a unit suffix, as in the defaults of 6G maximum and 2G
        /// minimum.
        /// </summary>
        [JsonProperty("max")]
        public string Max { get; set; } = "6G";

        [JsonProperty("min")]
        public string Min { get; set; } = "2G";
    }
}
