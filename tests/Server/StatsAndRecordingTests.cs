using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BackendServer = Backend.BackendServer;
using GameLogic;
using GameLogic.Stats;
using GameServerHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tests.Client;
using Tests.NetLib;
using Xunit;
using Logger = GameLogic.Tests.Logger;
using PlayerStats = GameLogic.WebService.Model.UpdatePlayerStats.PlayerStats;

namespace Tests.Server
{
	/// <summary>
	/// A GameServer started as the server program starts it given the backend (--backend), on 127.0.0.1 and free ports,
	/// with the backend stand-in: the stats of a match's end, and its recording.
	/// </summary>
	public class StatsAndRecordingTests
	{
		static void WaitFor(System.Func<bool> done)
		{
			for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 10000; Thread.Sleep(10)) {}
			Assert.True(done());
		}

		static string SignIn(string deviceId)
		{
			return BackendTests.Post("DeviceAuthenticationRequest", null, new JObject { { "deviceId", deviceId }, { "displayName", deviceId } }).Value<string>("userId");
		}

		static PlayerMatchStats Stats(string playerId, Team.Color team, int kills, int deaths)
		{
			return new PlayerMatchStats { playerId = playerId, nickname = playerId, team = team, kills = kills, deaths = deaths };
		}

		[Fact]
		public void ARankedResultGoesThroughTheServersUpdaterToTheBackendsProfilesAsProfileUpdaterComputesItAndAFailedUpdateEndsTheServer()
		{
			BackendServer backend = BackendTests.Start();
			GameServer.StartupConfig config;
			GameServer gameServer = Program.Create("127.0.0.1", (ushort)ServerClientTests.FreePort(), new Logger(), out config);
			Program.UseBackend(gameServer, config, "127.0.0.1:" + UnityEngine.Resources.Load<GameSparks.Core.GameSparksSettings>("GameSparksSettings").port);
			var serverThread = new Thread(() => gameServer.Start(config, Program.ServerConfig()));
			serverThread.Start();
			try
			{
				string winner = SignIn("winner");
				string loser = SignIn("loser");
				List<Profile> before = new[] { winner, loser }.Select(id => JsonConvert.DeserializeObject<Profile>(JsonConvert.SerializeObject(backend.gameSparks.players[id].profile))).ToList();

				// A match of three games that Blue won: the winner's account played with two inputs, a bot beside the loser.
				var tracker = new Tracker();
				tracker.matchType = MatchType.Ranked;
				tracker.gameWinners.AddRange(new[] { Team.Color.Blue, Team.Color.Red, Team.Color.Blue });
				tracker.playerMatchStats.AddRange(new[] { Stats(winner + "-0", Team.Color.Blue, 3, 1), Stats(winner + "-1", Team.Color.Blue, 2, 0), Stats(loser + "-0", Team.Color.Red, 4, 5), Stats("", Team.Color.Red, 1, 1) });

				// As MatchGameMode.TransitionToPostMatch hands the match's end on: the server's game goes to its post match
				// once the backend has saved the profiles.
				Assert.True(config.platform.CanUpdatePlayerStats());
				config.platform.UpdatePlayerStats(tracker);
				WaitFor(() => gameServer.game.gameState.gameMode == GameState.GameMode.PostMatch);

				var stats = new List<PlayerStats>
				{
					new PlayerStats { externalPlayerId = winner, playerCount = 2, winner = true, kills = 5, deaths = 1 },
					new PlayerStats { externalPlayerId = loser, playerCount = 1, kills = 4, deaths = 5 },
				};
				ProfileUpdater.Update(stats, before, MatchType.Ranked, new Logger());
				foreach (Profile expected in before)
				{
					Profile held = backend.gameSparks.players[expected.playerId].profile;
					Assert.Equal(JsonConvert.SerializeObject(expected.rankedRankingData), JsonConvert.SerializeObject(held.rankedRankingData));
					Assert.Equal(JsonConvert.SerializeObject(expected.rankedRecord), JsonConvert.SerializeObject(held.rankedRecord));
					Assert.Equal(expected.stats.kills, held.stats.kills);
					Assert.Equal(held.rankedRankingData.rating, gameServer.game.statTracker.profiles.Single(p => p.playerId == held.playerId).rankedRankingData.rating);
				}
				Assert.True(backend.gameSparks.players[winner].profile.rankedRankingData.rating > 1500);
				Assert.True(backend.gameSparks.players[loser].profile.rankedRankingData.rating < 1500);
				Assert.Equal(1, backend.gameSparks.players[loser].profile.rankedRecord.loss);

				// With the backend gone the update fails, and the server ends the match.
				backend.Stop();
				config.platform.UpdatePlayerStats(tracker);
				Assert.True(serverThread.Join(10000));
			}
			finally
			{
				backend.Stop();
				gameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown);
				serverThread.Join(10000);
			}
		}
	}
}
