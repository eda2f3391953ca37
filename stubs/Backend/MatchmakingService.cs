using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GameLogic;
using GameLogic.Base;
using GameLogic.WebService.Model;
using NetCode.IO;
using Newtonsoft.Json.Linq;
using Player = GameLogic.WebService.Model.Player;

namespace Backend
{
	/// <summary>
	/// The matchmaking web service (the paths AWS.CreateUrl names, for a signed-in player: the auth headers name the
	/// player and one of its GameSparks sessions) and GameLift's part towards the game servers (/gamelift/..., as the
	/// GameLift stand-in in stubs/GameLift calls it). A game server registers its address and port and polls for the
	/// game session placed on it, telling the version of the session's match data it has. A ticket (/getmatch) searches
	/// until it is placed: on a session of its match type that asks for backfill and has room in a team, or else on a
	/// new session of an idle server, a ranked ticket only with others that fill two teams of four; or until its request
	/// times out, unplaced after RequestTimeoutSeconds. Its owner hears its status as the matchmakingTicketStatusUpdate
	/// script message: PLACING, then COMPLETED once the server has activated the session and has the match data that
	/// holds its players (repeated on each of the server's polls until the connection is fetched); or TIMED_OUT. A
	/// connection is the server's address, a connect token minted as MatchFinder.FindMatch mints it, and a player session
	/// for each player, which the server accepts on the player's handshake.
	/// </summary>
	public class MatchmakingService
	{
		const string Searching = "SEARCHING", Placing = "PLACING", Completed = "COMPLETED", TimedOut = "TIMED_OUT";
		const int TeamSize = 4;
		const int RankedTimeoutMinutes = 10;
		// The request timeout that the matchmaking configuration gives a ticket: one still searching then has timed out.
		const int RequestTimeoutSeconds = 120;
		static readonly string[] Teams = { "blue", "gold" };
		static readonly int majorVersion = int.Parse(GameLogic.Utility.Version.GetVersion(DotNetGamePlatform.Instance).Split('.')[0]);

		class Server
		{
			public string id = GameSparksService.NewId();
			public string ipAddress;
			public ushort port;
			public Session session;
		}

		class Session
		{
			public string id = GameSparksService.NewId();
			public Server server;
			public MatchType matchType;
			public List<PlayerSession> players = new List<PlayerSession>();
			public bool active;
			public bool backfill;
			// Of its match data, and the one the server has.
			public int version = 1;
			public int serverVersion;
			// A custom match's: the users its players added.
			public HashSet<string> addedUsers = new HashSet<string>();
		}

		class PlayerSession
		{
			public string id = GameSparksService.NewId();
			public Player player;
			public string team;
			// RESERVED until the server accepts it, ACTIVE then, COMPLETED once the player has left.
			public string status = "RESERVED";
		}

		class Ticket
		{
			public string id = GameSparksService.NewId();
			public GameSparksService.Player owner;
			public MatchType matchType;
			public List<Player> players;
			public string status = Searching;
			public Session session;
			public int version;
			public bool fetched;
		}

		readonly object gate = new object();
		readonly GameSparksService gameSparks;
		readonly Random random = new Random();
		readonly Dictionary<string, Server> servers = new Dictionary<string, Server>();
		readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		readonly List<Ticket> tickets = new List<Ticket>();

		public MatchmakingService(GameSparksService gameSparks)
		{
			this.gameSparks = gameSparks;
		}

		/// <summary>
		/// The answer to the request on the path, or null when it can't be met.
		/// </summary>
		public async Task<JToken> Handle(string path, Func<string, string> header, JObject request)
		{
			Session placed = null;
			JToken answer;
			lock (gate)
			{
				if (path.StartsWith("/gamelift/") || path == "/rankedtimeout")
					return GameLift(path, request);
				GameSparksService.Player caller = gameSparks.SignedIn(header(Auth.gameSparksAuthTokenHeader), header(Auth.gameSparksPlayerIdHeader));
				if (caller == null)
					return null;
				string userId = caller.profile.playerId;
				switch (path)
				{
					case "/getmatch":
						return GetMatch(caller, request.ToObject<GetMatchmakingStatus.Request>());
					case "/cancelmatch":
						string ticketId = request.ToObject<CancelMatchmaking.Request>().ticketId;
						Ticket ticket = tickets.FirstOrDefault(t => t.owner == caller && t.id == ticketId);
						if (ticket == null)
							return null;
						ticket.fetched = true;
						if (ticket.status == Searching)
							tickets.Remove(ticket);
						return JObject.FromObject(new CancelMatchmaking.Response { status = HttpStatusCode.OK });
					case "/checkForReconnect":
						Session live = LiveRankedSession(userId);
						var reconnect = new CheckForReconnect.Response { status = live != null ? CheckForReconnect.Status.GameAvailable : CheckForReconnect.Status.GameUnavalble };
						if (live != null)
							reconnect.connection = Connection(live, Reserve(live.players.Where(p => Owner(p.player) == userId)));
						return JObject.FromObject(reconnect);
					case "/addtocustommatch":
						Session custom = sessions.Values.FirstOrDefault(s => s.matchType == MatchType.Custom && s.active && s.players.Any(p => Owner(p.player) == userId && p.status != Completed));
						if (custom == null)
							return null;
						custom.addedUsers.Add(request.ToObject<AddToCustomMatch.Request>().userId);
						return new JObject();
				}
				var find = request.ToObject<FindMatch.Request>();
				if (find.players.Count == 0 || find.players.Any(p => Owner(p) != userId))
					return null;
				if (path == "/createcustommatchtoken")
				{
					Session custom = sessions.Values.FirstOrDefault(s => s.active && s.addedUsers.Contains(userId));
					return custom == null ? JValue.CreateNull() : JObject.FromObject(new FindMatch.Response { connection = Connection(custom, Add(custom, null, find.players)) });
				}
				if (path != "/findmatch")
					return null;
				// A quick match: an online game with room, or one of its own on an idle server.
				placed = sessions.Values.FirstOrDefault(s => s.matchType == MatchType.Online && (find.isSpectator || TeamWithRoom(s, find.players.Count) != null));
				Server idle = servers.Values.FirstOrDefault(s => s.session == null);
				if (placed == null && (find.isSpectator || idle == null))
					return JValue.CreateNull();
				placed = placed ?? Open(idle, MatchType.Online);
				answer = JObject.FromObject(new FindMatch.Response { connection = Connection(placed, Add(placed, find.isSpectator ? null : TeamWithRoom(placed, find.players.Count), find.players)) });
				placed.version++;
			}
			// The connection is answered once the server has the match data that reserves its players.
			for (int i = 0; i < 200 && !Acknowledged(placed); i++)
				await Task.Delay(50);
			return Acknowledged(placed) ? answer : null;
		}

		bool Acknowledged(Session session)
		{
			lock (gate)
				return session.serverVersion >= session.version;
		}

		/// <summary>
		/// A new ticket, unless a player may not play the match type now; a ticket's connection for the players of
		/// the caller (with the ticket's id); or the status of the caller's ticket, whose status is pushed anew.
		/// </summary>
		JToken GetMatch(GameSparksService.Player caller, GetMatchmakingStatus.Request request)
		{
			string userId = caller.profile.playerId;
			var answer = new GetMatchmakingStatus.Response { status = GetMatchmakingStatus.Status.Searching };
			Ticket ticket;
			if (request.version != majorVersion)
				answer.status = GetMatchmakingStatus.Status.InvalidClientVersion;
			else if (request.createTicket)
			{
				Session live = LiveRankedSession(userId);
				if (request.players == null || request.players.Count == 0)
					answer.status = GetMatchmakingStatus.Status.Error;
				else if (request.matchType == MatchType.Ranked && request.players.Any(p => gameSparks.GetProfile(Owner(p))?.InRankedTimeout() == true))
					answer.status = GetMatchmakingStatus.Status.InRankedTimeout;
				else if (live != null && request.matchType != MatchType.Ranked)
					answer.status = GetMatchmakingStatus.Status.ExistingRankedGame;
				else
				{
					tickets.RemoveAll(t => t.owner == caller && t.status == Searching);
					ticket = new Ticket { owner = caller, matchType = request.matchType, players = request.players };
					tickets.Add(ticket);
					answer.ticketId = ticket.id;
					// A ranked game the caller left takes it back.
					if (live != null && request.matchType == MatchType.Ranked)
						Place(live, null, ticket);
					Matchmake();
					_ = TimeOut(ticket);
				}
			}
			else if (request.ticketId != null)
			{
				ticket = tickets.FirstOrDefault(t => t.id == request.ticketId && t.status == Completed);
				if (ticket == null || request.players == null || request.players.Any(p => Owner(p) != userId || !ticket.players.Any(t => t.playerId == p.playerId)))
					return null;
				ticket.fetched |= ticket.owner == caller;
				answer.status = GetMatchmakingStatus.Status.HasMatch;
				answer.connection = Connection(ticket.session, Reserve(ticket.session.players.Where(p => request.players.Any(r => r.playerId == p.player.playerId))));
			}
			else
			{
				ticket = tickets.LastOrDefault(t => t.owner == caller);
				if (ticket == null)
					answer.status = GetMatchmakingStatus.Status.Error;
				else
					Push(ticket);
			}
			answer.activeGames = sessions.Values.Count(s => s.active);
			answer.currentTickets = tickets.Count(t => t.status == Searching);
			return JObject.FromObject(answer);
		}

		/// <summary>
		/// Each searching ticket, oldest first, fills a backfill with room, or opens a session on an idle server.
		/// </summary>
		void Matchmake()
		{
			foreach (Ticket ticket in tickets.Where(t => t.status == Searching).ToList())
			{
				if (ticket.status != Searching)
					continue;
				Session backfill = sessions.Values.FirstOrDefault(s => s.backfill && s.matchType == ticket.matchType && TeamWithRoom(s, ticket.players.Count) != null);
				Server idle = servers.Values.FirstOrDefault(s => s.session == null);
				if (backfill != null)
				{
					backfill.backfill = false;
					Place(backfill, TeamWithRoom(backfill, ticket.players.Count), ticket);
				}
				else if (idle != null && ticket.matchType != MatchType.Ranked)
					Place(Open(idle, ticket.matchType), Teams[0], ticket);
				else if (idle != null)
				{
					// Parties stay whole: the largest first, into the first team with room.
					var teams = Teams.ToDictionary(team => team, team => new List<Ticket>());
					foreach (Ticket ranked in tickets.Where(t => t.status == Searching && t.matchType == MatchType.Ranked).OrderByDescending(t => t.players.Count))
						teams.Values.FirstOrDefault(team => team.Sum(t => t.players.Count) + ranked.players.Count <= TeamSize)?.Add(ranked);
					if (teams.Values.All(team => team.Sum(t => t.players.Count) == TeamSize))
					{
						Session session = Open(idle, MatchType.Ranked);
						foreach (var team in teams)
							team.Value.ForEach(t => Place(session, team.Key, t));
					}
				}
			}
		}

		async Task TimeOut(Ticket ticket)
		{
			await Task.Delay(TimeSpan.FromSeconds(RequestTimeoutSeconds));
			lock (gate)
			{
				if (ticket.status != Searching || !tickets.Contains(ticket))
					return;
				ticket.status = TimedOut;
				Push(ticket);
			}
		}

		Session Open(Server server, MatchType matchType)
		{
			var session = new Session { server = server, matchType = matchType };
			sessions[session.id] = session;
			server.session = session;
			return session;
		}

		// The ticket's players into the team, or back to their own sessions when the team is null.
		void Place(Session session, string team, Ticket ticket)
		{
			if (team != null)
			{
				Add(session, team, ticket.players);
				session.version++;
			}
			else
				Reserve(session.players.Where(p => ticket.players.Any(t => t.playerId == p.player.playerId)));
			ticket.session = session;
			ticket.version = session.version;
			ticket.status = Placing;
			Push(ticket);
		}

		List<PlayerSession> Add(Session session, string team, List<Player> players)
		{
			var added = players.Select(p => new PlayerSession { player = p, team = team }).ToList();
			session.players.AddRange(added);
			return added;
		}

		List<PlayerSession> Reserve(IEnumerable<PlayerSession> players)
		{
			var reserved = players.ToList();
			reserved.ForEach(p => p.status = "RESERVED");
			return reserved;
		}

		string TeamWithRoom(Session session, int count)
		{
			return Teams.OrderBy(team => Count(session, team)).FirstOrDefault(team => Count(session, team) + count <= TeamSize);
		}

		int Count(Session session, string team)
		{
			return session.players.Count(p => p.team == team && p.status != Completed);
		}

		// The user's active ranked game that the user has not finished.
		Session LiveRankedSession(string userId)
		{
			return sessions.Values.FirstOrDefault(s => s.matchType == MatchType.Ranked && s.active && s.players.Any(p => Owner(p.player) == userId && p.status != Completed));
		}

		static string Owner(Player player)
		{
			return GameLogic.Player.GetUserId(player.playerId);
		}

		void Push(Ticket ticket)
		{
			gameSparks.PushScriptMessage(ticket.owner, "matchmakingTicketStatusUpdate", JObject.FromObject(new MatchmakingTicketStatusUpdate { ticketId = ticket.id, status = ticket.status }));
		}

		Connection Connection(Session session, List<PlayerSession> players)
		{
			// Minted as MatchFinder.FindMatch mints it: for NetLib's internal netcode address, with the server's key.
			string[] game = { "127.0.0.1:40000" };
			Token token = Token.Generate(game, game, -1, 30, (ulong)random.Next(), 1234605616436508552L, 0L, NetLib.Constants.NetCodeInsecurePrivateKey);
			var connection = new Connection { ipAddress = session.server.ipAddress, port = session.server.port, token = Convert.ToBase64String(token.TokenBytes), playerSessionId = players.FirstOrDefault()?.id };
			connection.players.AddRange(players.Select(p => new Player(p.player.playerId, p.id, p.player.preferredRole, p.player.partyLeader, p.player.latencyInfo)));
			return connection;
		}

		/// <summary>
		/// GameLift's calls from a game server, and the ranked timeout that a server gives a player who left.
		/// </summary>
		JToken GameLift(string path, JObject request)
		{
			Server server = null;
			Session session = null;
			servers.TryGetValue(request.Value<string>("serverId") ?? "", out server);
			sessions.TryGetValue(request.Value<string>("gameSessionId") ?? "", out session);
			switch (path)
			{
				case "/gamelift/register":
					string ipAddress = request.Value<string>("ipAddress");
					ushort port = request.Value<ushort>("port");
					foreach (Server old in servers.Values.Where(s => s.ipAddress == ipAddress && s.port == port).ToList())
						End(old);
					server = new Server { ipAddress = ipAddress, port = port };
					servers[server.id] = server;
					Matchmake();
					return new JObject { { "serverId", server.id } };
				case "/gamelift/poll":
					if (server == null)
						return null;
					session = server.session;
					if (session == null)
						return new JObject();
					session.serverVersion = request.Value<int>("version");
					foreach (Ticket ticket in tickets.Where(t => t.session == session && session.active && t.version <= session.serverVersion && !t.fetched))
					{
						ticket.status = Completed;
						Push(ticket);
					}
					return new JObject { { "gameSession", MatchData(session) } };
				case "/gamelift/end":
					if (server != null)
						End(server);
					return new JObject();
			}
			if (path == "/rankedtimeout")
			{
				Profile profile = gameSparks.GetProfile(request.Value<string>("playerId") ?? "");
				if (profile == null)
					return null;
				profile.timeoutExpiration = DateTime.UtcNow.AddMinutes(RankedTimeoutMinutes);
				return new JObject();
			}
			if (session == null)
				return null;
			switch (path)
			{
				case "/gamelift/activate":
					session.active = true;
					return new JObject();
				case "/gamelift/backfill":
					session.backfill = request.Value<bool>("open");
					Matchmake();
					return new JObject();
				case "/gamelift/acceptplayersessions":
					var accepted = request["playerSessions"].Select(p => session.players.FirstOrDefault(s => s.id == p.Value<string>("playerSessionId") && s.player.playerId == p.Value<string>("playerId") && s.status == "RESERVED")).ToList();
					if (accepted.Count == 0 || accepted.Contains(null))
						return null;
					accepted.ForEach(p => p.status = "ACTIVE");
					return new JObject();
				case "/gamelift/removeplayersession":
					PlayerSession left = session.players.FirstOrDefault(p => p.status != Completed && (p.id == request.Value<string>("playerSessionId") || p.player.playerId == request.Value<string>("playerId")));
					if (left == null)
						return null;
					left.status = Completed;
					Matchmake();
					return new JObject();
			}
			return null;
		}

		void End(Server server)
		{
			servers.Remove(server.id);
			if (server.session != null)
			{
				sessions.Remove(server.session.id);
				tickets.RemoveAll(t => t.session == server.session);
			}
			Matchmake();
		}

		/// <summary>
		/// The session as GameLift hands it to the server: its id, match type and matchmaker data (the teams' players
		/// with their preferred role and party leader flag, as GameServer.MatchmakingData reads them).
		/// </summary>
		static JObject MatchData(Session session)
		{
			var teams = new JArray(Teams.Select(team => new JObject
			{
				{ "name", team },
				{ "players", new JArray(session.players.Where(p => p.team == team && p.status != Completed).Select(p => new JObject
				{
					{ "playerId", p.player.playerId },
					{ "attributes", new JObject
					{
						{ "preferredRole", new JObject { { "valueAttribute", new JArray(PreferredRoleExtensions.ToString(p.player.preferredRole)) } } },
						{ "partyLeader", new JObject { { "valueAttribute", p.player.partyLeader.ToString() } } },
					} },
				})) },
			}));
			string configuration = session.matchType.ToString();
			return new JObject
			{
				{ "gameSessionId", session.id },
				{ "matchmakingConfigurationArn", configuration },
				{ "matchType", (int)session.matchType },
				{ "version", session.version },
				{ "matchmakingData", new JObject { { "matchmakingConfigurationArn", configuration }, { "teams", teams } }.ToString() },
			};
		}
	}
}
