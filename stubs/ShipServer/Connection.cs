// Stand-in of the game's server: one WebSocket connection (framing, ordered sends, close).
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace ShipServer
{
    internal sealed class Connection
    {
        private const int TextLimit = 128 * 1024, BinaryLimit = 1024, VoiceBacklog = 32;
        private readonly WebSocket socket;
        private readonly Hub hub;
        private readonly Channel<(byte[] data, bool binary)> outbox =
            Channel.CreateUnbounded<(byte[] data, bool binary)>();
        private readonly CancellationTokenSource lifetime = new();

        internal Player Player;
        internal bool Voice;
        internal bool Open => !lifetime.IsCancellationRequested && socket.State == WebSocketState.Open;

        internal Connection(WebSocket socket, Hub hub)
        {
            this.socket = socket;
            this.hub = hub;
        }

        internal void SendText(string json) => outbox.Writer.TryWrite((Encoding.UTF8.GetBytes(json), false));

        internal void SendVoice(byte[] frame)
        {
            // Voice never backs up behind commands: a slow listener loses frames instead.
            if (outbox.Reader.Count < VoiceBacklog) outbox.Writer.TryWrite((frame, true));
        }

        internal void Close() => outbox.Writer.TryComplete();

        internal async Task Run(CancellationToken aborted)
        {
            using var link = CancellationTokenSource.CreateLinkedTokenSource(aborted, lifetime.Token);
            var writer = Write();
            var buffer = new byte[8 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (!link.IsCancellationRequested)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), link.Token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    bool binary = result.MessageType == WebSocketMessageType.Binary;
                    if (message.Length + result.Count > (binary ? BinaryLimit : TextLimit))
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "too big", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    try
                    {
                        if (binary) hub.Voice(this, message.ToArray());
                        else hub.Request(this, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Console.Error.WriteLine("message failed: " + ex);
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                hub.Disconnected(this);
                lifetime.Cancel();
                await writer;
                if (socket.State == WebSocketState.CloseReceived)
                {
                    try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                    catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException) { }
                }
            }
        }

        private async Task Write()
        {
            try
            {
                await foreach (var (data, binary) in outbox.Reader.ReadAllAsync(lifetime.Token))
                {
                    await socket.SendAsync(new ArraySegment<byte>(data),
                        binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, lifetime.Token);
                }
                // The outbox was completed: the server itself closes this connection.
                if (socket.State == WebSocketState.Open)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by server", timeout.Token);
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                lifetime.Cancel();
            }
        }
    }
}
