/*
 * Data shapes for a game server status result, with lowercase JSON keys. Players is created up
 * front, so a status built without player data still reports zero counts instead of null.
 */
using System.Net.Sockets;
using Newtonsoft.Json;

namespace DrataVan
{
    public class ServerPlayers
    {
        [JsonProperty("online")] public int Online { get; set; }
        [JsonProperty("max")]    public int Max    { get; set; }
    }

    public class ServerStatusResult
    {
        [JsonProperty("online")] public bool Online { get; set; }
        [JsonProperty("players")] public ServerPlayers Players { get; set; } = new ServerPlayers();
        [JsonProperty("motd")] public string Motd { get; set; } = "";
        [JsonProperty("ping")] public long Ping { get; set; }
    }
}
