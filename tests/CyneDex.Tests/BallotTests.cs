using System.Text.RegularExpressions;
using Xunit;

namespace CyneDex.Tests
{
    public class ThreePlayerServer : Server
    {
        public ThreePlayerServer() : base("--min-players", "3", "--countdown-seconds", "1", "--phase-seconds", "20") { }
    }

    // A11 with two human voters on the asking team; the room search while the only room is in a match.
    public class BallotTests : IClassFixture<ThreePlayerServer>
    {
        readonly ThreePlayerServer server;

        public BallotTests(ThreePlayerServer server) => this.server = server;

        [Fact]
        public void EachVoterConfirmsOwnBallotAndALateSearchWaitsForTheLobby()
        {
            // Humans alternate BLUE/RED in join order: Ana and Cid on BLUE, Bob on RED.
            using var ana = Game.Join(server.Address, "Ana");
            ana.WaitFor("Părăsește lobby-ul");
            using var bob = Game.Join(server.Address, "Bob");
            bob.WaitFor("Părăsește lobby-ul");
            using var cid = Game.Join(server.Address, "Cid");
            using var dan = new Game(prefs: server.Prefs("Dan"));
            var asker = Regex.Match(ana.WaitFor("Runda 1/3"), @"\d · (Ana|Cid) · Întreabă").Groups[1].Value == "Ana" ? ana : cid;
            var other = asker == ana ? cid : ana;
            asker.WaitFor("PUNE ÎNTREBAREA");
            Assert.Contains("typed", asker.Do("type 2 Ce ai visat?"));
            asker.Do("press enter");
            bob.WaitFor("E RÂNDUL TĂU SĂ RĂSPUNZI");
            bob.Do("type 2 Pisici.");
            bob.Do("press enter");

            // Each voter has a ballot of their own; one confirming sends one CAST_VOTE and locks only that ballot.
            Assert.Contains("Pisici.", other.WaitFor("CONFIRMĂ · 0/3 (off)"));
            asker.WaitFor("CONFIRMĂ · 0/3 (off)");
            for (int i = 0; i < 3; i++) Assert.Contains("clicked", asker.Do("click OM"));
            Assert.Contains("clicked", asker.Do("click CONFIRMĂ · 3/3"));
            Assert.Contains("no button", asker.Do("click CONFIRMĂ · 3/3"));
            Assert.Contains("[button] ✓ OM (off)", asker.WaitFor("[button] BULETIN ÎNREGISTRAT (off)"));
            var screen = other.Screen();
            Assert.Contains("[button] CONFIRMĂ · 0/3 (off)", screen);
            Assert.DoesNotContain("BULETIN ÎNREGISTRAT", screen);
            Assert.DoesNotContain("✓ OM", screen);

            // The server's only room is in the match: a fourth player's search waits for its lobby.
            dan.Do("click JOACĂ");
            dan.WaitFor("Camera 100001 este în meci. Așteptăm lobby-ul.");
            Assert.Contains("[button] CONFIRMĂ · 0/3 (off)", other.Screen());

            for (int i = 0; i < 3; i++) other.Do("click AI");
            Assert.Contains("clicked", other.Do("click CONFIRMĂ · 3/3"));
            asker.WaitFor("Se deschid vizierele…");
        }
    }
}
