using System;
using System.Linq;
using BradeVik.KillerQueenX;
using GameLogic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// The main menu as a player works it with the keyboard, from the boot: the scene's input module moves the selection
    /// and presses buttons, UIManager reads Back itself.
    /// </summary>
    public class MenuTests
    {
        // The label of the selected button.
        internal static string Selected()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null ? selected.GetComponentInChildren<DropShadowText>()?.GetText() ?? selected.name : null;
        }

        internal static void RunUntil(Func<bool> done, int frames = 120)
        {
            for (int frame = 0; frame < frames && !done(); frame++)
            {
                Host.RunFrame();
            }
            Assert.True(done());
        }

        // A tap of the key, which the next frame reads.
        internal static void Tap(KeyCode key)
        {
            Engine.QueueKeyDown(key);
            Engine.QueueKeyUp(key);
        }

        // A tap of the key, then frames until the menus have answered it.
        internal static void Tap(KeyCode key, Func<bool> answered)
        {
            Tap(key);
            RunUntil(answered);
        }

        // Boots to the main menu, ready for keys with Play selected.
        internal static UIMenuManager BootToMenu()
        {
            HostTests.RunToMainMenu();
            RunUntil(() => Selected() == "Play" && UIManager.Instance.CanInteract);
            return UIManager.Instance.navMenu.GetComponent<UIMenuManager>();
        }

        [Fact]
        public void ReturnOnPlayAndOnQuickPlayStartsALocalMatchAgainstBots()
        {
            Host.Open(new string[0]);
            try
            {
                UIMenuManager menu = BootToMenu();
                GameManager gameManager = GameManager.GMInstance;

                // Play swaps the buttons to the Online set, whose Play is Quick Play; with gameParams.playLocalMatch it starts
                // a local match, through skin selection into the level.
                Tap(KeyCode.Return, () => menu.MenuStateString == UIManager.Online && Selected() == "Quick Play" && UIManager.Instance.CanInteract);
                Tap(KeyCode.Return, () => gameManager.isLocalMatch);
                RunUntil(() => SceneManager.GetActiveScene().name == GameManager.SceneNameTiledScene && HostTests.Bots(gameManager.currentClient.gameLogic).Count() == 7, 3000);
                Assert.Equal(GameState.GameMode.Match, gameManager.localSim.game.gameState.gameMode);
            }
            finally
            {
                Engine.Shutdown();
            }
        }

        [Fact]
        public void BackspaceLeavesTheOnlineSetAndClosesTheNotLoggedInPromptAsItsCancelDoesAndQuitEndsTheGame()
        {
            Host.Open(new string[0]);
            try
            {
                UIMenuManager menu = BootToMenu();

                Tap(KeyCode.Return, () => menu.MenuStateString == UIManager.Online && Selected() == "Quick Play" && UIManager.Instance.CanInteract);
                Tap(KeyCode.Backspace, () => menu.MenuStateString == UIManager.MainMenu && Selected() == "Play" && UIManager.Instance.CanInteract);

                // Not signed in, Profile opens the prompt to log in, with its OK selected; Back closes it and the menu answers
                // keys again.
                Tap(KeyCode.S, () => Selected() == "Spectate");
                Tap(KeyCode.S, () => Selected() == "Profile");
                Tap(KeyCode.Return, () => !UIManager.Instance.OnMainMenu && Selected() == "OK");
                Tap(KeyCode.Backspace, () => UIManager.Instance.OnMainMenu && Selected() == "Play");

                // So does the Online set's Ranked, and the prompt's Cancel, right of OK, closes it.
                Tap(KeyCode.Return, () => menu.MenuStateString == UIManager.Online && Selected() == "Quick Play" && UIManager.Instance.CanInteract);
                Tap(KeyCode.S, () => Selected() == "Ranked");
                Tap(KeyCode.Return, () => !UIManager.Instance.OnMainMenu && Selected() == "OK");
                Tap(KeyCode.D, () => Selected() == "Cancel");
                Tap(KeyCode.Return, () => UIManager.Instance.OnMainMenu && Selected() == "Quick Play");

                // Quit is below Tutorial.
                Tap(KeyCode.Escape, () => menu.MenuStateString == UIManager.MainMenu && Selected() == "Play" && UIManager.Instance.CanInteract);
                foreach (string label in new[] { "Spectate", "Profile", "Options", "Tutorial", "quitButton" })
                {
                    Tap(KeyCode.S, () => Selected() == label);
                }
                Tap(KeyCode.Return, () => Engine.QuitRequested);
            }
            finally
            {
                Engine.Shutdown();
            }
        }
    }
}
