using System;
using System.Linq;
using System.Threading;
using Backend;
using BradeVik.KillerQueenX;
using GameLift;
using GameLogic;
using GameLogic.WebService.Model;
using GameSparks.Core;
using Tests.NetLib;
using Tests.Server;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;
using GameServer = GameLogic.GameServer;
using Object = UnityEngine.Object;

namespace Tests.Client
{
    /// <summary>
    /// Online matchmaking from the main menu: the client signed in on the backend stand-in, whose web service places
    /// its tickets on a GameServer started as the server program starts it with --backend (GameLift's stand-in
    /// registering it with the backend), on 127.0.0.1 and free ports.
    /// </summary>
    public class MatchmakingTests : IDisposable
    {
        BackendServer backend = BackendTests.Start();
        GameServer gameServer;
        GameServer.StartupConfig config;
        Thread serverThread;
        GameManager gameManager;
        UIMenuManager menu;

        public MatchmakingTests()
        {
            serverThread = GameServerTests.Start((ushort)ServerClientTests.FreePort(), out gameServer, out config, "127.0.0.1:" + Resources.Load<GameSparksSettings>("GameSparksSettings").port);
            Host.Open(new string[0]);
            menu = MenuTests.BootToMenu();
            gameManager = GameManager.GMInstance;
            Game.gameConfiguration.gameParams.playLocalMatch = false;
            // The party's team is made on the backend, whose answer resets the party, before the menu is pressed.
            QuickMatchTests.Run(120, () => backend.gameSparks.teams.ContainsKey(gameManager.platformClient.GetAccount().userId + "-group"));
            QuickMatchTests.Run(10);
        }

        public void Dispose()
        {
            Engine.Shutdown();
            gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
            Assert.True(serverThread.Join(10000));
            ((GameLiftManager)config.gameLiftManager).Terminate();
            backend.Stop();
        }

        static string SelectedObject()
        {
            return EventSystem.current.currentSelectedGameObject?.name;
        }

        // Play, then the button of the Online set, by keys; the party is ready once its region pings answer.
        void Online(string button)
        {
            if (menu.MenuStateString != UIManager.Online)
            {
                MenuTests.Tap(KeyCode.Return, () => menu.MenuStateString == UIManager.Online && MenuTests.Selected() == "Quick Play" && UIManager.Instance.CanInteract);
            }
            for (int i = 0; i < 4 && MenuTests.Selected() != button; i++)
            {
                string selected = MenuTests.Selected();
                MenuTests.Tap(KeyCode.DownArrow, () => MenuTests.Selected() != selected);
            }
            Assert.Equal(button, MenuTests.Selected());
            MenuTests.RunUntil(() => UIManager.Instance.CanInteract);
            MenuTests.Tap(KeyCode.Return);
        }

        [Fact]
        public void AnUnrankedTicketGoesThroughRoleSelectAndFindMatchIntoAGameOnTheServerWithThePickedRoleWhereIdlingDisconnects()
        {
            // Right, then Accept picks the queen.
            Online("Quick Play");
            QuickMatchTests.Run(300, () => Object.FindObjectOfType<RoleSelectUI>() != null && UIManager.Instance.CanInteract);
            MenuTests.Tap(KeyCode.RightArrow);
            QuickMatchTests.Run(2);
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(60, () => Object.FindObjectOfType<FindMatchUI>() != null);

            // The ticket is placed on the server, whose game reserves the player; the client joins it. The find match screen's
            // status follows the matchmaker's state: Placing once it hears of the placement (which it leaves out when the
            // placement comes before the ticket's id).
            FindMatchUI findMatch = Object.FindObjectOfType<FindMatchUI>();
            MatchmakerClient matchmaker = UIManager.Instance.matchFinder.matchmakerClient;
            Assert.Equal("Finding Quick Match", findMatch.statusText.GetText());
            QuickMatchTests.Run(600, () => matchmaker.state == MatchmakerClient.State.Placing || matchmaker.state == MatchmakerClient.State.Completed);
            QuickMatchTests.Run(2);
            Assert.Equal(matchmaker.state == MatchmakerClient.State.Placing ? "Placing" : "Finding Quick Match", findMatch.statusText.GetText());
            QuickMatchTests.Run(600, () => gameManager.currentClient != null);
            Assert.Equal(MatchType.Unranked, gameServer.matchData.matchType);
            ReservedPlayer reserved = Assert.Single(gameServer.game.reservedPlayers);
            Assert.Equal(gameManager.platformClient.GetAccount().playerId, reserved.playerId);
            Assert.Equal(PreferredRole.Queen, reserved.preferredRole);
            Assert.True(reserved.partyLeader);

            // The game starts with bots in the free slots, the player as the queen it picked (QuickMatchTests follows
            // the skin selection on into the level).
            Game client = gameManager.currentClient.gameLogic;
            QuickMatchTests.Run(600, () => SceneManager.GetActiveScene().name == GameManager.SceneNameSkinSelect && client.gameState.gameMode == GameState.GameMode.SkinSelection);
            Assert.Equal(MatchType.Unranked, client.gameState.matchType);
            Assert.Equal(8, gameServer.game.gameState.NumberOfPlayers());
            Assert.Equal(Entity.EntityType.Queen, gameServer.game.gameState.GetPlayer(gameManager.currentClient.actorNr, 0).type);
            // Taken, the slot no longer waits for its player.
            Assert.Equal(0f, reserved.connectionTimeoutTime);

            // In the match, a player who moves and then presses nothing for kickAfterIdleSeconds (shortened from the
            // configuration's 120) is disconnected with the server's reason: the client shows it, on the main menu.
            QuickMatchTests.Run(1800, () => SceneManager.GetActiveScene().name == GameManager.SceneNameTiledScene && client.gameState.gameMode == GameState.GameMode.Match);
            Game.gameConfiguration.gameParams.kickAfterIdleSeconds = 2f;
            MenuTests.Tap(KeyCode.RightArrow);
            QuickMatchTests.Run(600, () => Object.FindObjectOfType<AlertUI>() != null && SceneManager.GetActiveScene().name == GameManager.SceneNameMainMenu);
            Assert.Equal("You have been disconnected due to inactivity.", Object.FindObjectOfType<AlertUI>().bodyText.GetText());
        }

        [Fact]
        public void ACustomMatchOpensTheLobbyWhereBotsTakeTheGoldQueensSeatAndAWorkersSeatAndTheMatchStarts()
        {
            // No role select: the ticket is placed alone on the server, whose game opens the lobby.
            Online("Custom Match");
            QuickMatchTests.Run(900, () => SceneManager.GetActiveScene().name == GameManager.SceneNameCustomMatch && !gameManager.loadingScene && Object.FindObjectOfType<CustomMatchUI>().canInteract
                && gameManager.currentClient.gameLogic.customMatchLobbyState?.players[0].state == CustomMatchLobbyState.Player.State.Placing);
            Assert.Equal(MatchType.Custom, gameServer.matchData.matchType);
            CustomMatchLobbyState lobby = gameServer.game.customMatchLobbyState;
            CustomMatchLobbyState.Player leader = lobby.players[0];

            // Left takes the blue queen's seat, Return readies; the leader then picks the gold queen's seat (Right, Right)
            // and its options' Add Bot (J, Return). The lobby's first half second takes no keys.
            QuickMatchTests.Run(30);
            MenuTests.Tap(KeyCode.LeftArrow);
            QuickMatchTests.Run(60, () => leader.team == Team.Color.Blue);
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(60, () => leader.IsReady && SelectedObject() == "blueSlots0");
            MenuTests.Tap(KeyCode.RightArrow);
            QuickMatchTests.Run(2);
            MenuTests.Tap(KeyCode.RightArrow);
            QuickMatchTests.Run(2);
            MenuTests.Tap(KeyCode.J);
            // The options open (the lobby's seats wait meanwhile) with Add Bot selected.
            QuickMatchTests.Run(60, () => MenuTests.Selected() == "Add Bot");
            QuickMatchTests.Run(30);
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(120, () => lobby.GetPlayer(Team.Color.Red, 0)?.IsBot == true && SelectedObject() == "goldSlots0");
            Assert.True(lobby.GetPlayer(Team.Color.Red, 0).IsReady);

            // Down selects the gold worker's seat below, where J, Return add a bot too; Up goes back to the queen's seat.
            MenuTests.Tap(KeyCode.DownArrow);
            QuickMatchTests.Run(60, () => SelectedObject() == "goldSlots1");
            MenuTests.Tap(KeyCode.J);
            QuickMatchTests.Run(60, () => MenuTests.Selected() == "Add Bot");
            QuickMatchTests.Run(30);
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(120, () => lobby.GetPlayer(Team.Color.Red, 1)?.IsBot == true && SelectedObject() == "goldSlots1");
            MenuTests.Tap(KeyCode.UpArrow);
            QuickMatchTests.Run(60, () => SelectedObject() == "goldSlots0");

            // Right to Start, Down to Settings, Return: the map select opens with the map's toggle selected, the map still in
            // the pool. Return takes the map out of the server's pool, Return again (once the client's lobby shows it) puts it
            // back, and Back closes the map select.
            CustomMatchLobbyState.Level map = Assert.Single(lobby.levels);
            Func<bool> shown = () => gameManager.currentClient.gameLogic.customMatchLobbyState.levels[0].active == map.active;
            MenuTests.Tap(KeyCode.RightArrow);
            QuickMatchTests.Run(2);
            MenuTests.Tap(KeyCode.DownArrow);
            QuickMatchTests.Run(2);
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(60, () => SelectedObject() == "mapToggles0");
            QuickMatchTests.Run(30);
            Assert.True(map.active && shown());
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(60, () => !map.active && shown());
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(60, () => map.active && shown());
            MenuTests.Tap(KeyCode.Backspace);
            QuickMatchTests.Run(60, () => SelectedObject() == "goldSlots0");

            // Right to Start, Return: the bots play the gold queen and a gold worker.
            MenuTests.Tap(KeyCode.RightArrow);
            QuickMatchTests.Run(2);
            MenuTests.Tap(KeyCode.Return);
            Game client = gameManager.currentClient.gameLogic;
            QuickMatchTests.Run(600, () => client.gameState.gameMode == GameState.GameMode.SkinSelection);
            Assert.Equal(3, gameServer.game.gameState.NumberOfPlayers());
            Assert.True(gameServer.game.gameState.EachTeamHasOneQueen());
            Assert.Contains(gameServer.game.gameState.players.Take(3), p => p.aiControlled && p.team == Team.Color.Red && p.type == Entity.EntityType.Queen);
            Assert.Contains(gameServer.game.gameState.players.Take(3), p => p.aiControlled && p.team == Team.Color.Red && p.type == Entity.EntityType.Runner);
        }

        [Fact]
        public void ARankedTicketSearchesUntilCancelledAndIsRefusedWhileTheTimeoutTheServerGaveThePlayerRuns()
        {
            // Alone, the ranked ticket searches (a ranked game needs two full teams) until Return on the Cancel button.
            MatchmakerClient matchmaker = UIManager.Instance.matchFinder.matchmakerClient;
            Online("Ranked");
            QuickMatchTests.Run(300, () => Object.FindObjectOfType<RoleSelectUI>() != null && UIManager.Instance.CanInteract);
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(300, () => matchmaker.state == MatchmakerClient.State.Searching && MenuTests.Selected() == "Cancel");
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(120, () => matchmaker.lastError == MatchmakerClient.Error.Cancelled && UIManager.Instance.OnMainMenu);
            Assert.Null(gameServer.matchData);

            // The server's punishment for a ranked player who left, as GameServer.ApplyTimeoutPunishment hands it on.
            string userId = gameManager.platformClient.GetAccount().userId;
            config.timeoutPunishmentManager.SetTimeout(gameServer, userId);
            QuickMatchTests.Run(60, () => backend.gameSparks.GetProfile(userId).InRankedTimeout());

            Online("Ranked");
            QuickMatchTests.Run(300, () => Object.FindObjectOfType<RoleSelectUI>() != null && UIManager.Instance.CanInteract);
            MenuTests.Tap(KeyCode.Return);
            QuickMatchTests.Run(120, () => Object.FindObjectOfType<AlertUI>() != null);
            Assert.Contains("restricted from ranked play", Object.FindObjectOfType<AlertUI>().bodyText.GetText());
            QuickMatchTests.Run(2);
            Assert.Null(Object.FindObjectOfType<FindMatchUI>());
            Assert.Null(Object.FindObjectOfType<RoleSelectUI>());
        }
    }
}
