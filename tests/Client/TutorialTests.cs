using System.Linq;
using GameLogic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// The tutorial as a player takes it with the keyboard, from the boot: the main menu's Tutorial opens the selection,
    /// Return on its level's button starts the level (GameManager.StartTutorial), and the runner's keys fill the hive.
    /// </summary>
    public class TutorialTests
    {
        // The keys a player taps (a space is Space, the jump), seeing the runner and the hive's empty holes on level 101's map (TestScene): from the floor
        // up to the platform of the berry stack left of the middle, a berry from the stack, and up to the hive's platform on
        // its left, to an empty hole.
        private static string Keys(Entity runner, float hole)
        {
            float x = runner.pos.x;
            float y = runner.pos.y;
            if (y < -9.5f)
            {
                // On the floor: left of the stack's platform (not under it), then a jump onto it.
                return x > -10.6f ? "a" : x < -11.4f ? "d" : runner.isGrounded ? " d" : "d";
            }
            if (!runner.isHoldingBerry)
            {
                return x < -9.4f ? "d" : x > -9f ? "a" : "";
            }
            if (y > -6.5f)
            {
                return x > hole + 0.2f ? "a" : x < hole - 0.2f ? "d" : "";
            }
            return runner.isGrounded && x < -9.5f ? " a" : "a";
        }

        [Fact]
        public void TheSelectionsButtonStartsTheRunnerLevelWhoseKeysFillTheHiveAndTheSelectionComesBackWithTheLevelDone()
        {
            Resources.Load<GameSparks.Core.GameSparksSettings>("GameSparksSettings").port = (ushort)Tests.NetLib.ServerClientTests.FreePort();
            Host.Open(new string[0]);
            try
            {
                MenuTests.BootToMenu();
                GameManager gameManager = GameManager.GMInstance;
                foreach (string label in new[] { "Spectate", "Profile", "Options", "Tutorial" })
                {
                    MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == label);
                }
                MenuTests.Tap(KeyCode.Return, () => SceneManager.GetActiveScene().name == GameManager.SceneNameTutorial && MenuTests.Selected() == "levelButtons0");

                MenuTests.Tap(KeyCode.Return, () => gameManager.isLocalMatch);
                Game client = gameManager.currentClient.gameLogic;
                MenuTests.RunUntil(() => SceneManager.GetActiveScene().name == GameManager.SceneNameTiledScene && client.gameState.entities.Any(e => e.inUse && e.isPlayerControlled && e.isRunner), 600);
                Assert.Equal(GameState.GameMode.Tutorial, client.gameState.gameMode);
                Assert.Equal(101, client.gameState.levelId);

                // The player alone on the map: blue's four deposits filled win the level by its condition, Economy.
                for (int frame = 0; frame < 3000 && client.gameState.matchState.endGameState.winCondition == GameState.WinCondition.None; frame += 2)
                {
                    Entity runner = client.gameState.entities.FirstOrDefault(e => e.inUse && e.isPlayerControlled && e.isRunner);
                    float hole = client.gameState.entities.Where(e => e.inUse && e.isBerryDeposit && e.teamColor == Team.Color.Blue && !e.isOccupied).Select(e => e.pos.x).DefaultIfEmpty().Max();
                    foreach (char key in runner != null ? Keys(runner, hole) : "")
                    {
                        MenuTests.Tap((KeyCode)key);
                    }
                    Host.RunFrame();
                    Host.RunFrame();
                }
                Assert.Equal(GameState.WinCondition.Economy, client.gameState.matchState.endGameState.winCondition);
                Assert.Equal(Team.Color.Blue, client.gameState.matchState.endGameState.team);
                Assert.Equal(4, client.gameState.entities.Count(e => e.inUse && e.isBerryDeposit && e.teamColor == Team.Color.Blue && e.isOccupied));

                // The server reports the level complete, and the selection comes back with it done.
                MenuTests.RunUntil(() => SceneManager.GetActiveScene().name == GameManager.SceneNameTutorial && MenuTests.Selected() == "levelButtons0", 600);
                Assert.Equal(101, TutorialSelection.completedLevelId);
                Assert.False(TutorialSelection.playCompleteAnim);
            }
            finally
            {
                Engine.Shutdown();
            }
        }
    }
}
