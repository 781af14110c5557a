/*
 * Data shapes for a modpack manifest as Json.NET reads it: a version, a base URL, totals, and a
 * list of files, each with a relative path, size, SHA-1 hash and download URL. The auditor reads
 * the same files array and path key straight from JSON instead of through these classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan
{
    public class ManifestFile
    {
        [JsonProperty("path")]
        public string Path { get; set; } = "";

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("sha1")]
        public string Sha1 { get; set; } = "";

        [JsonProperty("url")]
        public string Url { get; set; } = "";
    }

    public class ModpackManifest
    {
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0.0";

        [JsonProperty("baseUrl")]
        public string BaseUrl { get; set; } = "";

        [JsonProperty("totalFiles")]
        public int TotalFiles { get; set; }

        [JsonProperty("totalSize")]
        public long TotalSize { get; set; }

        [JsonProperty("files")]
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
    }
}
