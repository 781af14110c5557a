/*
 * Stand-in for the chat client's local IPC: a NamedPipeServerStream on discord-ipc-0 (on Linux
 * .NET makes it a local socket) that reads the frames DiscordRpcService writes, each a
 * little-endian opcode, a little-endian length and that many bytes of UTF-8 JSON, and hands them
 * on in the order they came.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DrataVan.Stubs
{
    public sealed class ChatClientStub : IDisposable
    {
        private readonly NamedPipeServerStream _pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        private readonly BlockingCollection<(int Opcode, JObject Payload)> _frames = new BlockingCollection<(int, JObject)>();

        public ChatClientStub()
        {
            _ = Task.Run(ReadAsync);
        }

        private async Task ReadAsync()
        {
            try
            {
                await _pipe.WaitForConnectionAsync();
                var header = new byte[8];
                while (true)
                {
                    await _pipe.ReadExactlyAsync(header);
                    var payload = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                    await _pipe.ReadExactlyAsync(payload);
                    _frames.Add((BinaryPrimitives.ReadInt32LittleEndian(header), JObject.Parse(Encoding.UTF8.GetString(payload))));
                }
            }
            catch (Exception) { }
            finally { _frames.CompleteAdding(); }
        }

        /// <summary>The next frame, or a TimeoutException when none comes within five seconds.</summary>
        public (int Opcode, JObject Payload) Next()
        {
            if (_frames.TryTake(out var frame, TimeSpan.FromSeconds(5))) return frame;
            throw new TimeoutException("No frame from the chat-client presence.");
        }

        public void Dispose() => _pipe.Dispose();
    }
}
