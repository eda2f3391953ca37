using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GameLogic;
using Glicko2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
	/// <summary>
	/// The game's backend on GameSparks, as the client's code uses it: device sign-in, testers' accounts (a user name and
	/// password, registered once, whose player id follows from the user name), the players' profiles and statuses,
	/// party teams, challenges (invitations), team chat, and the messages pushed to each signed-in session; and as the
	/// game server's REST calls use it: profiles by player id, and the stats of a match's end saved to them. A request is
	/// named by its SDK class (LogEventRequest by its eventKey); the answer is the response's JSON, or {"error": {...}}
	/// when the request can't be met. A party team is "&lt;owner's player id&gt;-group", as the client's Party names it.
	/// </summary>
	public class GameSparksService
	{
		public class Player
		{
			public string deviceId;
			public string userName;
			public string password;
			public Profile profile;
		}

		public class Team
		{
			public string id;
			public List<Player> members = new List<Player>();
		}

		class Session
		{
			public string token = NewId();
			public string id = NewId();
			public Player player;
			public List<JObject> messages = new List<JObject>();
			public TaskCompletionSource<bool> waiting;
		}

		class Challenge
		{
			public string id = NewId();
			public string shortCode;
			public Player challenger;
			public List<Player> challenged;
			public List<Player> declined = new List<Player>();
			public string message;
			public JObject scriptData;
		}

		const string JoinGroup = "joinGroup";
		const string RequestToJoinParty = "requestToJoinParty";
		const int PollMilliseconds = 20000;

		readonly object gate = new object();
		readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
		readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();

		// By player id and by team id.
		public readonly Dictionary<string, Player> players = new Dictionary<string, Player>();
		public readonly Dictionary<string, Team> teams = new Dictionary<string, Team>();

		// The ids the backend mints: sessions', challenges', and the matchmaker's and store's.
		public static string NewId()
		{
			return Guid.NewGuid().ToString("N");
		}

		public JObject Handle(string requestClass, string authToken, JObject request)
		{
			lock (gate)
			{
				if (requestClass == "DeviceAuthenticationRequest")
					return SignIn(request);
				if (requestClass == "AuthenticationRequest")
					return Authenticate(request);
				if (requestClass == "RegistrationRequest")
					return Register(request);
				Session session;
				if (authToken == null || !sessions.TryGetValue(authToken, out session))
					return Error("authentication", "NOTAUTHORIZED");
				Player player = session.player;
				switch (requestClass)
				{
					case "LogEventRequest":
						return LogEvent(player, request);
					case "CreateChallengeRequest":
						var challenge = Issue(player, request.Value<string>("challengeShortCode"), request["usersToChallenge"].Values<string>(), request.Value<string>("challengeMessage"), new JObject());
						return challenge != null ? new JObject { { "challengeInstanceId", challenge.id } } : Error("usersToChallenge", "INVALID");
					case "AcceptChallengeRequest":
						return Accept(player, request.Value<string>("challengeInstanceId"));
					case "DeclineChallengeRequest":
						return Decline(player, request.Value<string>("challengeInstanceId"));
					case "WithdrawChallengeRequest":
						return Withdraw(player, request.Value<string>("challengeInstanceId"));
					case "SendTeamChatMessageRequest":
						Team team = MembersTeam(player, request.Value<string>("teamId"));
						if (team == null)
							return Error("teamId", "NOT_A_MEMBER");
						SendTeamChat(team, player, request.Value<string>("message"));
						return Answer();
					case "LeaveTeamRequest":
						team = MembersTeam(player, request.Value<string>("teamId"));
						if (team == null)
							return Error("teamId", "NOT_A_MEMBER");
						Leave(player, team);
						return Answer();
				}
				return Error("@class", "UNKNOWN");
			}
		}

		/// <summary>
		/// A request of the game's servers, which act as no player.
		/// </summary>
		public JObject HandleServer(string requestClass, JObject request)
		{
			lock (gate)
			{
				if (requestClass != "LogEventRequest")
					return Error("@class", "UNKNOWN");
				switch (request.Value<string>("eventKey"))
				{
					case "getProfiles":
						return GetProfiles(request);
					case "updatePlayerStats":
						return UpdatePlayerStats(request);
				}
				return Error("eventKey", "UNKNOWN");
			}
		}

		/// <summary>
		/// The player whose session the token is, when that player is the one named.
		/// </summary>
		public Player SignedIn(string authToken, string playerId)
		{
			lock (gate)
			{
				Session session;
				return authToken != null && sessions.TryGetValue(authToken, out session) && session.player.profile.playerId == playerId ? session.player : null;
			}
		}

		public Profile GetProfile(string playerId)
		{
			lock (gate)
			{
				Player player;
				return players.TryGetValue(playerId, out player) ? player.profile : null;
			}
		}

		/// <summary>
		/// A ScriptMessage with the code and data, pushed to every session of the player.
		/// </summary>
		public void PushScriptMessage(Player player, string extCode, JObject data)
		{
			lock (gate)
			{
				Push(player, Message("ScriptMessage", new JObject { { "extCode", extCode }, { "data", data } }));
			}
		}

		/// <summary>
		/// The messages pushed to the session since its last call; when there are none yet, the call waits for one, up
		/// to PollMilliseconds.
		/// </summary>
		public async Task<JObject> NextMessages(string authToken)
		{
			Session session;
			Task waiting;
			lock (gate)
			{
				if (authToken == null || !sessions.TryGetValue(authToken, out session))
					return Error("authentication", "NOTAUTHORIZED");
				session.waiting = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				if (session.messages.Count > 0)
					session.waiting.SetResult(true);
				waiting = session.waiting.Task;
			}
			await Task.WhenAny(waiting, Task.Delay(PollMilliseconds));
			lock (gate)
			{
				var messages = new JArray(session.messages);
				session.messages.Clear();
				return new JObject { { "messages", messages } };
			}
		}

		/// <summary>
		/// Finds or makes the player of the request's device.
		/// </summary>
		JObject SignIn(JObject request)
		{
			string deviceId = request.Value<string>("deviceId");
			Player player = players.Values.FirstOrDefault(p => p.deviceId == deviceId);
			bool newPlayer = player == null;
			if (newPlayer)
			{
				player = AddPlayer(NewId(), request.Value<string>("displayName"));
				player.deviceId = deviceId;
			}
			return Open(player, newPlayer, request);
		}

		/// <summary>
		/// Signs in the player registered with the user name, when the password is that player's.
		/// </summary>
		JObject Authenticate(JObject request)
		{
			Player player = players.Values.FirstOrDefault(p => p.userName != null && p.userName == request.Value<string>("userName"));
			if (player == null || player.password != request.Value<string>("password"))
				return Error("DETAILS", "UNRECOGNISED");
			return Open(player, false, request);
		}

		/// <summary>
		/// A new player of the user name, password and display name, signed in. Its player id is the user name's hash, so
		/// an account registered again on another run of the backend has the same id.
		/// </summary>
		JObject Register(JObject request)
		{
			string userName = request.Value<string>("userName");
			if (players.Values.Any(p => p.userName == userName))
				return Error("USERNAME", "TAKEN");
			Player player = AddPlayer(PlayerId(userName), request.Value<string>("displayName"));
			player.userName = userName;
			player.password = request.Value<string>("password");
			return Open(player, true, request);
		}

		static string PlayerId(string userName)
		{
			return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(userName))).ToLowerInvariant();
		}

		// A new player's ratings are Glicko-2's starting ones.
		Player AddPlayer(string playerId, string displayName)
		{
			var calculator = new RatingCalculator();
			var player = new Player { profile = new Profile { playerId = playerId, displayName = displayName } };
			player.profile.rankedRankingData = new Profile.RankingData(new Rating(calculator));
			player.profile.unrankedRankingData = new Profile.RankingData(new Rating(calculator));
			players[playerId] = player;
			return player;
		}

		/// <summary>
		/// A new session of the player, whose profile takes the avatar URL and ranked MMR of the request's script data where
		/// it sends them. Every session of the player hears of the new one (the new session first of its own), so a client
		/// signed in before knows that the account signed in elsewhere.
		/// </summary>
		JObject Open(Player player, bool newPlayer, JObject request)
		{
			JToken scriptData = request["scriptData"];
			if (scriptData?["avatarUrl"]?.Type == JTokenType.String)
				player.profile.avatarUrl = scriptData.Value<string>("avatarUrl");
			if (scriptData?["rankedMMR"] != null)
				player.profile.rankedRankingData.rating = scriptData.Value<double>("rankedMMR");
			player.profile.status = Profile.Status.Online;
			var session = new Session { player = player };
			sessions[session.token] = session;
			PushScriptMessage(player, "authMessage", new JObject { { "sessionId", session.id } });
			return new JObject
			{
				{ "authToken", session.token },
				{ "displayName", player.profile.displayName },
				{ "userId", player.profile.playerId },
				{ "newPlayer", newPlayer },
				{ "scriptData", new JObject { { "profile", JObject.FromObject(player.profile) } } },
			};
		}

		JObject LogEvent(Player player, JObject request)
		{
			switch (request.Value<string>("eventKey"))
			{
				case "getProfiles":
					return GetProfiles(request);
				case "setInGameStatus":
					player.profile.status = (Profile.Status)request.Value<int>("status");
					return Answer();
				case "setPartyMemberCount":
					player.profile.partyCount = request.Value<int>("count");
					return Answer();
				case "initializeGroupTeamRequest":
					return InitializeTeam(player, request);
				case "invitePlayer":
					Player invited;
					players.TryGetValue(request.Value<string>("playerIdToInvite") ?? "", out invited);
					if (invited == null)
						return Error("playerIdToInvite", "INVALID");
					// The challenge's message is the client's ChallengeMessage; its script data names the team to join.
					var message = new JObject { { "discordPartyId", request["discordPartyId"] }, { "playerCount", player.profile.partyCount } };
					var invitation = Issue(player, JoinGroup, new[] { invited.profile.playerId }, message.ToString(Formatting.None), new JObject { { "groupTeamId", OwnTeam(player).id } });
					return Answer(new JObject { { "challengeInstanceId", invitation.id } });
				case "dropPlayer":
					Team team = OwnTeam(player);
					Player dropped = team.members.FirstOrDefault(p => p != player && p.profile.playerId == request.Value<string>("playerIdToDrop"));
					if (dropped == null)
						return Error("playerIdToDrop", "NOT_IN_TEAM");
					// The dropped player hears it with the others, then is out of the team.
					SendTeamChat(team, player, new JObject { { "messageType", "DROP_PLAYER" }, { "userId", dropped.profile.playerId } }.ToString(Formatting.None));
					team.members.Remove(dropped);
					return Answer();
			}
			return Error("eventKey", "UNKNOWN");
		}

		/// <summary>
		/// By player ids, or by the Discord ids the profiles hold. With includeRank, each profile's rank in its league is
		/// its place among the held players of that league by ranked rating.
		/// </summary>
		JObject GetProfiles(JObject request)
		{
			IEnumerable<Profile> found = request["playerIds"] != null
				? request["playerIds"].Values<string>().Where(players.ContainsKey).Select(id => players[id].profile)
				: request["discordIds"].Values<string>().SelectMany(id => players.Values.Select(p => p.profile).Where(p => p.externalIds.discord == id));
			var profiles = new JArray();
			foreach (Profile profile in found)
			{
				JObject json = JObject.FromObject(profile);
				if (request.Value<int>("includeRank") == 1)
					json["rankInLeague"] = 1 + players.Values.Count(p => p.profile.currentLeague == profile.currentLeague && Rating(p.profile) > Rating(profile));
				profiles.Add(json);
			}
			return Answer(new JObject { { "profiles", profiles } });
		}

		/// <summary>
		/// The profiles as a match's end leaves them (the game server's ProfileUpdater): each held player's ratings,
		/// records and stats become the request's. The answer is the profiles held now.
		/// </summary>
		JObject UpdatePlayerStats(JObject request)
		{
			var profiles = new JArray();
			foreach (Profile updated in request["stats"].ToObject<List<Profile>>())
			{
				Player player;
				if (updated.playerId == null || !players.TryGetValue(updated.playerId, out player))
					continue;
				Profile profile = player.profile;
				profile.rankedRankingData = updated.rankedRankingData;
				profile.unrankedRankingData = updated.unrankedRankingData;
				profile.highestRankingRating = updated.highestRankingRating;
				profile.rankingAdjustment = updated.rankingAdjustment;
				profile.rankedRecord = updated.rankedRecord;
				profile.unrankedRecord = updated.unrankedRecord;
				profile.stats = updated.stats;
				profiles.Add(JObject.FromObject(profile));
			}
			return Answer(new JObject { { "profiles", profiles } });
		}

		static double Rating(Profile profile)
		{
			return profile.rankedRankingData != null ? profile.rankedRankingData.rating : 0;
		}

		/// <summary>
		/// The player's own team anew, with the player alone in it: the challenges it names are withdrawn, and the player
		/// leaves every team it was in (its former members hear LEFT_TEAM from it).
		/// </summary>
		JObject InitializeTeam(Player player, JObject request)
		{
			foreach (string challengeId in request["challengeIds"].Values<string>())
				Withdraw(player, challengeId);
			Team own = OwnTeam(player);
			foreach (Team team in teams.Values.Where(t => t.members.Contains(player)).ToList())
				Leave(player, team);
			teams.Remove(own.id);
			if (request.Value<int>("setStatusToOnline") == 1)
				player.profile.status = Profile.Status.Online;
			return Answer(new JObject { { "teamId", OwnTeam(player).id } });
		}

		Team OwnTeam(Player owner)
		{
			Team team;
			string id = owner.profile.playerId + "-group";
			if (!teams.TryGetValue(id, out team))
			{
				teams[id] = team = new Team { id = id };
				team.members.Add(owner);
			}
			return team;
		}

		Team MembersTeam(Player player, string teamId)
		{
			Team team;
			return teamId != null && teams.TryGetValue(teamId, out team) && team.members.Contains(player) ? team : null;
		}

		void Leave(Player player, Team team)
		{
			team.members.Remove(player);
			SendTeamChat(team, player, new JObject { { "messageType", "LEFT_TEAM" } }.ToString(Formatting.None));
		}

		void SendTeamChat(Team team, Player from, string message)
		{
			foreach (Player member in team.members)
				Push(member, Message("TeamChatMessage", new JObject { { "teamId", team.id }, { "fromId", from.profile.playerId }, { "message", message } }));
		}

		Challenge Issue(Player challenger, string shortCode, IEnumerable<string> challengedIds, string message, JObject scriptData)
		{
			List<Player> challenged = challengedIds.Where(players.ContainsKey).Select(id => players[id]).ToList();
			if (challenged.Count == 0)
				return null;
			var challenge = new Challenge { shortCode = shortCode, challenger = challenger, challenged = challenged, message = message, scriptData = scriptData };
			challenges[challenge.id] = challenge;
			foreach (Player player in challenged)
				Push(player, ChallengeMessage("ChallengeIssuedMessage", challenge, new JObject { { "message", message }, { "scriptData", scriptData } }));
			return challenge;
		}

		/// <summary>
		/// An invitation (joinGroup) takes the accepting player into the challenger's team; a request to join
		/// (requestToJoinParty) takes the challenger into the accepting player's. The answer names the team.
		/// </summary>
		JObject Accept(Player player, string challengeId)
		{
			Challenge challenge = TakeChallenge(challengeId, c => c.challenged.Contains(player));
			if (challenge == null)
				return Error("challengeInstanceId", "INVALID");
			bool requestToJoin = challenge.shortCode == RequestToJoinParty;
			Team team = OwnTeam(requestToJoin ? player : challenge.challenger);
			Player joining = requestToJoin ? challenge.challenger : player;
			if (!team.members.Contains(joining))
				team.members.Add(joining);
			return Answer(new JObject { { "teamId", team.id } });
		}

		JObject Decline(Player player, string challengeId)
		{
			Challenge challenge = TakeChallenge(challengeId, c => c.challenged.Contains(player));
			if (challenge == null)
				return Error("challengeInstanceId", "INVALID");
			challenge.declined.Add(player);
			Push(challenge.challenger, ChallengeMessage("ChallengeDeclinedMessage", challenge, new JObject()));
			return Answer();
		}

		JObject Withdraw(Player player, string challengeId)
		{
			Challenge challenge = TakeChallenge(challengeId, c => c.challenger == player);
			if (challenge == null)
				return Error("challengeInstanceId", "INVALID");
			foreach (Player challenged in challenge.challenged)
				Push(challenged, ChallengeMessage("ChallengeWithdrawnMessage", challenge, new JObject()));
			return Answer();
		}

		// The open challenge of that id, if the player may answer it; it is answered once.
		Challenge TakeChallenge(string challengeId, Func<Challenge, bool> answerable)
		{
			Challenge challenge;
			if (challengeId == null || !challenges.TryGetValue(challengeId, out challenge) || !answerable(challenge))
				return null;
			challenges.Remove(challengeId);
			return challenge;
		}

		JObject ChallengeMessage(string messageClass, Challenge challenge, JObject fields)
		{
			fields["challenge"] = new JObject
			{
				{ "challengeId", challenge.id },
				{ "shortCode", challenge.shortCode },
				{ "challenger", PlayerDetail(challenge.challenger) },
				{ "challenged", new JArray(challenge.challenged.Select(PlayerDetail)) },
				{ "declined", new JArray(challenge.declined.Select(PlayerDetail)) },
			};
			return Message(messageClass, fields);
		}

		static JObject PlayerDetail(Player player)
		{
			return new JObject { { "id", player.profile.playerId }, { "name", player.profile.displayName } };
		}

		static JObject Message(string messageClass, JObject fields)
		{
			fields["@class"] = "." + messageClass;
			return fields;
		}

		// To every session of the player, whose waiting call for messages then answers.
		void Push(Player player, JObject message)
		{
			foreach (Session session in sessions.Values.Where(s => s.player == player))
			{
				session.messages.Add((JObject)message.DeepClone());
				session.waiting?.TrySetResult(true);
			}
		}

		static JObject Answer(JObject scriptData = null)
		{
			return new JObject { { "scriptData", scriptData ?? new JObject() } };
		}

		static JObject Error(string field, string code)
		{
			return new JObject { { "error", new JObject { { field, code } } } };
		}
	}
}
