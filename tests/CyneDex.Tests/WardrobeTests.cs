using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace CyneDex.Tests
{
    public class WardrobeTests
    {
        const string Failed = "Opțiunea nu a putut fi afișată.";

        // Clicks the K-th enabled "›" (Față 1, Piele 2, Freză 3, Culoare 4, Ochelari 5, Pălărie 6, Mască 7 while all are on).
        static string Next(Game game, int k)
        {
            Assert.Contains(": clicked", game.Do("click › #" + k));
            return game.Screen();
        }

        // What a choice row shows, with " (off)" when its arrows are off.
        static string Row(string screen, string label)
        {
            var lines = screen.Split('\n');
            int i = Array.IndexOf(lines, label);
            return lines[i + 2] + (lines[i + 1].EndsWith("(off)") ? " (off)" : "");
        }

        [Fact]
        public void EveryChoiceShowsAndTheSavedLookComesBackAtTheNextStart()
        {
            string data;
            using (var game = new Game())
            {
                data = game.Data;
                game.Do("click PERSONAJ");
                var screen = game.Screen();
                foreach (var text in new[] { "Personaj", "VESTIARUL ECHIPAJULUI", "[button] Salvează personajul\n" })
                    Assert.Contains(text, screen);
                // Every value of every choice, each list cycled back to its start; a hat turns Freză and Culoare off.
                foreach (var (k, times) in new[] { (2, 5), (3, 3), (4, 8), (5, 4), (7, 2), (1, 2), (6, 1), (4, 4) })
                    for (int i = 0; i < times; i++)
                        Assert.DoesNotContain(Failed, Next(game, k));
                foreach (var k in new[] { 1, 2, 5, 7, 6 })
                    Assert.DoesNotContain(Failed, Next(game, k));
                // The left drag turns the figure (not shown on the screen); the wardrobe stays usable.
                game.Do("hold leftButton");
                game.Do("move 80 0");
                game.Do("release leftButton");
                game.Do("type 1 Ana");
                Assert.Contains(": clicked", game.Do("click Salvează personajul"));
                Assert.Contains("BUN VENIT LA BORD, Ana", game.Screen());
                var prefs = Game.ReadPrefs(data, "string");
                Assert.Equal("Ana", prefs["ShipMenu.DisplayName"].GetString());
                var look = JsonDocument.Parse(prefs["Ship.AvatarAppearance"].GetString()).RootElement;
                foreach (var (field, value) in new[] { ("head", 1), ("miniSkin", 2), ("miniHair", 3), ("miniGlasses", 1), ("miniHat", 1), ("miniMask", 1) })
                    Assert.Equal(value, look.GetProperty(field).GetInt32());
                Assert.DoesNotContain("[exception]", game.Transcript);
            }
            using (var game = new Game(data: data))
            {
                game.Do("click PERSONAJ");
                var screen = game.Screen();
                Assert.Contains("{#1 Ana}", screen);
                foreach (var (label, value) in new[] { ("Față", "Feminin"), ("Piele", "Măsliniu"), ("Freză", "Fără păr (off)"), ("Ochelari", "Model 1"), ("Pălărie", "Model 1"), ("Mască", "Mască") })
                    Assert.Equal(value, Row(screen, label));
            }
        }

        [Fact]
        public void HairFollowsHeadAndHatTheNameIsCheckedAndLeavingSavesNothing()
        {
            using var game = new Game();
            game.Do("click PERSONAJ");
            Assert.Equal("Scurt", Row(Next(game, 3), "Freză"));
            // A feminine head has its own hair list: "Scurt" is not in it, so the hair falls back to the first.
            Assert.Equal("Păr lung", Row(Next(game, 1), "Freză"));
            Assert.Equal("Codițe", Row(Next(game, 3), "Freză"));
            // Back to masculine, "Codițe" falls back to bald, and a bald head has no hair colour.
            var screen = Next(game, 1);
            Assert.Equal("Fără păr", Row(screen, "Freză"));
            Assert.Equal("Original (off)", Row(screen, "Culoare"));
            Assert.Equal("Dreaduri", Row(Next(game, 3), "Freză"));
            // A hat hides the hair and keeps the stored hair for when it comes off.
            Assert.Equal("Fără păr (off)", Row(Next(game, 6), "Freză"));
            game.Do("click ‹ #4");
            Assert.Equal("Dreaduri", Row(game.Screen(), "Freză"));
            game.Do("type 1 ");
            screen = game.Screen();
            Assert.Contains("Introdu un nume de 1–32 de caractere.", screen);
            Assert.Contains("[button] Salvează personajul (off)", screen);
            game.Do("type 1 Bob");
            Assert.DoesNotContain("Introdu un nume", game.Screen());
            // Escape leaves without saving, and so does "Înapoi".
            game.Do("press escape");
            Assert.Contains("BUN VENIT LA BORD, Unity", game.Screen());
            game.Do("click PERSONAJ");
            screen = game.Screen();
            Assert.Contains("{#1 Unity}", screen);
            Assert.Equal("Masculin", Row(screen, "Față"));
            Assert.Equal("Dreaduri", Row(screen, "Freză"));
            Next(game, 1);
            game.Do("click Înapoi");
            Assert.Contains("[button] PERSONAJ", game.Screen());
            Assert.False(File.Exists(Path.Combine(game.Data, "prefs.json")) && Game.ReadPrefs(game.Data, "string").ContainsKey("Ship.AvatarAppearance"));
        }
    }
}
