// Stand-in for the GameLift server SDK's part of a game server (GameLift can't be had here), over GameLift's part of the
// backend stand-in (stubs/Backend, MatchmakingService): the server registers its address and port, gets the game
// session placed on it (its id, match type and matchmaker data) and each later change of its match data, activates it,
// accepts and removes player sessions, and asks for backfill. Each call is an HTTP request to the backend; the game
// session is polled for on a thread of its own and handed to GameServer as its StartServer and UpdateMatchData events.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using GameLogic;
using GameLogic.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameLift
{
	public class GameLiftManager : IGameLiftManager
	{
		const int PollMilliseconds = 250;
		static readonly HttpClient http = new HttpClient();

		readonly string backendUrl;
		readonly ILogger logger;
		GameServer gameServer;
		string serverId;
		string gameSessionId;
		int version;
		bool backfilling;
		volatile bool ended;

		public GameLiftManager(string backendUrl, ILogger logger)
		{
			this.backendUrl = backendUrl;
			this.logger = logger;
		}

		// The backend's answer, or null when it refuses or doesn't answer.
		JObject Post(string path, JObject body)
		{
			try
			{
				HttpResponseMessage response = http.PostAsync(backendUrl + path, new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")).Result;
				return response.IsSuccessStatusCode ? JObject.Parse(response.Content.ReadAsStringAsync().Result) : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public void Init(GameServer gameServer, ushort port)
		{
			this.gameServer = gameServer;
			serverId = Post("/gamelift/register", new JObject { { "ipAddress", gameServer.startupConfig.ipAddress }, { "port", port } })?.Value<string>("serverId");
			logger.Debug(serverId != null ? "Registered with GameLift at " + backendUrl : "GameLift at " + backendUrl + " does not answer");
			new Thread(Poll) { IsBackground = true }.Start();
		}

		/// <summary>
		/// The game session placed on this server starts the game; each later version of its match data updates it.
		/// </summary>
		void Poll()
		{
			while (!ended)
			{
				JToken session = Post("/gamelift/poll", new JObject { { "serverId", serverId }, { "version", version } })?["gameSession"];
				if (session != null && session.Value<int>("version") > version)
				{
					var matchData = new GameServer.MatchData
					{
						matchmakingData = GameServer.MatchmakingData.Deserialize(session.Value<string>("matchmakingData")),
						gameSessionId = session.Value<string>("gameSessionId"),
						matchmakingConfigurationArn = session.Value<string>("matchmakingConfigurationArn"),
						matchType = (MatchType)session.Value<int>("matchType"),
					};
					gameServer.QueueEvent(gameSessionId == null ? GameServer.ServerEvent.Type.StartServer : GameServer.ServerEvent.Type.UpdateMatchData, matchData);
					gameSessionId = matchData.gameSessionId;
					version = session.Value<int>("version");
				}
				Thread.Sleep(PollMilliseconds);
			}
		}

		/// <summary>
		/// The server process ends: its game session with it.
		/// </summary>
		public void Terminate()
		{
			ended = true;
			Post("/gamelift/end", new JObject { { "serverId", serverId } });
		}

		public void ActivateGameSession()
		{
			Post("/gamelift/activate", new JObject { { "gameSessionId", gameSessionId } });
		}

		/// <summary>
		/// The handshake's players join with their reserved slots once their player sessions are accepted; a slot
		/// that is taken no longer waits for its player (GameServer frees the slots whose time runs out).
		/// </summary>
		public void ProcessHandshake(GameServer gameServer, GameServer.Actor actor, ConnectionHandshake handshake)
		{
			var playerSessions = new JArray(handshake.players.Select(p => new JObject { { "playerId", p.playerId.stringValue }, { "playerSessionId", p.playerSessionId.stringValue } }));
			if (Post("/gamelift/acceptplayersessions", new JObject { { "gameSessionId", gameSessionId }, { "playerSessions", playerSessions } }) != null)
			{
				var reservedPlayers = handshake.players.Select(p => gameServer.GetReservedPlayer(p.playerId.stringValue)).Where(p => p != null).ToList();
				reservedPlayers.ForEach(p => p.connectionTimeoutTime = 0);
				gameServer.QueueEvent(GameServer.ServerEvent.Type.ActorJoined, new GameServer.ActorJoinedServerEvent(actor, reservedPlayers));
			}
			else
			{
				logger.Debug("Player sessions refused for " + actor.actorDesignation);
				gameServer.QueueEvent(GameServer.ServerEvent.Type.RemoveActorWithError, actor);
			}
		}

		public void RemovePlayerSession(string playerSessionId)
		{
			Post("/gamelift/removeplayersession", new JObject { { "gameSessionId", gameSessionId }, { "playerSessionId", playerSessionId } });
		}

		public void RemovePlayerSessionByPlayerId(string gameSessionId, string playerId)
		{
			Post("/gamelift/removeplayersession", new JObject { { "gameSessionId", gameSessionId }, { "playerId", playerId } });
		}

		// The game asks each tick; the backend hears when the answer changes.
		public void CheckBackfilling(GameServer gameServer)
		{
			if (!backfilling)
			{
				backfilling = true;
				Post("/gamelift/backfill", new JObject { { "gameSessionId", gameSessionId }, { "open", true } });
			}
		}

		public void CancelBackfilling(GameServer gameServer)
		{
			if (backfilling)
			{
				backfilling = false;
				Post("/gamelift/backfill", new JObject { { "gameSessionId", gameSessionId }, { "open", false } });
			}
		}

		// A backfill that placed players is over: the next CheckBackfilling asks anew.
		public void ResetBackfilling()
		{
			backfilling = false;
		}
	}
}
