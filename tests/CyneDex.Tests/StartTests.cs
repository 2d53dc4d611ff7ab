using Xunit;

namespace CyneDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheGameStartsOnTheMainMenuAndExits()
        {
            using var game = new Game();
            var screen = game.Screen();
            foreach (var text in new[] { "I'M HUMAN", "BUN VENIT LA BORD, Unity", "[button] JOACĂ", "[button] SETĂRI", "[button] PERSONAJ", "[button] IEȘIRE", "[button] Demo offline" })
                Assert.Contains(text, screen);
            Assert.Contains("clicked", game.Do("click IEȘIRE"));
            Assert.True(game.Exits());
        }
    }
}
