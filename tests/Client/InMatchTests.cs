using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BradeVik.KillerQueenX;
using GameLogic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// What a player does in a local match besides moving, by keys: the pause menu, emotes and alerts, and the post match's
    /// votes.
    /// </summary>
    public class InMatchTests
    {
        // Opens a local match on level 2 and runs it until its view is built and the bots have spawned.
        internal static GameManager StartMatch()
        {
            Host.Open(new[] { "TiledScene", "--level", "2" });
            GameManager gameManager = GameManager.GMInstance;
            MenuTests.RunUntil(() => MatchManager.Instance != null && MatchManager.Instance.pauseMenu != null && HostTests.Bots(gameManager.currentClient.gameLogic).Count() == 7, 900);
            return gameManager;
        }

        // The triggers an Animator has been given.
        private static HashSet<string> Triggers(Animator animator)
        {
            return (HashSet<string>)typeof(Animator).GetField("triggers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(animator);
        }

        [Fact]
        public void EscapeOpensAndClosesThePauseMenuWhoseExitMatchReturnsToTheMainMenu()
        {
            GameManager gameManager = StartMatch();
            try
            {
                PauseMenu pauseMenu = MatchManager.Instance.pauseMenu;
                CanvasGroup canvasGroup = pauseMenu.GetComponent<CanvasGroup>();

                // Escape pauses and the menu fades in with the master volume selected; Escape again resumes and it fades out.
                MenuTests.Tap(KeyCode.Escape, () => pauseMenu.gameObject.activeSelf && MenuTests.Selected() == "masterVolumeSlider" && canvasGroup.interactable);
                Assert.True(gameManager.currentClient.clientState.paused);
                MenuTests.Tap(KeyCode.Escape, () => !pauseMenu.gameObject.activeSelf);
                Assert.False(gameManager.currentClient.clientState.paused);

                // Shown again, it fades in again; the sliders are above the mute toggle, and Exit Match is right of it.
                MenuTests.Tap(KeyCode.Escape, () => canvasGroup.alpha == 1f && MenuTests.Selected() == "masterVolumeSlider" && canvasGroup.interactable);
                foreach (string label in new[] { "musicVolumeSlider", "sfxVolumeSlider", "chatVolumeSlider", "muteSelfToggle" })
                {
                    MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == label);
                }
                MenuTests.Tap(KeyCode.D, () => MenuTests.Selected() == "exitMatchButton");
                MenuTests.Tap(KeyCode.Return, () => SceneManager.GetActiveScene().name == GameManager.SceneNameMainMenu && UIManager.Instance != null);
                Assert.False(gameManager.inMatch);
            }
            finally
            {
                Engine.Shutdown();
            }
        }

        [Fact]
        public void AnEmoteKeyPlaysOnThePlayersViewAnAlertKeyOnTheViewsItNamesAndTabShowsThePings()
        {
            GameManager gameManager = StartMatch();
            try
            {
                MatchManager matchManager = MatchManager.Instance;
                Game server = gameManager.localSim.game;
                Entity player = gameManager.currentClient.gameLogic.gameState.GetEntityByActorNr(gameManager.currentClient.actorNr, 0);
                GameObject view = matchManager.gameObjects[player.id].gameObject;
                Animator emote = view.GetComponent<PlayerVisuals>().emote.GetComponent<Animator>();
                Assert.Same(view.transform, emote.transform.parent);

                // 5 is the top emote: the server sends it back to every client, the player's bubble plays it, and the server's
                // command doesn't stay queued.
                MenuTests.Tap(KeyCode.Alpha5, () => Triggers(emote).Count > 0);
                Assert.Equal(new[] { NonVerbalCommunication.Emote.Confused.ToString() }, Triggers(emote));
                Host.RunFrame();
                Assert.Empty(server.gameState.clientCommands);

                // 1 is the top alert, for help at a gate: the bubble shows it, and so does each gate's view.
                MenuTests.Tap(KeyCode.Alpha1, () => Triggers(emote).Contains(NonVerbalCommunication.Alert.Gate.ToString()));
                GameObject[] gates = matchManager.currentGameState.entities.Where(e => e.inUse && e.entityType == Entity.EntityType.TransformGate).Select(e => matchManager.gameObjects[e.id].gameObject).ToArray();
                Assert.NotEmpty(gates);
                Assert.All(gates, gate => Assert.Contains("Alert", Triggers(gate.GetComponentInChildren<Alert>().GetComponent<Animator>())));
                Host.RunFrame();
                Assert.Empty(server.gameState.clientCommands);

                // 4, once the team's alert has cooled down, is the alert to defend the blue base: blue's base view shows it,
                // gold's doesn't.
                Animator[] bases = matchManager.currentGameState.entities.Where(e => e.inUse && e.entityType == Entity.EntityType.BaseAlert).OrderBy(e => e.teamColor != Team.Color.Blue)
                    .Select(e => matchManager.gameObjects[e.id].gameObject.GetComponentInChildren<Alert>().GetComponent<Animator>()).ToArray();
                Assert.Equal(2, bases.Length);
                MenuTests.RunUntil(() => server.gameState.teams.All(t => server.gameState.totalTime >= t.lastAlertTime + Game.gameConfiguration.gameParams.alertDuration), 300);
                MenuTests.Tap(KeyCode.Alpha4, () => Triggers(bases[0]).Contains("Alert"));
                Assert.DoesNotContain("Alert", Triggers(bases[1]));

                // Tab shows the human players with their pings, and hides them.
                InMatchPingScreen pingScreen = matchManager.inMatchPingScreen;
                MenuTests.Tap(KeyCode.Tab, () => pingScreen.gameObject.activeSelf);
                Assert.EndsWith(" ms", pingScreen.GetComponentInChildren<DropShadowText>().GetText().Trim());
                MenuTests.Tap(KeyCode.Tab, () => !pingScreen.gameObject.activeSelf);
            }
            finally
            {
                Engine.Shutdown();
            }
        }

        [Fact]
        public void InThePostMatchReturnVotesForTheRematchWhichTheServerCountsBeforeItStartsTheNextGame()
        {
            GameManager gameManager = StartMatch();
            try
            {
                // The bots play the match out; the post match shows the party leader the votes, the rematch selected.
                MenuTests.RunUntil(() => SceneManager.GetActiveScene().name == GameManager.SceneNamePostMatch && MenuTests.Selected() == "rematchSelectableKeyboard", 15000);
                Game server = gameManager.localSim.game;
                global::GameLogic.Player player = server.gameState.GetPlayer(gameManager.currentClient.actorNr, 0);
                Assert.False(player.ready);
                MenuTests.Tap(KeyCode.D, () => MenuTests.Selected() == "shuffleSelectableKeyboard");
                MenuTests.Tap(KeyCode.A, () => MenuTests.Selected() == "rematchSelectableKeyboard");

                // Return votes for the rematch, which the server counts and the screen shows.
                MenuTests.Tap(KeyCode.Return, () => gameManager.currentClient.clientState.rematchCount == 1);
                Assert.True(player.ready && player.wantsRematch);
                Assert.Equal(0, gameManager.currentClient.clientState.shuffleCount);
                Assert.Equal("1/1", GameObject.Find("PostMatch").transform.Find("rematchCountText").GetComponent<DropShadowText>().GetText());

                // The local match is an unranked one: when the countdown ends, a majority for the rematch keeps the teams and
                // goes on to skin selection (without one, they would be shuffled and roles chosen again).
                MenuTests.RunUntil(() => server.gameState.gameMode != GameState.GameMode.PostMatch, 3000);
                Assert.Equal(MatchType.Unranked, server.gameState.matchType);
                Assert.Equal(GameState.GameMode.SkinSelection, server.gameState.gameMode);
                MenuTests.RunUntil(() => SceneManager.GetActiveScene().name == GameManager.SceneNameSkinSelect, 600);
            }
            finally
            {
                Engine.Shutdown();
            }
        }
    }
}
