/*
 * Shows the player's status in the locally running chat client through its named-pipe IPC. Connect
 * tries pipes numbered 0 to 9, sends a handshake on the first one that answers, and starts a
 * background reader. Presence updates then go out as SET_ACTIVITY frames, reconnecting on demand
 * if the pipe is down. A mode field shared by the setters remembers whether the game is running,
 * so launcher updates made during play keep the in-game text. Dispose clears the status before
 * closing the pipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DrataVan
{
    public class DiscordRpcService : IDisposable
    {
        private const string ClientId = "YOUR_DISCORD_CLIENT_ID";
        private NamedPipeClientStream? _pipe;
        /// <summary>
        /// Captured once when the service is created and sent with every update, so the elapsed
        /// time shown keeps counting across launcher and game modes.
        /// </summary>
        private readonly long _startTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private bool _isConnected = false;
        private string _currentMode = "";
        private string _currentGameUser = "";
        /// <summary>
        /// Kept between calls so that later updates in game mode can reuse it when no new pid is
        /// passed.
        /// </summary>
        private int? _currentGamePid = null;

        /// <summary>
        /// Connecting can block for half a second on each of ten pipes, so it runs on a worker
        /// thread; failures are only logged.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                await Task.Run(() => Connect());
            }
            catch (Exception ex)
            {
                Console.WriteLine("[DiscordRPC] Init error: " + ex.Message);
            }
        }

        private void Connect()
        {
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    var pipeName = $"discord-ipc-{i}";
                    var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Throws on timeout or when the pipe does not exist, which moves on to the
                    // next number; the loop stops at the first success.
                    pipe.Connect(500);
                    _pipe?.Dispose();
                    _pipe = pipe;
                    _isConnected = true;

                    // Send handshake
                    var handshake = new { v = 1, client_id = ClientId };
                    SendPacket(0, JsonConvert.SerializeObject(handshake));

                    // Start a background reader to avoid buffer overrun
                    Task.Run(ReadResponses);

                    Console.WriteLine($"[DiscordRPC] Connected on {pipeName}");
                    break;
                }
                catch
                {
                    // Try next pipe
                }
            }
        }

        private void ReadResponses()
        {
            try
            {
                var buffer = new byte[4096];
                // Incoming data is read and discarded until the other side closes the pipe; an
                // exception marks the service disconnected, so the next update tries to connect
                // again.
                while (_isConnected && _pipe != null && _pipe.IsConnected)
                {
                    var read = _pipe.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                }
            }
            catch
            {
                _isConnected = false;
            }
        }

        public void SetInLauncher(int? onlinePlayers = null)
        {
            // While the game runs, a launcher update only refreshes the in-game text with the new
            // player count, keeping the stored user and pid.
            if (_currentMode == "game")
            {
                // Don't overwrite game mode
                SetInGame(_currentGameUser, onlinePlayers, _currentGamePid);
                return;
            }
            _currentMode = "launcher";

            // A count of zero, or no count at all, shows the preparing text instead of an online
            // number.
            var msg = onlinePlayers.HasValue && onlinePlayers.Value > 0
                ? $"Launcher'da • Online: {onlinePlayers.Value}"
                : "Launcher'da Hazırlanıyor...";

            UpdatePresence(
                "play.game-server.example",
                msg,
                startTimestamp: _startTimestamp
            );
        }

        public void SetInGame(string username, int? onlinePlayers = null, int? gamePid = null)
        {
            _currentMode = "game";
            _currentGameUser = username;
            // A null pid keeps the previously stored one rather than clearing it.
            if (gamePid.HasValue) _currentGamePid = gamePid;

            var msg = onlinePlayers.HasValue && onlinePlayers.Value > 0
                ? $"Macerada: {username} (Online: {onlinePlayers.Value})"
                : $"Macerada: {username}";

            UpdatePresence(
                "play.game-server.example",
                msg,
                startTimestamp: _startTimestamp,
                targetPid: _currentGamePid
            );
        }

        public Task OnGameExitedAsync(int? onlinePlayers = null)
        {
            // Game state is reset before SetInLauncher runs, so it takes the launcher branch
            // instead of redirecting back to SetInGame.
            _currentMode = "launcher";
            _currentGameUser = "";
            _currentGamePid = null;
            
            return Task.Run(() =>
            {
                SetInLauncher(onlinePlayers);
            });
        }

        public void ClearPresence()
        {
            // Does nothing when not connected; unlike updates, it never tries to reconnect.
            if (!_isConnected || _pipe == null || !_pipe.IsConnected) return;
            try
            {
                // A null activity in SET_ACTIVITY removes the status shown for this process id.
                var activity = new
                {
                    cmd = "SET_ACTIVITY",
                    args = new
                    {
                        pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                        activity = (object)null
                    },
                    nonce = Guid.NewGuid().ToString("N")
                };
                SendPacket(1, JsonConvert.SerializeObject(activity));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[DiscordRPC] Clear error: " + ex.Message);
            }
        }

        private void UpdatePresence(string details, string state, long startTimestamp, int? targetPid = null)
        {
            if (!_isConnected || _pipe == null || !_pipe.IsConnected)
            {
                // Makes one reconnect attempt; if still disconnected, the update is dropped
                // silently.
                try { Connect(); } catch { }
                if (!_isConnected || _pipe == null || !_pipe.IsConnected) return;
            }

            try
            {
                // Each request carries a fresh nonce, and the pid sent is always the launcher's
                // own process id.
                var activity = new
                {
                    cmd = "SET_ACTIVITY",
                    args = new
                    {
                        pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                        activity = new
                        {
                            details = details,
                            state = state,
                            timestamps = new
                            {
                                start = startTimestamp
                            },
                            assets = new
                            {
                                large_image = "https://game-server.example/launcher/assets/server_logo.png",
                                large_text = "TalnoBex Türk Cobblemon",
                                small_image = "https://game-server.example/launcher/assets/cobblemon_icon.png",
                                small_text = "Cobblemon (1.21.1)"
                            },
                            buttons = new[]
                            {
                                new { label = "🌐 game-server.example", url = "https://game-server.example" },
                                new { label = "💬 Discord Topluluğu", url = "https://discord.gg/EXAMPLE" }
                            }
                        }
                    },
                    nonce = Guid.NewGuid().ToString("N")
                };

                SendPacket(1, JsonConvert.SerializeObject(activity));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[DiscordRPC] Update error: " + ex.Message);
            }
        }

        private void SendPacket(int opcode, string json)
        {
            if (_pipe == null || !_pipe.IsConnected) return;

            var payloadBytes = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms))
            {
                // A frame is a little-endian 32-bit opcode, then the 32-bit byte length of the
                // UTF-8 payload, then the payload; opcode 0 carries the handshake and 1 carries
                // commands.
                writer.Write(opcode);
                writer.Write(payloadBytes.Length);
                writer.Write(payloadBytes);

                var buffer = ms.ToArray();
                _pipe.Write(buffer, 0, buffer.Length);
                _pipe.Flush();
            }
        }

        public void Dispose()
        {
            try
            {
                // The status is cleared while the pipe is still open, because disposing first
                // would leave nothing to send it through.
                ClearPresence();
                _isConnected = false;
                _pipe?.Dispose();
            }
            catch { }
        }
    }
}
