/*
 * Wraps a ClientWebSocket for ShipSession. A background task started by the constructor connects
 * and reads, then reports everything as events in a concurrent queue that the session drains on
 * its own thread. The task ends by queueing Disconnected, whatever stopped it. Sends go through a
 * one-slot semaphore, so at most one SendAsync runs at a time, and a failed send is also reported
 * as Disconnected. Dispose cancels the shared token, which ends both reading and any waiting
 * sends.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyneDex.Online
{
    internal sealed class ShipSocket : IDisposable
    {
        internal enum Kind { Connected, Text, Voice, Disconnected }
        /// <summary>
        /// Written from the receive task and from send continuations while the session reads it,
        /// hence a concurrent queue.
        /// </summary>
        internal readonly ConcurrentQueue<(Kind kind, string text, byte[] voice)> Events = new();
        private readonly SemaphoreSlim sendGate = new(1, 1);
        private readonly ClientWebSocket socket = new();
        private readonly CancellationTokenSource lifetime = new();

        internal ShipSocket(Uri address)
        {
            // The task is not awaited; its finally block still queues Disconnected even for
            // exceptions outside the catch filter.
            _ = Receive(address);
        }

        private async Task Receive(Uri address)
        {
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // Connecting fails after 8 s, or sooner if the socket is disposed.
                deadline.CancelAfter(TimeSpan.FromSeconds(8));
                await socket.ConnectAsync(address, deadline.Token).ConfigureAwait(false);
                Events.Enqueue((Kind.Connected, null, null));
                var buffer = new byte[8 * 1024];
                using var message = new System.IO.MemoryStream();
                while (!lifetime.IsCancellationRequested)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token)
                        .ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) { break; }
                    var binary = result.MessageType == WebSocketMessageType.Binary;
                    // Limits a whole reassembled message: 1 KiB for binary and 128 KiB for text.
                    // Exceeding either ends the connection through the catch below.
                    if (message.Length + result.Count > (binary ? 1024 : 128 * 1024))
                    {
                        throw new System.IO.InvalidDataException();
                    }
                    message.Write(buffer, 0, result.Count);
                    // Fragments accumulate in message until the final one arrives.
                    if (!result.EndOfMessage) { continue; }
                    if (binary)
                    {
                        // Only 679-byte frames are accepted; other sizes, or frames
                        // for a fallen-behind consumer, are dropped rather than queued.
                        if (message.Length == VoiceWire.IncomingSize && Events.Count < 96)
                        {
                            Events.Enqueue((Kind.Voice, null, message.ToArray()));
                        }
                    }
                    else
                    {
                        // GetBuffer avoids a copy, but the buffer can be longer than the data, so
                        // decoding stops at message.Length.
                        var bytes = message.GetBuffer();
                        Events.Enqueue((Kind.Text, Encoding.UTF8.GetString(bytes, 0,
                            (int)message.Length), null));
                    }
                    // Resets the stream so it can be reused for the next message.
                    message.SetLength(0);
                }
            }
            catch (Exception ex) when (ex is WebSocketException
                || ex is OperationCanceledException || ex is System.IO.InvalidDataException
                || ex is ObjectDisposedException)
            {
            }
            finally
            {
                Events.Enqueue((Kind.Disconnected, null, null));
            }
        }

        internal Task Send(string json)
        {
            return SendFrame(Encoding.UTF8.GetBytes(json), false);
        }

        internal Task SendVoice(byte[] frame)
        {
            return SendFrame(frame, true);
        }

        private async Task SendFrame(byte[] data, bool voice)
        {
            var locked = false;
            try
            {
                if (voice)
                {
                    // A voice frame never waits: it is dropped when another send holds the gate.
                    // Text waits its turn.
                    if (!sendGate.Wait(0)) { return; }
                }
                else
                {
                    await sendGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
                }
                // Marks that the gate was taken, so finally releases it only in that case.
                locked = true;
                await socket.SendAsync(new ArraySegment<byte>(data),
                    voice ? WebSocketMessageType.Binary : WebSocketMessageType.Text,
                    true, lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException
                || ex is OperationCanceledException || ex is ObjectDisposedException
                || ex is InvalidOperationException)
            {
                // A failed send is reported like a dropped connection, so the session reconnects.
                Events.Enqueue((Kind.Disconnected, null, null));
            }
            finally
            {
                if (locked) { sendGate.Release(); }
            }
        }

        /// <summary>
        /// Cancels before disposing, so the pending ReceiveAsync or WaitAsync ends through the
        /// handled exceptions and no longer uses the socket.
        /// </summary>
        public void Dispose()
        {
            lifetime.Cancel();
            socket.Dispose();
            lifetime.Dispose();
        }
    }
}
