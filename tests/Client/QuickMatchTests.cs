using System;
using System.Diagnostics;
using System.Threading;
using BradeVik.KillerQueenX;
using GameLogic;
using Tests.NetLib;
using Tests.Server;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using GameServer = GameLogic.GameServer;

namespace Tests.Client
{
    /// <summary>
    /// The quick match as the main menu's Play, Play (Return, Return) starts it with gameParams.playLegacyQuickmatch:
    /// UIManager.StartQuickMatch, MatchFinder.FindMatch to ServerSettings' address with a token of its own,
    /// RemoteNetworkManager over NetLib, and the client's MatchClient following a GameServer started as the server
    /// program's, on 127.0.0.1 and a free port.
    /// </summary>
    public class QuickMatchTests
    {
        // Frames in real time, as the host runs them, so the client's clock keeps to the server's: until done, or all of
        // them without one.
        internal static void Run(int frames, Func<bool> done = null)
        {
            var clock = Stopwatch.StartNew();
            for (int frame = 1; frame <= frames && (done == null || !done()); frame++)
            {
                Host.RunFrame();
                int wait = (int)(frame * Host.FrameTime * 1000 - clock.ElapsedMilliseconds);
                if (wait > 0)
                {
                    Thread.Sleep(wait);
                }
            }
            Assert.True(done == null || done());
        }

        [Fact]
        public void PlayJoinsTheServerSendsInputAndFollowsItsGameIntoTheMatch()
        {
            ushort port = (ushort)ServerClientTests.FreePort();
            GameServer gameServer;
            Thread serverThread = GameServerTests.Start(port, out gameServer, out _);
            Backend.BackendServer backend = BackendTests.Start();
            Host.Open(new string[0]);
            try
            {
                // ServerSettings names 127.0.0.1; this server listens on the test's own port.
                Resources.Load<ServerSettings>("ServerSettings").port = port;
                UIMenuManager menu = MenuTests.BootToMenu();
                GameManager gameManager = GameManager.GMInstance;

                // Online play needs a signed-in player: the boot signed in on the backend.
                Assert.Equal(AuthStatus.Authed, gameManager.platformClient.authStatus);
                Game.gameConfiguration.gameParams.playLocalMatch = false;
                Game.gameConfiguration.gameParams.playLegacyQuickmatch = true;
                MenuTests.Tap(KeyCode.Return, () => menu.MenuStateString == UIManager.Online && MenuTests.Selected() == "Quick Play");
                MenuTests.Tap(KeyCode.Return);

                // The handshake makes the client the actor that the server reserved its party's leader for.
                Run(300, () => gameManager.currentClient != null);
                Assert.False(gameManager.isLocalMatch);
                Assert.Same(gameManager.remoteNetworkManager, gameManager.networkManager);
                Assert.Equal(1, gameManager.currentClient.actorNr);

                // Skin selection on its countdown, then the level and the match.
                Game client = gameManager.currentClient.gameLogic;
                Game server = gameServer.game;
                Run(600, () => SceneManager.GetActiveScene().name == GameManager.SceneNameSkinSelect && !gameManager.loadingScene);
                Assert.Equal(GameState.GameMode.SkinSelection, client.gameState.gameMode);
                Run(1800, () => SceneManager.GetActiveScene().name == GameManager.SceneNameTiledScene && client.gameState.gameMode == GameState.GameMode.Match);
                Assert.Equal(server.gameState.levelId, client.gameState.levelId);
                Assert.Equal(MatchType.Online, client.gameState.matchType);

                // The keyboard's input goes to the server, whose game moves the player once its queen may fly; the client's
                // game follows the server's.
                Entity player = server.gameState.GetEntityByActorNr(1, 0);
                float startX = player.pos.x;
                Engine.QueueKeyDown(KeyCode.RightArrow);
                Run(900, () => player.pos.x > startX + 2f);
                Engine.QueueKeyUp(KeyCode.RightArrow);
                Run(30);
                Assert.Equal(server.gameState.gameMode, client.gameState.gameMode);
                Assert.InRange(server.gameState.serverTime - client.gameState.serverTime, 0f, 0.5f);
                Assert.InRange(client.gameState.GetEntityByActorNr(1, 0).pos.x - player.pos.x, -1f, 1f);
            }
            finally
            {
                Engine.Shutdown();
                backend.Stop();
                gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
                Assert.True(serverThread.Join(10000));
            }
        }
    }
}
