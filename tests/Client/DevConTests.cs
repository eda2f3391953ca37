using System.Linq;
using MiteVik;
using UnityEngine;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// The developer console, opened on the main menu with the back-quote key and worked with typed commands.
    /// </summary>
    public class DevConTests
    {
        // The keys of the text, each tapped, and frames until they have all reached the game.
        private static void Type(string text)
        {
            foreach (char c in text)
            {
                MenuTests.Tap(c == '\n' ? KeyCode.Return : (KeyCode)c);
            }
            for (int frame = 0; frame < 2 * text.Length + 2; frame++)
            {
                Host.RunFrame();
            }
        }

        [Fact]
        public void BackQuoteOpensTheConsoleWhichRunsTypedCommandsWhileTheMenuLeavesTheKeysToIt()
        {
            Host.Open(new string[0]);
            try
            {
                MenuTests.BootToMenu();
                MenuTests.Tap(KeyCode.BackQuote, () => DevConView.Instance.IsOpen);
                int listed = DevCon.Instance.History.Count(e => e.Entry.StartsWith("- help - "));

                // help lists the commands again; the menu took none of the keys (s among them).
                Type("help\n");
                Assert.Equal(listed + 1, DevCon.Instance.History.Count(e => e.Entry.StartsWith("- help - ")));
                Assert.Contains(DevCon.Instance.History, e => e.Entry.StartsWith("- cls,clear - "));
                Type("cls\n");
                Assert.DoesNotContain(DevCon.Instance.History, e => e.Entry.StartsWith("- help - "));
                Assert.Equal("Play", MenuTests.Selected());

                // Closed, it leaves the keys to the menu again.
                MenuTests.Tap(KeyCode.BackQuote, () => !DevConView.Instance.IsOpen && UIManager.Instance.CanInteract);
                MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Spectate");
            }
            finally
            {
                Engine.Shutdown();
            }
        }
    }
}
