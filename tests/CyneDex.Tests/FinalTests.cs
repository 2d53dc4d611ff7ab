using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace CyneDex.Tests
{
    public class ShortHalvesServer : Server
    {
        public ShortHalvesServer() : base("--phase-seconds", "3", "--countdown-seconds", "1") { }
    }

    public class AiDownServer : Server
    {
        public AiDownServer() : base("--min-players", "1", "--phase-seconds", "6", "--countdown-seconds", "1", "--ai-down") { }
    }

    public class SlowAiDownServer : Server
    {
        public SlowAiDownServer() : base("--min-players", "1", "--phase-seconds", "40", "--countdown-seconds", "1", "--ai-down") { }
    }

    // Another client of the room (a second player that is not this game), speaking the wire protocol.
    sealed class Peer : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        int next;

        public Peer(string address, string name)
        {
            socket.ConnectAsync(new Uri(address), CancellationToken.None).Wait();
            Request("AUTH_DEV", new JsonObject { ["displayName"] = name });
        }

        public JsonNode Request(string type, JsonObject payload)
        {
            string id = "peer" + ++next;
            var text = new JsonObject { ["v"] = 1, ["type"] = type, ["requestId"] = id, ["payload"] = payload }.ToJsonString();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, timeout.Token).Wait();
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var message = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = socket.ReceiveAsync(buffer, timeout.Token).Result;
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage);
                var reply = JsonNode.Parse(message.ToString());
                if ((string)reply["requestId"] == id) return reply;
            }
        }

        // Joins the first joinable room (the one the game waits in).
        public void JoinFirstRoom()
        {
            var servers = Request("LIST_SERVERS", new JsonObject())["payload"]["servers"].AsArray();
            var room = servers.First(s => (bool)s["joinable"] && (int)s["players"] > 0);
            Assert.Equal("ACK", (string)Request("JOIN_ROOM", new JsonObject { ["roomId"] = (string)room["roomId"] })["type"]);
        }

        public void Dispose() => socket.Dispose();
    }

    // A10 (match HUD), A19 (final scoreboard, rematch, abandonment).
    public class FinalTests : IClassFixture<ShortHalvesServer>
    {
        readonly ShortHalvesServer server;

        public FinalTests(ShortHalvesServer server) => this.server = server;

        const string NextHalf = "[button] Jumătatea următoare\n";

        [Fact]
        public void TheSixthHalfEndsOnTheFinalScoreboardAndRevanșăStartsANewMatch()
        {
            using var game = Game.Join(server.Address, "Ana");
            game.WaitFor("Părăsește lobby-ul");
            using var bob = new Peer(server.Address, "Bob");
            bob.JoinFirstRoom();
            var screen = game.WaitFor("ÎNTREBARE · Runda 1/3 · Jumătatea 1/2");
            Assert.Contains("Echipa ta · Albastru", screen);
            Assert.Contains("Pune o întrebare pentru toți cei trei adversari.", screen);
            // Nobody asks: each half times out (QUESTION_TIMEOUT, the asking team −1), Ana asks on BLUE, Bob on RED.
            for (int half = 1; half <= 6; half++)
            {
                screen = game.WaitFor(NextHalf);
                Assert.Contains("Întrebarea nu a fost trimisă · −1 punct pentru echipă", screen);
                if (half == 2) Assert.Contains("Întrebarea nu a fost trimisă · Roșu −1 punct", screen);
                game.Do("click Jumătatea următoare");
            }
            screen = game.WaitFor("REZULTAT FINAL");
            foreach (var text in new[] { "EGALITATE", "6/6 jumătăți · 3 runde", "Albastru   -3", "Roșu   -3", "Puncte · corecte / greșite · expirări",
                "Ana\n-3 · 0/0 · 3", "Bob\n-3 · 0/0 · 3", "[button] Revanșă" })
                Assert.Contains(text, screen);
            Assert.DoesNotContain("câștigă", screen);
            Assert.Equal(4, Regex.Matches(screen, "^0 · 0/0 · 0$", RegexOptions.Multiline).Count);

            game.Do("click Revanșă");
            screen = game.WaitFor("ÎNTREBARE · Runda 1/3 · Jumătatea 1/2");
            Assert.DoesNotContain("REZULTAT FINAL", screen);
            Assert.Contains("Albastru 0 · Roșu 0", screen);
        }
    }

    // Abandonment, on a server of its own: a player whose connection stays closed leaves the room.
    public class FinalAbandonTests : IClassFixture<ShortHalvesServer>
    {
        readonly ShortHalvesServer server;

        public FinalAbandonTests(ShortHalvesServer server) => this.server = server;

        [Fact]
        public void WhenATeamsHumansAllLeaveTheOtherClientWinsByAbandonment()
        {
            using var game = Game.Join(server.Address, "Ana");
            game.WaitFor("Părăsește lobby-ul");
            using var bob = new Peer(server.Address, "Bob");
            bob.JoinFirstRoom();
            game.WaitFor("Runda 1/3");
            // Bob's connection closes with no LEAVE_ROOM, as when his game quits; the grace time passes.
            bob.Dispose();
            var screen = game.WaitFor("REZULTAT FINAL");
            Assert.Contains("YOU WIN", screen);
            Assert.Contains("Echipa albastru câștigă prin abandon.", screen);
            Assert.Contains("Ana\n", screen);
        }
    }

    // AI trouble: a half with the AI down is cancelled; DEV_RETRY_AI brings the AI answers.
    public class FinalAiTests : IClassFixture<AiDownServer>
    {
        readonly AiDownServer server;

        public FinalAiTests(AiDownServer server) => this.server = server;

        [Fact]
        public void AnAiOutageCancelsTheHalfAndRetryBringsTheAnswers()
        {
            using var game = Game.Join(server.Address, "Ana");
            game.WaitFor("PUNE ÎNTREBAREA");
            game.Do("type 2 Ce ai visat azi?");
            game.Do("press enter");
            var screen = game.WaitFor("TREI RĂSPUNSURI · Runda 1/3 · Jumătatea 1/2");
            Assert.Equal(3, Regex.Matches(screen, @"^\d · \w+ · Răspunde$", RegexOptions.Multiline).Count);
            Assert.Contains("Echipa ta · Albastru", screen);
            // Only the answering team may retry the AI.
            Assert.DoesNotContain("Reîncearcă răspunsurile AI", screen);
            screen = game.WaitFor("[button] Jumătatea următoare\n");
            Assert.Contains("Tura anulată din cauza unei probleme tehnice", screen);

            // Half 2: RED's AI asks, Ana answers beside two AI crewmates whose answers are missing.
            game.Do("click Jumătatea următoare");
            screen = game.WaitFor("[button] Reîncearcă răspunsurile AI");
            Assert.Contains("TREI RĂSPUNSURI · Runda 1/3 · Jumătatea 2/2", screen);
            Assert.Contains("Scrie răspunsul tău la terminal.", screen);
            game.Do("click Reîncearcă răspunsurile AI");
            game.Do("type 2 Cafea.");
            game.Do("press enter");
            screen = game.WaitFor(" puncte\n");
            Assert.Contains("Roșu  ", screen);
            Assert.DoesNotContain("Tura anulată", screen);
            Assert.DoesNotContain("Reîncearcă răspunsurile AI", screen);
        }
    }

    // A18: at the terminal, holding the right button turns the view; the seat labels over the three respondents
    // (drawn only where the camera sees them) are what the console shows of it.
    public class FinalLookTests : IClassFixture<SlowAiDownServer>
    {
        readonly SlowAiDownServer server;

        public FinalLookTests(SlowAiDownServer server) => this.server = server;

        static int Labels(Game game) => Regex.Matches(game.Screen(), @"^\d · \w+ · Răspunde$", RegexOptions.Multiline).Count;

        static void Turns(Game game, string move, int labels)
        {
            if (move != null) game.Do("move " + move);
            for (int i = 0; i < 30 && Labels(game) != labels; i++) game.Do("frames 6");
            Assert.Equal(labels, Labels(game));
        }

        [Fact]
        public void HoldingTheRightButtonTurnsTheSeatedViewWithinItsLimits()
        {
            using var game = Game.Join(server.Address, "Ana");
            game.WaitFor("PUNE ÎNTREBAREA");
            game.Do("type 2 Ce ai visat azi?");
            game.Do("press enter");
            game.WaitFor("TREI RĂSPUNSURI");
            Turns(game, null, 3);
            // 2118 units are 360°: a free turn would face the respondents again; the yaw stops at 68°.
            game.Do("hold rightButton");
            game.Do("frames 2");
            Turns(game, "2118 0", 0);
            game.Do("release rightButton");
            Turns(game, null, 3);
            // The pitch stops at 26° down.
            game.Do("hold rightButton");
            game.Do("frames 2");
            Turns(game, "0 -2118", 0);
            // Typing (here on the radio) lets the view go while the button is still held.
            game.Screen();
            game.Do("type 1 salut");
            Turns(game, null, 3);
            game.Do("release rightButton");
        }
    }
}
