/*
 * Boots the game with no input and checks that the title screen lists every main-menu button.
 */
using Xunit;

namespace LastReliquary.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootShowsTheTitleMenu()
        {
            using (var game = new GameHost())
            {
                var screen = game.Play("screen", "quit");
                foreach (var item in new[] { "New game", "Load game", "Online account", "Settings", "Credits", "Exit" })
                    Assert.Contains("button \"" + item, screen);
            }
        }
    }
}
