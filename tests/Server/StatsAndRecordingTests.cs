using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using BradeVik.KillerQueenX;
using GameLift;
using GameLogic;
using GameLogic.Base;
using GameLogic.ServerCommands;
using GameLogic.Utility;
using GameLogic.WebService.Model;
using NetLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tests.Client;
using Tests.NetLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using BackendServer = Backend.BackendServer;
using Logger = GameLogic.Tests.Logger;
using MatchType = GameLogic.MatchType;
using Object = UnityEngine.Object;
using Player = GameLogic.WebService.Model.Player;
using PlayerStats = GameLogic.WebService.Model.UpdatePlayerStats.PlayerStats;
using Remote = Tests.Server.GameServerTests.Remote;
using Version = GameLogic.Utility.Version;

namespace Tests.Server
{
	/// <summary>
	/// A ranked match on a GameServer started as the server program starts it with --backend, on 127.0.0.1 and free ports,
	/// placed by the backend stand-in's matchmaking between two accounts of four players each (NetLib clients that speak
	/// to it as the game client does), and the client, booted in the host and signed in on the same backend.
	/// </summary>
	public class StatsAndRecordingTests
	{
		static readonly HttpClient http = new HttpClient();

		// A web service call as the client makes it, for the signed-in account; null when it is refused.
		static T WebService<T>(string path, JObject account, object body)
		{
			var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + Resources.Load<GameSparks.Core.GameSparksSettings>("GameSparksSettings").port + path);
			request.Content = new StringContent(JsonConvert.SerializeObject(body));
			request.Headers.Add(Auth.gameSparksAuthTokenHeader, account.Value<string>("authToken"));
			request.Headers.Add(Auth.gameSparksPlayerIdHeader, account.Value<string>("userId"));
			HttpResponseMessage response = http.Send(request);
			return response.IsSuccessStatusCode ? JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result) : default(T);
		}

		static List<Player> Players(JObject account)
		{
			return Enumerable.Range(0, 4).Select(i => new Player(account.Value<string>("userId") + "-" + i, null, PreferredRole.Either, i == 0, null)).ToList();
		}

		static Profile Copy(Profile profile)
		{
			return JsonConvert.DeserializeObject<Profile>(JsonConvert.SerializeObject(profile));
		}

		static void Spectate(System.Func<bool> done)
		{
			MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Spectate" && UIManager.Instance.CanInteract);
			MenuTests.Tap(KeyCode.Return);
			QuickMatchTests.Run(1200, done);
		}

		[Fact]
		public void ARankedMatchThatATeamLeavesSavesTheRatingsProfileUpdaterComputesAndItsRecordingWhichSpectateFetchesAndPlays()
		{
			BackendServer backend = BackendTests.Start();
			GameServer gameServer;
			GameServer.StartupConfig config;
			Thread serverThread = GameServerTests.Start((ushort)ServerClientTests.FreePort(), out gameServer, out config, "127.0.0.1:" + Resources.Load<GameSparks.Core.GameSparksSettings>("GameSparksSettings").port);
			if (Directory.Exists(SpectateManager.recordingsDirectory))
			{
				Directory.Delete(SpectateManager.recordingsDirectory, true);
			}
			Host.Open(new string[0]);
			var remotes = new List<Remote>();
			try
			{
				// With no recording in the store, Spectate tells so and returns to the main menu.
				MenuTests.BootToMenu();
				Spectate(() => Object.FindObjectOfType<AlertUI>() != null && SceneManager.GetActiveScene().name == GameManager.SceneNameMainMenu);
				Assert.Equal("No recordings available at this time.  Please try again later", Object.FindObjectOfType<AlertUI>().bodyText.GetText());
				MenuTests.Tap(KeyCode.Return, () => Object.FindObjectOfType<AlertUI>() == null && UIManager.Instance.OnMainMenu);

				// Two accounts queue for a ranked match and are placed on the server, one team each; they join it with the
				// player sessions of their connections.
				JObject[] accounts = new[] { "blue", "gold" }.Select(name => BackendTests.Post("DeviceAuthenticationRequest", null, new JObject { { "deviceId", name }, { "displayName", name } })).ToArray();
				string[] tickets = accounts.Select(account => WebService<GetMatchmakingStatus.Response>("/getmatch", account, new GetMatchmakingStatus.Request { createTicket = true, matchType = MatchType.Ranked, version = new ClientVersion().major, players = Players(account) }).ticketId).ToArray();
				for (int i = 0; i < accounts.Length; i++)
				{
					GetMatchmakingStatus.Response placed = null;
					MenuTests.RunUntil(() => (placed = WebService<GetMatchmakingStatus.Response>("/getmatch", accounts[i], new GetMatchmakingStatus.Request { ticketId = tickets[i], version = new ClientVersion().major, players = Players(accounts[i]) })) != null, 300);
					var remote = new Remote(placed.connection.port);
					remotes.Add(remote);
					GameServerTests.Pump(() => remote.actorNr >= 0, remote);
					remote.SendHandshake(accounts[i].Value<string>("userId"), 4, Version.GetVersion(DotNetGamePlatform.Instance), placed.connection.players.Select(p => p.playerSessionId).ToList());
				}
				Remote[] all = remotes.ToArray();
				Assert.Equal(MatchType.Ranked, gameServer.matchData.matchType);

				// The backend's web service says to record it; the server records from the level after skin selection.
				GameServerTests.Pump(() => gameServer.game.gameState.gameMode == GameState.GameMode.NextLevel && gameServer.game.spectateRecorder.isRecording, all);
				int level = gameServer.game.gameState.levelId;
				// Three seconds of the level are recorded, time enough to pause the playback.
				var recording = System.Diagnostics.Stopwatch.StartNew();
				GameServerTests.Pump(() => recording.Elapsed.TotalSeconds > 3, all);
				List<Profile> before = accounts.Select(account => Copy(backend.gameSparks.GetProfile(account.Value<string>("userId")))).ToList();

				// The gold team leaves the match: blue wins it, the match's stats go to the backend, then its recording.
				all[1].Send(NetChannel.StateChannelUnreliable, writer => new ServerCommandSerializer().Serialize(writer, new List<ServerCommand> { new ServerCommand(ServerCommand.Type.LeaveMatch, null) }));
				GameServerTests.Pump(() => backend.recordings.recordings.Values.Any(r => r.data != null), all);
				var stats = new List<PlayerStats>
				{
					new PlayerStats { externalPlayerId = before[0].playerId, playerCount = 4, winner = true },
					new PlayerStats { externalPlayerId = before[1].playerId, playerCount = 4, dropped = true },
				};
				ProfileUpdater.Update(stats, before, MatchType.Ranked, new Logger());
				foreach (Profile expected in before)
				{
					Profile saved = backend.gameSparks.GetProfile(expected.playerId);
					Assert.Equal(JsonConvert.SerializeObject(expected.rankedRankingData), JsonConvert.SerializeObject(saved.rankedRankingData));
					Assert.Equal(JsonConvert.SerializeObject(expected.rankedRecord), JsonConvert.SerializeObject(saved.rankedRecord));
				}
				Assert.True(before[0].rankedRankingData.rating > 1500 && before[1].rankedRankingData.rating < 1500);
				Assert.Equal(new[] { 1, 0 }, before.Select(p => p.rankedRecord.win));
				Assert.Equal(GameState.GameMode.PostMatch, gameServer.game.gameState.gameMode);
				Dictionary<string, string> metadata = backend.recordings.recordings.Values.Single(r => r.data != null).metadata;
				Assert.Equal(accounts.SelectMany(Players).Select(p => p.playerId).OrderBy(id => id), Enumerable.Range(0, 8).Select(i => S3Utility.GetS3MetadataValue(metadata, "id", i)).OrderBy(id => id));

				// Spectate fetches the recording from the store and plays it back: the recorded level loads, with the spectate
				// pause menu.
				Spectate(() => GameManager.GMInstance.isPlayingSpectateRecording && SceneManager.GetActiveScene().name == GameManager.SceneNameTiledScene && !GameManager.GMInstance.loadingScene);
				Assert.Equal(level, GameManager.GMInstance.currentClient.gameLogic.gameState.levelId);
				Assert.Single(Directory.GetFiles(SpectateManager.recordingsDirectory));

				// Escape pauses the playback with the spectate pause menu, Resume selected; its Quit, below Next Match, returns to
				// the main menu.
				MenuTests.Tap(KeyCode.Escape, () => MenuTests.Selected() == "Resume");
				MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "NextMatch");
				MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == "Quit");
				MenuTests.Tap(KeyCode.Return, () => SceneManager.GetActiveScene().name == GameManager.SceneNameMainMenu && !GameManager.GMInstance.loadingScene);
				Assert.False(GameManager.GMInstance.inMatch);

				// With the backend gone, a match's update fails, and the server ends the match for everyone.
				backend.Stop();
				config.platform.UpdatePlayerStats(gameServer.game.statTracker);
				GameServerTests.Pump(() => all[0].errors.Contains((byte)NetChannelError.FailedToUpdateRankedStats), all[0]);
				Assert.True(serverThread.Join(10000));
			}
			finally
			{
				Engine.Shutdown();
				gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
				serverThread.Join(10000);
				((GameLiftManager)config.gameLiftManager).Terminate();
				backend.Stop();
				foreach (Remote remote in remotes)
				{
					remote.client.Destroy();
				}
			}
		}
	}
}
