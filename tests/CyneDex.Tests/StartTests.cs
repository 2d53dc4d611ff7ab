/*
 * Starts the game with a server address where nothing listens and checks the main menu, a search
 * that keeps retrying until Escape cancels it, the saved default display name, and that the exit
 * button ends the game.
 */
using System.Collections.Generic;
using Xunit;

namespace CyneDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheGameStartsOnTheMainMenuSearchesCancelsAndExits()
        {
            // Nothing listens on port 1: the search keeps retrying until it is cancelled.
            using var game = new Game(prefs: new Dictionary<string, string> { ["ShipMenu.Address"] = "ws://127.0.0.1:1/ws" });
            var screen = game.Screen();
            foreach (var text in new[] { "I'M HUMAN", "BUN VENIT LA BORD, Unity", "[button] JOACĂ", "[button] SETĂRI", "[button] PERSONAJ", "[button] IEȘIRE", "[button] Demo offline" })
                Assert.Contains(text, screen);
            game.Do("click JOACĂ");
            screen = game.Screen();
            Assert.Contains("[button] CĂUTĂM ECHIPAJ…", screen);
            Assert.Contains("[button] SETĂRI (off)", screen);
            // Clicking play has by now stored the default display name in the string prefs.
            Assert.Equal("Unity", Game.ReadPrefs(game.Data, "string")["ShipMenu.DisplayName"].GetString());
            game.Do("press escape");
            Assert.Contains("[button] JOACĂ\n", game.Screen());
            Assert.Contains("clicked", game.Do("click IEȘIRE"));
            Assert.True(game.Exits());
        }
    }
}
