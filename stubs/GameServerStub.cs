/*
 * Stand-in for the game server's status ping: a TcpListener on 127.0.0.1 that reads the
 * VarInt-framed handshake (its last field must ask for the status state) and the status request,
 * then answers the status JSON built from the description and player counts it is given.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrataVan.Stubs
{
    public sealed class GameServerStub : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string _statusJson;

        public int Port { get; }

        public GameServerStub(object description, int online, int max)
        {
            _statusJson = new JObject
            {
                ["version"] = new JObject { ["name"] = "1.21.1", ["protocol"] = 767 },
                ["players"] = new JObject { ["online"] = online, ["max"] = max },
                ["description"] = JToken.FromObject(description)
            }.ToString(Formatting.None);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => AnswerAsync(client));
            }
        }

        private async Task AnswerAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    byte[] handshake = await ReadPacketAsync(stream);
                    if (handshake[0] != 0x00 || handshake[^1] != 1) return;
                    byte[] request = await ReadPacketAsync(stream);
                    if (request.Length != 1 || request[0] != 0x00) return;

                    byte[] json = Encoding.UTF8.GetBytes(_statusJson);
                    var body = new MemoryStream();
                    body.WriteByte(0x00);
                    WriteVarInt(body, json.Length);
                    body.Write(json);
                    var packet = new MemoryStream();
                    WriteVarInt(packet, (int)body.Length);
                    body.WriteTo(packet);
                    await stream.WriteAsync(packet.ToArray());
                }
                catch (IOException) { }
            }
        }

        private static async Task<byte[]> ReadPacketAsync(Stream stream)
        {
            var packet = new byte[await ReadVarIntAsync(stream)];
            await stream.ReadExactlyAsync(packet);
            return packet;
        }

        private static async Task<int> ReadVarIntAsync(Stream stream)
        {
            var one = new byte[1];
            int value = 0, shift = 0;
            do
            {
                await stream.ReadExactlyAsync(one);
                value |= (one[0] & 0x7F) << shift;
                shift += 7;
            } while ((one[0] & 0x80) != 0);
            return value;
        }

        private static void WriteVarInt(Stream stream, int value)
        {
            do
            {
                byte part = (byte)(value & 0x7F);
                value >>= 7;
                stream.WriteByte(value != 0 ? (byte)(part | 0x80) : part);
            } while (value != 0);
        }

        public void Dispose() => _listener.Stop();
    }
}
