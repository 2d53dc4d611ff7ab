/*
 * Plays one match across four tests that share it, half by half, with two scripted clients on a
 * server that holds AI answers. The orderer runs the tests by name, so A_ to D_ run in turn and
 * each picks up the screens the previous test left behind. The fixture starts the server and joins
 * both players. Each test waits for its first screen before acting, and ends on the screen the
 * next test expects. The helpers read countdowns from the screen text, count literal text, and
 * send a question and wait until it reaches the respondent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace CyneDex.Tests
{
    // Runs a class's tests in the order of their names (MatchTests carry one match on, half by half).
    public sealed class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Ordinal order sorts by code point, so the A_ to D_ prefixes decide the sequence
        /// regardless of culture.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    // Short phases, AI answers held until DEV_RETRY_AI; Ana (BLUE, joined first) and Bob (RED) brought into its match.
    public sealed class MatchFixture : IDisposable
    {
        sealed class MatchServer : Server
        {
            public MatchServer() : base("--min-players", "2", "--countdown-seconds", "1", "--phase-seconds", "6", "--ai-down") { }
        }

        readonly Server server = new MatchServer();
        internal readonly Game Ana, Bob;

        public MatchFixture()
        {
            Ana = Game.Join(server.Address, "Ana");
            // Bob's join starts only after Ana reaches the lobby, which keeps the join order, and
            // so the team order, fixed; with two minimum players, Bob's arrival starts the
            // countdown.
            Ana.WaitFor("Părăsește lobby-ul");
            Bob = Game.Join(server.Address, "Bob");
        }

        /// <summary>
        /// The two clients are disposed before the server.
        /// </summary>
        public void Dispose()
        {
            Ana.Dispose();
            Bob.Dispose();
            server.Dispose();
        }
    }

    [TestCaseOrderer("CyneDex.Tests.ByName", "CyneDex.Tests")]
    public class MatchTests : IClassFixture<MatchFixture>
    {
        readonly Game ana, bob;

        /// <summary>
        /// xUnit builds a new MatchTests for each test, but the fixture is shared, so every test
        /// drives the same two Game objects and the same running match.
        /// </summary>
        public MatchTests(MatchFixture match)
        {
            ana = match.Ana;
            bob = match.Bob;
        }

        /// <summary>
        /// The pattern must hold one capture group of digits: "ÎNTREBARE · 05s" with @"ÎNTREBARE ·
        /// (\d\d)s" returns 5. A missing match fails with the whole screen in the message.
        /// </summary>
        static int Seconds(string screen, string pattern)
        {
            var found = Regex.Match(screen, pattern);
            Assert.True(found.Success, $"No '{pattern}' on the screen:\n{screen}");
            return int.Parse(found.Groups[1].Value);
        }

        /// <summary>
        /// Escaping makes brackets such as "[button]" match literally; matches are counted without
        /// overlap.
        /// </summary>
        static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

        /// <summary>
        /// Types into input #2 and presses Enter, then blocks until the respondent's answer prompt
        /// shows the same question.
        /// </summary>
        static void Ask(Game asker, Game respondent, string question)
        {
            Assert.Contains("typed", asker.Do("type 2 " + question));
            asker.Do("press enter");
            Assert.Contains(question, respondent.WaitFor("E RÂNDUL TĂU SĂ RĂSPUNZI"));
        }

        // Half 1: BLUE's questioner Ana lets the time run out. Half 2: RED's Bob asks with Enter.
        [Fact]
        public void A_QuestionerAsksAtTheTerminalBeforeTheCountdownEnds()
        {
            var screen = ana.WaitFor("PUNE ÎNTREBAREA");
            Assert.Contains("ÎNTREBARE · Runda 1/3 · Jumătatea 1/2", screen);
            Assert.Contains("BLUE întreabă echipa adversă.", screen);
            Assert.Contains("[button] TRIMITE · ENTER (off)", screen);
            // The terminal and the banner show the same countdown; they may differ by one second,
            // and the value stays within the six-second phase.
            int terminal = Seconds(screen, @"ÎNTREBARE · (\d\d)s"), banner = Seconds(screen, @"Pune întrebarea  ·  (\d\d)s");
            Assert.InRange(terminal, 1, 6);
            Assert.InRange(Math.Abs(terminal - banner), 0, 1);
            var waiting = bob.Screen();
            Assert.Contains("Echipa Albastru pregătește întrebarea.", waiting);
            Assert.DoesNotContain("PUNE ÎNTREBAREA", waiting);
            // The last five seconds pulse only at the seat that must act.
            ana.WaitFor("! ÎNTREBARE · 0");
            Assert.DoesNotContain("! ÎNTREBARE", bob.Screen());
            // Nobody asked, so BLUE loses a point; the banner uses "−" while the score line uses
            // "-".
            Assert.Contains("Albastru -1 · Roșu 0", ana.WaitFor("Întrebarea nu a fost trimisă · Albastru −1 punct"));
            Assert.Contains("Întrebarea nu a fost trimisă · Albastru −1 punct", bob.WaitFor("Albastru -1 · Roșu 0"));
            Assert.Contains("clicked", ana.Do("click Jumătatea următoare"));

            screen = bob.WaitFor("PUNE ÎNTREBAREA");
            Assert.Contains("RED întreabă echipa adversă.", screen);
            Assert.Contains("typed", bob.Do("type 2 Ce ai visat azi-noapte?"));
            // The send button turns on only once the draft is not empty.
            Assert.Contains("[button] TRIMITE · ENTER", bob.Screen());
            Assert.DoesNotContain("TRIMITE · ENTER (off)", bob.Screen());
            // Shift+Enter keeps a newline in the draft; Enter alone sends it.
            bob.Do("hold leftShift");
            bob.Do("press enter");
            bob.Do("release leftShift");
            // The draft display writes the kept newline as an escaped "\n" inside field #2.
            Assert.Contains("{#2 Ce ai visat azi-noapte?\\n}", bob.Screen());
            bob.Do("press enter");
            Assert.Contains("Ce ai visat azi-noapte?", ana.WaitFor("E RÂNDUL TĂU SĂ RĂSPUNZI"));
        }

        // Half 2: Ana answers while the AI is down, then brings the AI answers; half 3: Bob stays silent.
        [Fact]
        public void B_RespondentsAnswerAndASilentHumanIsRevealedEarly()
        {
            var screen = ana.WaitFor("Scrie răspunsul tău la terminal.");
            Assert.Contains("E RÂNDUL TĂU SĂ RĂSPUNZI", screen);
            Assert.InRange(Seconds(screen, @"RĂSPUNS · (\d\d)s"), 1, 6);
            Assert.InRange(Seconds(screen, @"Răspunde  ·  (\d\d)s"), 1, 6);
            Assert.Contains("typed", ana.Do("type 2 Am visat că zburam."));
            ana.Do("press enter");
            // Sending the answer alone does not end the phase: the server is started with AI
            // answers held, so the half waits until the retry below brings them.
            Assert.Contains("Răspuns trimis. Așteptăm răspunsurile…", ana.WaitFor("Răspunsul tău a fost trimis."));
            Assert.Contains("clicked", ana.Do("click Reîncearcă răspunsurile AI"));
            screen = bob.WaitFor("CONFIRMĂ · 0/3");
            Assert.Contains("Am visat că zburam.", screen);
            for (int i = 0; i < 3; i++) Assert.Contains("clicked", bob.Do("click OM"));
            // Bob marks all three respondents OM and confirms; RED's result line then shows −1.
            bob.Do("click CONFIRMĂ · 3/3");
            bob.WaitFor("Roșu  -1 puncte");
            Assert.Contains("clicked", bob.Do("click Jumătatea următoare"));

            ana.WaitFor("PUNE ÎNTREBAREA");
            Ask(ana, bob, "Unde ai crescut?");
            // Bob never answers, so his card times out and only two respondents remain to vote on,
            // hence 0/2.
            screen = ana.WaitFor("Nu a răspuns");
            Assert.Contains("Timp expirat · −1 punct personal", screen);
            Assert.Contains("CONFIRMĂ · 0/2 (off)", screen);
            // The helmet opens and its name tag tells of the timeout, besides the card.
            Assert.Contains("Bob\nTimp expirat · −1 punct personal", ana.WaitFor("Bob\nTimp expirat"));
            Assert.Contains("Echipa adversă votează…", bob.WaitFor("Bob\nTimp expirat"));
        }

        // Half 3: Ana votes on the two eligible respondents.
        [Fact]
        public void C_AskingHumanVotesOnceOnTheHolograms()
        {
            var screen = ana.WaitFor("CONFIRMĂ · 0/2 (off)");
            Assert.Contains("Unde ai crescut?", screen);
            Assert.Equal(2, Count(screen, "[button] OM\n"));
            var other = bob.Screen();
            Assert.Contains("Echipa adversă votează…", other);
            Assert.Contains("[button] OM (off)", other);
            // "#2" picks the second button labelled AI; the check below proves the first card
            // still shows a plain AI button before the checked one.
            Assert.Contains("clicked", ana.Do("click AI #2"));
            screen = ana.Screen();
            Assert.Contains("[button] CONFIRMĂ · 1/2 (off)", screen);
            Assert.True(screen.IndexOf("[button] AI\n") < screen.IndexOf("✓ AI"), "AI #2 chose the first card:\n" + screen);
            // With the second card chosen, this click lands on the only AI button still unchecked,
            // the first card's.
            Assert.Contains("clicked", ana.Do("click AI"));
            screen = ana.Screen();
            Assert.Equal(2, Count(screen, "✓ AI"));
            Assert.Contains("[button] CONFIRMĂ · 2/2\n", screen);
            Assert.Contains("clicked", ana.Do("click CONFIRMĂ · 2/2"));
            // Once confirmed, the ballot has no confirm button left.
            Assert.Contains("no button", ana.Do("click CONFIRMĂ · 2/2"));
            ana.WaitFor("Se deschid vizierele…");
        }

        // Half 3's reveal, then DEV_NEXT_TURN with the blackout, and halves 4 to 6 played through.
        [Fact]
        public void D_RevealScoresTheHalfAndTheNextHalfReshufflesToTheSixth()
        {
            // BLUE's correct votes move it from −1 to +1, and both respondents show as AI once
            // revealed.
            var screen = ana.WaitFor("Albastru  +2 puncte");
            Assert.Contains("Albastru +1 · Roșu -1", screen);
            Assert.Contains("Lyra\nAI", screen);
            Assert.Contains("Vega\nAI", screen);
            Assert.Contains("Albastru  +2 puncte", bob.WaitFor("Albastru +1 · Roșu -1"));
            Assert.Contains("clicked", ana.Do("click Jumătatea următoare"));
            // The blackout hides the match panel before the next half shows.
            bool dark = false;
            // Polls at most 600 screens; any screen lacking both the next-half button and a round
            // title counts as the blackout.
            for (int frame = 0; !(screen = ana.Screen()).Contains("Jumătatea 2/2"); frame++)
            {
                Assert.True(frame < 600, "The next half never showed:\n" + screen);
                dark |= !screen.Contains("Jumătatea următoare") && !screen.Contains("Runda");
            }
            Assert.True(dark, "No blackout before the next half");
            Assert.True(screen.Contains("Runda 2/3 · Jumătatea 2/2"), screen);

            // Halves 4 to 6 alternate: RED's Bob asks in each second half, BLUE's Ana in the first
            // half.
            var halves = new[] { (bob, ana, "Runda 2/3 · Jumătatea 2/2"), (ana, bob, "Runda 3/3 · Jumătatea 1/2"), (bob, ana, "Runda 3/3 · Jumătatea 2/2") };
            foreach (var (asker, respondent, title) in halves)
            {
                Assert.Contains("PUNE ÎNTREBAREA", asker.WaitFor(title));
                Ask(asker, respondent, "Ce culoare are cerul?");
                respondent.Do("type 2 Albastru.");
                respondent.Do("press enter");
                asker.WaitFor("CONFIRMĂ · 0/3");
                for (int i = 0; i < 3; i++) asker.Do("click OM");
                asker.Do("click CONFIRMĂ · 3/3");
                // As in half 2, three OM votes end the half on a −1 result line.
                asker.WaitFor(" -1 puncte");
                Assert.Contains("clicked", asker.Do("click Jumătatea următoare"));
            }
            Assert.Contains("6/6 jumătăți", ana.WaitFor("REZULTAT FINAL"));
        }
    }
}
