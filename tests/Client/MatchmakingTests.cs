using System.Linq;
using System.Threading;
using Backend;
using BradeVik.KillerQueenX;
using GameLift;
using GameLogic;
using GameLogic.WebService.Model;
using GameSparks.Core;
using Tests.NetLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using GameServer = GameLogic.GameServer;
using Logger = GameLogic.Tests.Logger;

namespace Tests.Client
{
    /// <summary>
    /// Online matchmaking from the main menu: the client signed in on the backend stand-in, whose web service places
    /// its tickets on a GameServer started as the server program starts it with --backend (GameLift's stand-in
    /// registering it with the backend), on 127.0.0.1 and free ports.
    /// </summary>
    public class MatchmakingTests
    {
        static void Tap(KeyCode key)
        {
            Engine.QueueKeyDown(key);
            Engine.QueueKeyUp(key);
        }

        [Fact]
        public void AnUnrankedTicketGoesThroughRoleSelectAndFindMatchIntoAMatchOnTheServerWithThePickedRole()
        {
            BackendServer backend = BackendTests.Start();
            ushort port = (ushort)ServerClientTests.FreePort();
            GameServer.StartupConfig config;
            GameServer gameServer = GameServerHost.Program.Create("127.0.0.1", port, new Logger(), out config, "127.0.0.1:" + Resources.Load<GameSparksSettings>("GameSparksSettings").port);
            var serverThread = new Thread(() => gameServer.Start(config, GameServerHost.Program.ServerConfig()));
            serverThread.Start();
            Host.Open(new string[0]);
            try
            {
                HostTests.RunToMainMenu();
                GameManager gameManager = GameManager.GMInstance;
                Game.gameConfiguration.gameParams.playLocalMatch = false;
                UIMenuManager menu = UIManager.Instance.navMenu.GetComponent<UIMenuManager>();
                menu.RouteMenu("Btn_1");
                QuickMatchTests.Run(30, () => UIManager.Instance.CanInteract);
                menu.RouteMenu("Btn_1");

                // The party is ready (its region pings answered), and role select opens: Right, then Accept picks queen.
                QuickMatchTests.Run(300, () => Object.FindObjectOfType<RoleSelectUI>() != null && UIManager.Instance.CanInteract);
                Tap(KeyCode.RightArrow);
                QuickMatchTests.Run(2);
                Tap(KeyCode.Return);
                QuickMatchTests.Run(60, () => Object.FindObjectOfType<FindMatchUI>() != null);

                // The ticket is placed on the server, whose game reserves the player; the client joins it.
                QuickMatchTests.Run(600, () => gameManager.currentClient != null);
                Assert.Equal(MatchType.Unranked, gameServer.matchData.matchType);
                ReservedPlayer reserved = Assert.Single(gameServer.game.reservedPlayers);
                Assert.Equal(gameManager.platformClient.GetAccount().playerId, reserved.playerId);
                Assert.Equal(PreferredRole.Queen, reserved.preferredRole);
                Assert.True(reserved.partyLeader);

                // The match starts with bots in the free slots, the player as the queen it picked (QuickMatchTests follows
                // the skin selection on into the level).
                Game client = gameManager.currentClient.gameLogic;
                QuickMatchTests.Run(600, () => SceneManager.GetActiveScene().name == GameManager.SceneNameSkinSelect && client.gameState.gameMode == GameState.GameMode.SkinSelection);
                Assert.Equal(MatchType.Unranked, client.gameState.matchType);
                Assert.Equal(8, gameServer.game.gameState.NumberOfPlayers());
                Assert.Equal(Entity.EntityType.Queen, gameServer.game.gameState.GetPlayer(gameManager.currentClient.actorNr, 0).type);
            }
            finally
            {
                Engine.Shutdown();
                gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
                Assert.True(serverThread.Join(10000));
                ((GameLiftManager)config.gameLiftManager).Terminate();
                backend.Stop();
            }
        }
    }
}
