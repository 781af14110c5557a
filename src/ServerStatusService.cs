/*
 * Data shapes for a game server status result, with lowercase JSON keys. Players is created up
 * front, so a status built without player data still reports zero counts instead of null.
 * ServerStatusService fills them from the game server's status ping over TCP.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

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

    public class ServerStatusService
    {
        // Protocol number of game version 1.21.1; a status request answers whatever it is.
        private const int ProtocolVersion = 767;
        private readonly string _host;
        private readonly int _port;

        public ServerStatusService(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// A server that is down, refuses or does not answer within the timeout gives Online =
        /// false; the method never returns null and never throws.
        /// </summary>
        public async Task<ServerStatusResult> GetStatusAsync(int timeoutMs)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                using var client = new TcpClient();
                var sw = Stopwatch.StartNew();
                await client.ConnectAsync(_host, _port, cts.Token);
                var stream = client.GetStream();

                // Handshake (id 0): protocol version, host, port, next state 1 (status).
                var handshake = new MemoryStream();
                WriteVarInt(handshake, 0x00);
                WriteVarInt(handshake, ProtocolVersion);
                byte[] hostBytes = Encoding.UTF8.GetBytes(_host);
                WriteVarInt(handshake, hostBytes.Length);
                handshake.Write(hostBytes);
                handshake.WriteByte((byte)(_port >> 8));
                handshake.WriteByte((byte)_port);
                WriteVarInt(handshake, 1);
                await SendPacketAsync(stream, handshake.ToArray(), cts.Token);

                // Status request (id 0, empty), then the reply: length, id, JSON string.
                await SendPacketAsync(stream, new byte[] { 0x00 }, cts.Token);
                await ReadVarIntAsync(stream, cts.Token);
                await ReadVarIntAsync(stream, cts.Token);
                var jsonBytes = new byte[await ReadVarIntAsync(stream, cts.Token)];
                await stream.ReadExactlyAsync(jsonBytes, cts.Token);
                long ping = sw.ElapsedMilliseconds;

                var status = JObject.Parse(Encoding.UTF8.GetString(jsonBytes));
                return new ServerStatusResult
                {
                    Online = true,
                    Players = new ServerPlayers
                    {
                        Online = (int?)status["players"]?["online"] ?? 0,
                        Max = (int?)status["players"]?["max"] ?? 0
                    },
                    Motd = MotdText(status["description"]),
                    Ping = ping
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ServerStatusService] Status ping failed: " + ex.Message);
                return new ServerStatusResult { Online = false };
            }
        }

        /// <summary>
        /// The description is either a plain string or a text object whose extra parts follow
        /// its own text.
        /// </summary>
        private static string MotdText(JToken description)
        {
            if (description == null) return "";
            if (description.Type != JTokenType.Object) return description.ToString();

            var text = new StringBuilder(description["text"]?.ToString() ?? "");
            if (description["extra"] is JArray extra)
            {
                foreach (var part in extra) text.Append(MotdText(part));
            }
            return text.ToString();
        }

        private static async Task SendPacketAsync(Stream stream, byte[] body, CancellationToken token)
        {
            var packet = new MemoryStream();
            WriteVarInt(packet, body.Length);
            packet.Write(body);
            await stream.WriteAsync(packet.ToArray(), token);
        }

        private static void WriteVarInt(Stream stream, int value)
        {
            uint rest = (uint)value;
            while (rest >= 0x80)
            {
                stream.WriteByte((byte)(rest | 0x80));
                rest >>= 7;
            }
            stream.WriteByte((byte)rest);
        }

        private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken token)
        {
            var one = new byte[1];
            int value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                await stream.ReadExactlyAsync(one, token);
                value |= (one[0] & 0x7F) << shift;
                if ((one[0] & 0x80) == 0) return value;
            }
            throw new IOException("Geçersiz VarInt.");
        }
    }
}
