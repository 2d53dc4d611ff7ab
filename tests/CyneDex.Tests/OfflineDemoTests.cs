using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CyneDex.Tests
{
    public class OfflineDemoTests
    {
        // The offline demo, once the asking terminal takes the question.
        static Game StartDemo()
        {
            var game = new Game();
            Assert.Contains("clicked", game.Do("click Demo offline"));
            game.WaitFor("PUNE ÎNTREBAREA");
            return game;
        }

        static bool Enabled(string screen, string caption) => screen.Split('\n').Any(line => line.TrimEnd() == "[button] " + caption);

        // The confirm caption carries the vote clock's seconds, so it is read from the screen (again if it ticked).
        static void Confirm(Game game)
        {
            for (int i = 0; i < 5; i++)
            {
                var caption = Regex.Match(game.Screen(), @"\[button\] (CONFIRMĂ · 3/3[^\r\n]*)").Groups[1].Value;
                if (game.Do("click " + caption).Contains(": clicked")) return;
            }
            Assert.Fail("The complete ballot could not be confirmed.");
        }

        // Asks, answers and waits until the three cards (framed by the camera) take votes; returns that screen.
        static string AskAndAnswer(Game game, string question, string answer)
        {
            game.Do("type 1 " + question);
            game.Do("press enter");
            Assert.Contains(question, game.WaitFor("E RÂNDUL TĂU SĂ RĂSPUNZI"));
            game.Do("type 1 " + answer);
            game.Do("press enter");
            // The answer clock runs out before the holograms open, one card over each responder once the camera frames them.
            game.WaitFor("CONFIRMĂ · 0/3", 30);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            string screen;
            while (Regex.Matches(screen = game.Screen(), @"^\[button\] OM$", RegexOptions.Multiline).Count < 3 && DateTime.UtcNow < deadline) game.Do("wait 0.2");
            return screen;
        }

        [Fact]
        public void ATurnGoesFromQuestionToVoteRevealScoreAndTheNextHalfThenTimesOut()
        {
            using var game = StartDemo();
            // A blank question is not sent.
            game.Do("press enter");
            Assert.Contains("QUESTION · Runda 1/3 · Jumătatea 1/2", game.WaitFor("PUNE ÎNTREBAREA"));
            Assert.Contains("Dorm până la prânz.", AskAndAnswer(game, "Ce faci într-o zi liberă?", "Dorm până la prânz."));
            game.Do("click OM");
            game.Do("click OM");
            // An incomplete ballot cannot be confirmed.
            Assert.Matches(@"\[button\] CONFIRMĂ · 2/3[^\n]*\(off\)", game.Screen());
            game.Do("click OM");
            Confirm(game);
            // Only the player's answer was human: one right, two wrong gives -1 for BLUE; the reveal names all three.
            var screen = game.WaitFor("[button] Jumătatea următoare\n", 30);
            foreach (var text in new[] { "REVEAL · Runda 1/3 · Jumătatea 1/2", "Albastru · -1 puncte", "Albastru -1 · Roșu 0", "Dinu", "Nova", "Flint" })
                Assert.Contains(text, screen);
            game.Do("click Vezi tabela de probă");
            screen = game.Screen();
            Assert.Contains("REZULTAT FINAL", screen);
            Assert.Contains("Radu\n-1 · 1/2 · 0", screen);
            game.Do("click Înapoi la demo");
            Assert.DoesNotContain("REZULTAT FINAL", game.Screen());
            game.Do("click Jumătatea următoare");
            // After the blackout RED asks, and the score stays.
            screen = game.WaitFor("RED întreabă echipa adversă.");
            Assert.Contains("QUESTION · Runda 1/3 · Jumătatea 2/2", screen);
            Assert.Contains("Albastru -1 · Roșu 0", screen);
            // Nobody writes: the clock runs out and the terminal says so.
            Assert.DoesNotContain("{#1", game.WaitFor("Timp expirat · simulare vizuală.", 25));
        }

        [Fact]
        public void SixHalvesEndOnTheFinalBoardAndRevanșăStartsOver()
        {
            using var game = StartDemo();
            for (int half = 1; half <= 6; half++)
            {
                if (half > 1) { game.Do("click Jumătatea următoare"); game.WaitFor("PUNE ÎNTREBAREA"); }
                AskAndAnswer(game, "Întrebarea " + half, "Răspunsul " + half);
                for (int vote = 0; vote < 3; vote++) game.Do("click OM");
                Confirm(game);
                if (half < 6) game.WaitFor("[button] Jumătatea următoare\n", 30);
            }
            // Each half the askers got -1, so both crews end on -3.
            var screen = game.WaitFor("REZULTAT FINAL", 30);
            foreach (var text in new[] { "EGALITATE", "6/6 jumătăți", "[button] Revanșă" })
                Assert.Contains(text, screen);
            game.Do("click Revanșă");
            screen = game.WaitFor("PUNE ÎNTREBAREA");
            Assert.Contains("QUESTION · Runda 1/3 · Jumătatea 1/2", screen);
            Assert.Contains("Albastru 0 · Roșu 0", screen);
        }

        [Fact]
        public void CameraButtonsAndTheCrewPresentationWorkOnceTheTurnStops()
        {
            using var game = StartDemo();
            var screen = game.Screen();
            Assert.Contains("[button] Cadru general (off)", screen);
            Assert.DoesNotContain("Viziera: HUMAN", screen);
            game.Do("click Prezentare echipaj");
            screen = game.Screen();
            foreach (var caption in new[] { "Cadru general", "Urmatorul astronaut", "Blackout demo", "Camera lenta: ON", "Viziera: HUMAN", "Viziera: AI",
                "Inchide viziera", "Nervos", "Mainile sus", "Salut", "AI: i-a pacalit", "Masculin: a castigat", "Feminin: a castigat",
                "AI: a fost prins", "Masculin: a pierdut", "Feminin: a pierdut", "<", ">", "CONTINUA DEMONSTRATIA" })
                Assert.True(Enabled(screen, caption), caption);
            Assert.Contains("Expresie: Auto", screen);
            game.Do("click Blackout demo");
            Assert.Contains("[button] Blackout demo (off)", game.Screen());
            game.WaitFor("[button] Blackout demo\n", 10);
            game.Do("click Camera lenta: ON");
            Assert.True(Enabled(game.Screen(), "Camera lenta: OFF"));
            foreach (var caption in new[] { "Cadru general", "Urmatorul astronaut", "Nervos", "Mainile sus", "Salut" })
                Assert.Contains(": clicked", game.Do("click " + caption));
            // The face selector wraps both ways through "Auto" and the 20 faces; the human previews then wear the chosen face.
            game.Do("click >");
            Assert.Contains("Neutru", game.Screen());
            game.Do("click <");
            game.Do("click <");
            Assert.Contains("Scoate limba", game.Screen());
            // Each preview opens the visor of the seat in focus and names it (the next one clears the tag first); the
            // six reaction previews differ only by AI/male/female and won/lost.
            foreach (var (caption, name) in new[] { ("Viziera: HUMAN", "Alex"), ("Viziera: AI", "Nova"), ("Feminin: a castigat", "Mara"), ("Masculin: a pierdut", "Alex") })
            {
                Assert.Contains(": clicked", game.Do("click " + caption));
                game.WaitFor(name + "\n");
                game.WaitFor("[button] Inchide viziera\n");
            }
            game.Do("click Inchide viziera");
            Assert.DoesNotContain("Alex", game.WaitFor("[button] >\n"));
            Assert.DoesNotContain("[exception]", game.Transcript);
            Assert.DoesNotContain("[warning]", game.Transcript);
        }

        [Fact]
        public void TheTerminalsContinueButtonTakesTheDemoUpAgain()
        {
            using var game = StartDemo();
            game.Do("click Prezentare echipaj");
            Assert.Contains("PREGATIT", game.Screen());
            Assert.Contains(": clicked", game.Do("click CONTINUA DEMONSTRATIA"));
            var screen = game.WaitFor("PUNE ÎNTREBAREA");
            Assert.Contains("QUESTION · Runda 1/3 · Jumătatea 1/2", screen);
            Assert.Contains("[button] Cadru general (off)", screen);
            Assert.DoesNotContain("Viziera: HUMAN", screen);
        }
    }
}
