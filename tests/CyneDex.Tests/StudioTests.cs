/*
 * Runs the game in its studio scenes, chosen by the argument to Game, and checks each scene's
 * screens as keys and clicks step through it. Number keys jump between a scene's steps. The
 * transcript holds the scene's log lines. F9 writes a PNG, which Png finds under the data folder's
 * Screenshots directory.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CyneDex.Tests
{
    public class StudioTests
    {
        const string Question = "Ce ai face dacă ai avea o zi liberă pe Pământ?";

        /// <summary>
        /// Requires exactly one PNG with this prefix in the folder, checks its first four bytes
        /// against the PNG signature, and returns its path.
        /// </summary>
        static string Png(Game game, string folder, string prefix)
        {
            var files = Directory.GetFiles(Path.Combine(game.Data, "Screenshots", folder), prefix + "*.png");
            Assert.Single(files);
            var bytes = File.ReadAllBytes(files[0]);
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, bytes.Take(4));
            return files[0];
        }

        [Fact]
        public void HowToPlayStepsThroughDraftBallotRevealAndFinalBoard()
        {
            using var game = new Game("HowToPlay");
            var screen = game.WaitFor(Question);
            Assert.Contains("PUNE ÎNTREBAREA", screen);
            Assert.Contains("{#1 " + Question + "} (off)", screen);
            Assert.Contains("[log] How to play studio: keys 1–5", game.Transcript);

            // Step 2 is the ballot: the confirm button stays off at 0/3 until a choice has been
            // clicked for each of the three rows.
            game.Do("press digit2");
            screen = game.Screen();
            Assert.Contains("[button] CONFIRMĂ (0/3) (off)", screen);
            Assert.Contains("Primul lucru? Un duș lung.", screen);
            game.Do("click AI");
            game.Do("click OM #2");
            game.Do("click AI #2");
            Assert.Contains("clicked", game.Do("click CONFIRMĂ (3/3)"));
            screen = game.Screen();
            Assert.Contains("BULETIN ÎNREGISTRAT", screen);
            // After confirming, the first row's buttons are off and the chosen one carries the
            // check mark.
            Assert.Matches(@"Crew A7F2\n[^\n]*\n\[button\] OM \(off\)\n\[button\] ✓ AI \(off\)", screen.Replace("\r", ""));

            game.Do("press digit4");
            screen = game.WaitFor("Flint", 15);
            // In step 4 the reveal lists each name followed by OM or AI, in this order.
            Assert.Contains("Alex\nOM\nNova\nAI\nFlint\nAI", screen.Replace("\r", ""));

            game.Do("press digit5");
            screen = game.Screen();
            Assert.Contains("REZULTAT FINAL", screen);
            Assert.Contains("[button] Revanșă (off)", screen);
            // The final board leaves the revealed names out.
            Assert.DoesNotContain("Flint", screen);
            Assert.Contains("Guide photo requested:", game.Do("press f9"));
            Png(game, "HowToPlay", "step-5-");
        }

        [Fact]
        public void TimedRoundExpiredQuestionReshufflesThenVoteReveals()
        {
            using var game = new Game("TimedRound");
            var screen = game.WaitFor("[button] Răspuns + timer");
            foreach (var text in new[] { "[button] Om absent", "[button] Vot", "[button] Întrebare", "[button] SYNC", "[button] Reset", "CONFIRMĂ · 0/3" })
                Assert.Contains(text, screen);

            game.Do("press digit2");
            Assert.Contains("Pune întrebarea  ·  12s", game.Screen());
            // Letting the 12-second question time run out shows the penalty notice, then a
            // reshuffled half with a fresh answer timer in the teens of seconds.
            game.WaitFor("Întrebarea nu a fost trimisă · Albastru −1 punct (simulare)", 16);
            screen = game.WaitFor("Jumătate nouă · remapare simulată", 8);
            Assert.Matches(@"Răspunde  ·  1\ds", screen);
            Assert.Contains("E RÂNDUL TĂU SĂ RĂSPUNZI", screen);

            game.Do("click Vot");
            game.Do("click OM");
            game.Do("click AI #2");
            game.Do("click AI #2");
            Assert.Contains("clicked", game.Do("click CONFIRMĂ · 3/3"));
            screen = game.WaitFor("Flint", 15);
            Assert.Contains("Reveal de probă", screen);
            Assert.Contains("Alex\nOM\nNova\nAI\nFlint\nAI", screen.Replace("\r", ""));
        }

        // Digits stay in the draft while typing; SYNC keeps the deadline; an absent human drops off the ballot,
        // is shown early and keeps the timeout tag in the reveal.
        [Fact]
        public void TimedRoundTypingSyncAndAbsentHuman()
        {
            using var game = new Game("TimedRound");
            game.WaitFor("[button] Răspuns + timer");
            game.Do("click Răspuns + timer");
            game.Do("type 1 La mare");
            // digit7 pressed while typing goes into the draft instead of switching steps, so the
            // answer screen stays.
            game.Do("press digit7");
            Assert.Contains("E RÂNDUL TĂU SĂ RĂSPUNZI", game.Screen());
            game.Do("press enter");
            Assert.Contains("Răspunsul tău a fost trimis.", game.Screen());

            game.Do("click Om absent");
            game.Do("wait 3");
            game.Do("press digit4");
            var screen = game.Screen();
            Assert.Contains("SYNC simulat · termenul", screen);
            // After a 3-second wait, SYNC must not restart the answer timer. A value from 4 to 9
            // seconds shows that the deadline kept counting down.
            Assert.InRange(int.Parse(Regex.Match(screen, @"Răspunde  ·  (\d+)s").Groups[1].Value), 4, 9);

            screen = game.WaitFor("CONFIRMĂ · 0/2", 12);
            Assert.Contains("Alex\nNu a răspuns\nTimp expirat · −1 punct personal", screen.Replace("\r", ""));
            // The absent human has no row on the ballot, which now needs only two votes.
            Assert.DoesNotContain("1 · Crew A7F2", screen);
            game.Do("click OM");
            game.Do("click AI #2");
            Assert.Contains("clicked", game.Do("click CONFIRMĂ · 2/2"));
            screen = game.WaitFor("Flint", 15);
            Assert.Contains("Alex\nTimp expirat · −1 punct personal\nNova\nAI\nFlint\nAI", screen.Replace("\r", ""));
        }

        [Fact]
        public void PhotoStudioChangesLookAndSavesPng()
        {
            using var game = new Game("PhotoStudio");
            // Lets two frames run before the scene's log is checked.
            game.Do("frames 2");
            Assert.Contains("[log] Photo studio: 1/2/3 change look, Space freezes dance, F9 saves a clean PNG in Screenshots/Web.", game.Transcript);
            Assert.DoesNotContain("could not load the Space Buddy dance", game.Transcript);
            game.Do("press digit2");
            game.Do("press space");
            var output = game.Do("press f9");
            var path = Png(game, "Web", "astronaut-2-");
            Assert.Contains("[log] Photo requested: " + path, output);
            game.Do("press digit3");
            Assert.Contains("Screenshots/Web/astronaut-3-", game.Do("press f9"));
            Assert.DoesNotContain("[exception]", game.Transcript);
        }
    }
}
