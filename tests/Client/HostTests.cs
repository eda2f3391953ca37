/*
 * Runs the whole client in-process through Host and Engine. The first test boots the game with a
 * backend that cannot be reached and runs frames until the main menu's UIManager exists. The
 * second starts a local match and checks that the client's copy of the game keeps pace with the
 * local server simulation. Both end with Engine.Shutdown in a finally block, so it runs even when
 * an assertion fails.
 */
using System.Collections.Generic;
using System.Linq;
using BradeVik.KillerQueenX.Extensions;
using GameLogic;
using UnityEngine;
using Xunit;

namespace Tests.Client
{
    public class HostTests
    {
        /// <summary>
        /// Lazily filtered by Where, so each enumeration reads the current entities of the given
        /// game, not a snapshot taken at the call.
        /// </summary>
        internal static IEnumerable<Entity> Bots(Game game)
        {
            return game.gameState.entities.Where(e => e.inUse && e.isAIControlled);
        }

        // The loader waits for its loading events, the sign-in's among them, then for any key.
        internal static void RunToMainMenu()
        {
            // The loop is bounded by wall-clock time rather than frame count. After 20 seconds it
            // stops even if no menu came up, and the caller's asserts then fail instead of the
            // test hanging.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 0; clock.ElapsedMilliseconds < 20000 && UIManager.Instance == null; frame++)
            {
                // Taps Return every 30th frame (frames 29, 59, 89, ...), so the any-key prompt is
                // answered whenever the loader reaches it, whichever frame that is.
                if (frame % 30 == 29)
                {
                    MenuTests.Tap(KeyCode.Return);
                }
                Host.RunFrame();
            }
            // The loop exits on the frame that creates UIManager.Instance, and this runs one frame
            // more before the caller inspects the menu.
            Host.RunFrame();
        }

        [Fact]
        public void TheBootReachesTheMainMenuAfterTheOfflineSignInAndAKeyPress()
        {
            // No backend answers where the GameSparks settings point.
            Resources.Load<GameSparks.Core.GameSparksSettings>("GameSparksSettings").port = (ushort)Tests.NetLib.ServerClientTests.FreePort();
            Host.Open(new string[0]);
            try
            {
                RunToMainMenu();

                GameManager gameManager = GameManager.GMInstance;
                Assert.Equal(GameManager.SceneNameMainMenu, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                Assert.False(gameManager.loadingScene);
                // The failed backend connection leaves the client NotAuthed, and the test checks
                // that the menu is reached anyway.
                Assert.Equal(BradeVik.KillerQueenX.AuthStatus.NotAuthed, gameManager.platformClient.authStatus);
                Assert.True(UIManager.Instance.OnMainMenu);
                Assert.NotNull(UIManager.Instance.navMenu);
            }
            finally
            {
                Engine.Shutdown();
            }
        }

        [Fact]
        public void StartedInTiledSceneTheClientFollowsTheLocalMatchAndTheBotsMove()
        {
            // The level loads through the Loading scene into a new TiledScene, whose MatchManager builds the view, and the
            // bots spawn when the game's countdown ends.
            GameManager gameManager = InMatchTests.StartMatch();
            try
            {
                Game client = gameManager.currentClient.gameLogic;
                Game server = gameManager.localSim.game;
                Assert.True(gameManager.isLocalMatch);
                Assert.Equal(GameState.GameMode.Match, client.gameState.gameMode);
                // Records each client bot's starting position by entity id, so movement can be
                // measured after the 300 frames; a match is expected to hold 7 bots.
                Dictionary<uint, Vector2> start = Bots(client).ToDictionary(e => e.id, e => e.pos.ToUnityV2());
                Assert.Equal(7, start.Count);

                for (int frame = 0; frame < 300; frame++)
                {
                    Host.RunFrame();
                }

                // With equal sim ticks on both sides, the client has applied every server tick, so
                // positions must agree to within 0.05 units.
                Assert.Equal(server.GetServerActor().simTick, client.GetServerActor().simTick);
                foreach (Entity bot in Bots(server))
                {
                    Entity seen = client.gameState.GetEntityByEntityID(bot.id);
                    Assert.Equal(bot.entityType, seen.entityType);
                    Assert.True((bot.pos.ToUnityV2() - seen.pos.ToUnityV2()).magnitude < 0.05f);
                    // Every server bot must also have a view object in MatchManager, keyed by the
                    // same entity id.
                    Assert.True(MatchManager.Instance.gameObjects.ContainsKey(bot.id));
                }
                // At least 4 of the recorded bots must have moved more than one unit. Bots that
                // appeared after the start are skipped by the ContainsKey check.
                Assert.True(Bots(client).Count(e => start.ContainsKey(e.id) && (start[e.id] - e.pos.ToUnityV2()).magnitude > 1f) >= 4);
            }
            finally
            {
                Engine.Shutdown();
            }
        }
    }
}
