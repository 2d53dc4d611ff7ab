/*
 * Drives the game through a Relay placed between it and a server fixture to check how the session
 * recovers from dropped connections and handles ERROR answers. Each test points the game at a
 * Relay, which logs every text request together with its answer. A test notes the log's Count as a
 * mark, tells the relay to refuse or drop, acts in the game, then reads the exchanges since the
 * mark through Since and Field. Refuse and Drop must be called before the game action that should
 * meet them, and Release lets held reconnections through after a drop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CyneDex.Tests
{
    /// <summary>
    /// A second fixture whose options to the base Server ask for one player and short phase and
    /// countdown times, so a match can start with this game alone and its phase runs out within the
    /// test.
    /// </summary>
    public class MatchServer : Server
    {
        public MatchServer() : base("--min-players", "1", "--phase-seconds", "3", "--countdown-seconds", "1") { }
    }

    // The session's resilience: dropped connections and every ERROR ShipSession handles.
    public class SessionTests : IClassFixture<Server>, IClassFixture<MatchServer>
    {
        readonly Server server;
        readonly MatchServer matchServer;

        public SessionTests(Server server, MatchServer matchServer)
        {
            this.server = server;
            this.matchServer = matchServer;
        }

        /// <summary>
        /// Opens the game with prefs from Server.Prefs for the relay's address; unlike Game.Join,
        /// the test then clicks through sign-in itself.
        /// </summary>
        static Game Start(Relay relay) => new Game(prefs: Server.Prefs(relay.Address, "Ana"));

        [Fact]
        public void ADroppedConnectionResumesIntoTheSameRoom()
        {
            using var relay = new Relay(server.Address);
            using var game = Game.Join(relay.Address, "Ana");
            game.WaitFor("Părăsește lobby-ul");
            // The room id comes from the reply of the newest logged exchange, and the player's own
            // id from the reply of the first; both are compared again after each resume.
            string room = relay.Field(relay.Count - 1, "roomId"), self = relay.Field(0, "participantId");
            // The test expects these three requests, in this order, right after an accepted
            // RESUME.
            string[] rejoin = { "SET_LANGUAGE ACK", "SET_VOICE ACK", "SYNC ACK" };

            // A plain drop resumes at once; a drop the server has not seen yet (its side still open) is answered
            // SESSION_IN_USE, and the client resumes again. Both come back to the same room as the same player.
            foreach (var (keepServer, status, resume) in new[]
            {
                (false, "Conexiune intrerupta. Reconectare...", new[] { "RESUME ACK" }),
                (true, "Sesiunea veche se inchide. Reconectare...", new[] { "RESUME SESSION_IN_USE", "RESUME ACK" }),
            })
            {
                // Indices are counted from mark: the accepted RESUME sits at mark + resume.Length
                // - 1 and the SYNC at mark + resume.Length + 2. In the kept-server case resume has
                // two entries, so RESUME ACK is at mark + 1 and SYNC at mark + 4.
                int mark = relay.Count;
                // pass = resume.Length - 1 holds every reconnection when a single RESUME is
                // expected. In the kept-server case it lets exactly one through, so that attempt
                // meets SESSION_IN_USE. The next attempt then waits for Release, which keeps the
                // status line on screen until WaitFor has seen it.
                relay.Drop(keepServer, pass: resume.Length - 1);
                Assert.Contains($"Camera {room}", game.WaitFor(status));
                relay.Release();
                Assert.Equal(resume.Concat(rejoin), relay.Since(game, mark, resume.Length + 3));
                Assert.Equal(self, relay.Field(mark + resume.Length - 1, "participantId"));
                // The SYNC request, not its reply, must name the room the client was in before the
                // drop.
                Assert.Equal(room, relay.Field(mark + resume.Length + 2, "roomId", request: true));
                var screen = game.WaitFor("\nConectat\n");
                Assert.Contains($"Camera {room}", screen);
                Assert.Contains("[button] Părăsește lobby-ul", screen);
            }

            // An expired token: the client signs in afresh (profile again) and is back on the menu, out of the room.
            int last = relay.Count;
            // Queued before the drop so the first RESUME afterwards is refused; pass 1 admits only
            // that attempt until Release.
            relay.Refuse("RESUME", "UNAUTHENTICATED");
            relay.Drop(false, pass: 1);
            Assert.DoesNotContain("Părăsește lobby-ul", game.WaitFor("Sesiune expirata. Reautentificare..."));
            relay.Release();
            Assert.Equal(new[] { "RESUME UNAUTHENTICATED", "AUTH_DEV ACK", "SET_PROFILE ACK", "SET_LANGUAGE ACK", "SET_VOICE ACK", "LIST_SERVERS ACK" },
                relay.Since(game, last, 6));
            // The fresh sign-in at last + 1 must give a participant id different from the original
            // one.
            Assert.NotEqual(self, relay.Field(last + 1, "participantId"));
            Assert.DoesNotContain("Părăsește lobby-ul", game.WaitFor("Echipaj găsit"));
        }

        [Fact]
        public void RefusedSignInProfileOrJoinEndAsTheSessionSays()
        {
            using var relay = new Relay(server.Address);
            using var game = Start(relay);
            // A refused sign-in or profile stops the session with its message and nothing more is sent.
            foreach (var (type, code, text) in new[]
            {
                ("AUTH_DEV", "UNAUTHENTICATED", "Acces refuzat. Anulează și verifică Nickname:cod în Setări → Conexiune."),
                ("SET_PROFILE", "INVALID_PAYLOAD", "Serverul a respins numele profilului."),
                ("SET_PROFILE", "UNSUPPORTED_APPEARANCE_VERSION", "Serverul a respins aspectul personajului."),
                ("SET_PROFILE", "INVALID_APPEARANCE", "Serverul a respins aspectul personajului."),
            })
            {
                int mark = relay.Count;
                relay.Refuse(type, code);
                game.Do("click JOACĂ");
                game.WaitFor(text);
                // A refused AUTH_DEV is the only request sent. A refused SET_PROFILE comes after
                // one acknowledged AUTH_DEV, so two exchanges are awaited and the refusal is the
                // last of them.
                var sent = relay.Since(game, mark, type == "AUTH_DEV" ? 1 : 2);
                Assert.Equal($"{type} {code}", sent.Last());
                game.Do("wait 1");
                // After a one-second wait the log holds no more than those exchanges, so the
                // client sent nothing after the refusal.
                Assert.Equal(mark + sent.Length, relay.Count);
                // Escape returns to the menu, so the next case starts again from JOACĂ.
                game.Do("press escape");
                Assert.Contains("[button] JOACĂ", game.Screen());
            }

            // A refused join leaves the player on the offer, with the code shown and Accept usable again.
            game.Do("click JOACĂ");
            game.WaitFor("[button] Acceptă");
            foreach (var code in new[] { "ROOM_FULL", "ROOM_NOT_FOUND" })
            {
                int mark = relay.Count;
                // Queued just before Accept is clicked, so the relay answers that one JOIN_ROOM
                // itself and the server never sees it.
                relay.Refuse("JOIN_ROOM", code);
                game.Click("Acceptă");
                Assert.Equal(new[] { $"JOIN_ROOM {code}" }, relay.Since(game, mark, 1));
                // The code must appear on a line of its own, and the Accept button must end its
                // line without "(off)", meaning it is usable again.
                var screen = game.WaitFor(code + "\n");
                Assert.Contains("[button] Acceptă\n", screen);
                Assert.DoesNotContain("Părăsește lobby-ul", screen);
            }
        }

        [Fact]
        public void ErrorsInAMatchResyncOrLeaveTheRoom()
        {
            using var relay = new Relay(matchServer.Address);
            using var game = Game.Join(relay.Address, "Ana");
            // The question time runs out (3 s): the half is revealed and "next half" sends DEV_NEXT_TURN.
            game.WaitFor("[button] Jumătatea următoare");
            const string notice = "Timpul fazei s-a încheiat. Sincronizăm…";
            // Both codes make the client send a SYNC right after the refused DEV_NEXT_TURN. Only
            // PHASE_EXPIRED shows the notice, and in both cases the next-half button stays.
            foreach (var (code, noticeShown) in new[] { ("STALE_TURN", false), ("PHASE_EXPIRED", true) })
            {
                int mark = relay.Count;
                relay.Refuse("DEV_NEXT_TURN", code);
                game.Click("Jumătatea următoare");
                Assert.Equal(new[] { $"DEV_NEXT_TURN {code}", "SYNC ACK" }, relay.Since(game, mark, 2));
                var screen = game.Screen();
                Assert.Equal(noticeShown, screen.Contains(notice));
                Assert.Contains("[button] Jumătatea următoare", screen);
            }

            // A SYNC answered NOT_IN_ROOM drops the room: back to the menu, looking for rooms.
            int last = relay.Count;
            // Both refusals are queued together; each is used by the first request of its type, so
            // the DEV_NEXT_TURN and the SYNC it triggers are each refused once.
            relay.Refuse("DEV_NEXT_TURN", "STALE_TURN");
            relay.Refuse("SYNC", "NOT_IN_ROOM");
            game.Click("Jumătatea următoare");
            // LIST_SERVERS after NOT_IN_ROOM shows that the client left the room and went back to
            // searching.
            Assert.Equal(new[] { "DEV_NEXT_TURN STALE_TURN", "SYNC NOT_IN_ROOM", "LIST_SERVERS ACK" }, relay.Since(game, last, 3));
            Assert.DoesNotContain("Jumătatea următoare", game.WaitFor("BUN VENIT LA BORD"));
        }
    }

    // A small WebSocket peer between the game and the server stand-in: it relays both ways, logs each request
    // with its answer, answers a request itself with an ERROR when told to, and drops the game's connection.
    sealed class Relay : IDisposable
    {
        /// <summary>
        /// One game connection paired with its upstream socket. Gate serializes sends on either
        /// socket, because Up (when refusing) and Down both write to Game. KeepServer tells Run
        /// whether to leave the upstream socket open when the game side ends.
        /// </summary>
        sealed class Link { public HttpListenerContext Context; public WebSocket Game; public ClientWebSocket Server; public bool KeepServer; public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1); }
        /// <summary>
        /// One logged text request: Type and Id come from its JSON, Reply is the raw answer, and
        /// Answer is "ACK" or the ERROR code. Answer stays null until an answer arrives, and Since
        /// waits on that.
        /// </summary>
        sealed class Exchange { public string Type, Id, Request, Answer, Reply; }

        readonly HttpListener listener = new HttpListener();
        readonly Uri upstream;
        /// <summary>
        /// The lock on log also guards refusals, link, admitted, admit and the Exchange fields
        /// written from the socket loops.
        /// </summary>
        readonly List<Exchange> log = new List<Exchange>();
        readonly List<(string type, string code)> refusals = new List<(string, string)>();
        Link link;
        /// <summary>
        /// admitted counts connections let through. A new connection waits in Run while admitted
        /// has reached admit, so int.MaxValue means no limit.
        /// </summary>
        int admitted, admit = int.MaxValue;
        public readonly string Address;

        public Relay(string upstream)
        {
            this.upstream = new Uri(upstream);
            // Binding port 0 makes the OS pick a free port. The probe is stopped and that port
            // number is reused for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Address = $"ws://127.0.0.1:{port}/ws";
            // The accept loop runs in the background for the relay's lifetime; Dispose ends it by
            // closing the listener.
            _ = Accept();
        }

        public int Count { get { lock (log) return log.Count; } }

        // The next request of that type gets ERROR {code} from here instead of reaching the server.
        public void Refuse(string type, string code) { lock (log) refusals.Add((type, code)); }

        // Drops the game's connection (with keepServer the relay's connection to the server stays open); the game's
        // new connections after the next `pass` wait for Release.
        public void Drop(bool keepServer, int pass)
        {
            Link current;
            // For example, with admitted 3 and pass 1, admit becomes 4: the next connection is let
            // through, and any after it wait in Run until Release.
            lock (log) { current = link; admit = admitted + pass; }
            // Set before the aborts so that Run, when Up ends, leaves the upstream socket open and
            // the server still holds the old session.
            current.KeepServer = keepServer;
            current.Game.Abort();
            current.Context.Response.Abort();
            if (!keepServer) current.Server.Abort();
        }

        public void Release() { lock (log) admit = int.MaxValue; }

        // Runs the game until the count requests from mark are answered; returns them as "TYPE ANSWER".
        public string[] Since(Game game, int mark, int count)
        {
            // The 30-second deadline keeps a missing answer from hanging the test. The partial
            // list is returned, and an unanswered entry reads as "TYPE " with nothing after it.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                lock (log)
                {
                    var part = log.Skip(mark).Take(count).ToArray();
                    if (part.Length == count && part.All(e => e.Answer != null) || DateTime.UtcNow > deadline)
                        return part.Select(e => $"{e.Type} {e.Answer}").ToArray();
                }
                // Called outside the lock, so the game keeps running while the socket loops log
                // requests and fill in answers.
                game.Do("wait 0.2");
            }
        }

        // A payload field of the index-th exchange's reply (or request).
        public string Field(int index, string name, bool request = false)
        {
            string json;
            lock (log) json = request ? log[index].Request : log[index].Reply;
            // Returns null when the exchange has no JSON yet or its payload lacks the field; a
            // string value comes back unquoted through JsonElement.ToString.
            return json != null && JsonDocument.Parse(json).RootElement.GetProperty("payload").TryGetProperty(name, out var value) ? value.ToString() : null;
        }

        async Task Accept()
        {
            while (listener.IsListening)
            {
                // Each connection is handled without awaiting, so a reconnection can be accepted
                // while the previous link is still closing.
                try { _ = Run(await listener.GetContextAsync()); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
            }
        }

        async Task Run(HttpListenerContext context)
        {
            while (true)
            {
                // The admission check runs under the lock; a held connection polls every 50 ms
                // until Drop's limit is raised or Release lifts it.
                lock (log) if (admitted < admit) { admitted++; break; }
                await Task.Delay(50);
            }
            var current = new Link { Context = context, Game = (await context.AcceptWebSocketAsync(null)).WebSocket, Server = new ClientWebSocket() };
            // The newest connection becomes the one that Drop and Dispose act on.
            lock (log) link = current;
            try { await current.Server.ConnectAsync(upstream, CancellationToken.None); }
            catch (WebSocketException) { current.Game.Abort(); return; }
            var down = Down(current);
            // Up runs until the game side ends. The upstream socket is then aborted unless Drop
            // kept it, which in turn ends Down.
            await Up(current);
            if (!current.KeepServer) current.Server.Abort();
            await down;
        }

        async Task Up(Link current)
        {
            while (await Receive(current.Game) is (byte[] data, bool binary))
            {
                string refusal = null;
                if (!binary)
                {
                    var root = JsonDocument.Parse(data).RootElement;
                    var exchange = new Exchange { Type = root.GetProperty("type").GetString(), Id = root.GetProperty("requestId").GetString(), Request = Encoding.UTF8.GetString(data) };
                    lock (log)
                    {
                        log.Add(exchange);
                        // Only the first queued refusal of this type is used and then removed, so
                        // queuing two of one type refuses the next two such requests.
                        int index = refusals.FindIndex(r => r.type == exchange.Type);
                        if (index >= 0) { refusal = refusals[index].code; refusals.RemoveAt(index); }
                    }
                    if (refusal != null)
                    {
                        // A minimal ERROR envelope that echoes the request id, so the client can
                        // pair it with its request; the request is not forwarded upstream.
                        var reply = $"{{\"v\":1,\"type\":\"ERROR\",\"requestId\":\"{exchange.Id}\",\"payload\":{{\"code\":\"{refusal}\"}}}}";
                        lock (log) { exchange.Reply = reply; exchange.Answer = refusal; }
                        await Send(current, current.Game, Encoding.UTF8.GetBytes(reply), false);
                        continue;
                    }
                }
                // Binary frames and requests that were not refused go upstream; a failed send ends
                // the loop.
                if (!await Send(current, current.Server, data, binary)) return;
            }
        }

        async Task Down(Link current)
        {
            while (await Receive(current.Server) is (byte[] data, bool binary))
            {
                if (!binary)
                {
                    var root = JsonDocument.Parse(data).RootElement;
                    string id = root.TryGetProperty("requestId", out var r) ? r.GetString() : null;
                    lock (log)
                    {
                        // If a request id repeats, for example across reconnections, the reply is
                        // paired with the newest request that has it.
                        var exchange = log.LastOrDefault(e => e.Id == id);
                        if (exchange != null)
                        {
                            exchange.Reply = Encoding.UTF8.GetString(data);
                            // Any reply that is not ACK is read as an error carrying payload.code.
                            exchange.Answer = root.GetProperty("type").GetString() == "ACK" ? "ACK" : root.GetProperty("payload").GetProperty("code").GetString();
                        }
                    }
                }
                await Send(current, current.Game, data, binary);
            }
            // When the server side ends, the game's socket is aborted too, so the client sees the
            // drop.
            current.Game.Abort();
        }

        static async Task<(byte[], bool)?> Receive(WebSocket socket)
        {
            // Fragments are gathered until EndOfMessage. A Close frame or any exception returns
            // null, which ends the calling loop.
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return (message.ToArray(), result.MessageType == WebSocketMessageType.Binary);
                }
            }
            catch (Exception) { return null; }
        }

        static async Task<bool> Send(Link current, WebSocket socket, byte[] data, bool binary)
        {
            // One send at a time per link, as a WebSocket accepts only one outstanding send.
            await current.Gate.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(data), binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, CancellationToken.None);
                return true;
            }
            catch (Exception) { return false; }
            finally { current.Gate.Release(); }
        }

        /// <summary>
        /// Closing the listener makes GetContextAsync throw, which ends Accept; then the current
        /// link's sockets are aborted.
        /// </summary>
        public void Dispose()
        {
            listener.Close();
            Link current;
            lock (log) current = link;
            current?.Game.Abort();
            current?.Server.Abort();
        }
    }
}
