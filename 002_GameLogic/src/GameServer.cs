/*
 * Runs one match's dedicated game server from a single call to Start. Start binds a NetLib server
 * to the first free port in the configured range and then blocks inside MainGameLoop until Kill
 * clears isRunning. Each frame drains timed ServerEvents, waits out the rest of the frame, and
 * runs one or two fixed simulation ticks, with a network pass before and after them. Clients
 * become Actors that hand-shake, join reserved or free player slots, and send command batches;
 * these are queued per actor and consumed by the next tick. Snapshots and client commands go back
 * over NetLib channels through one shared 1 MiB scratch buffer.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using NetLib;
using ICSharpCode.SharpZipLib.GZip;
using GameLogic;
using GameLogic.Utility;
using GameLogic.Interfaces;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;
using NetChannel = NetLib.NetChannel;
using GameLogic.Stats;
using GameHistory = GameLogic.Utility.GameHistory;
using GameLogic.WebService.Model;

namespace GameLogic {
    /// <summary>
    /// Bridges NetLib client slots (clientIndex) to game actors (actorNr) and owns the frame loop,
    /// so every method below except QueueEvent is reached from the loop's own call chain or from
    /// Start.
    /// </summary>
    public class GameServer {

        /// <summary>
        /// An actor starts in AwaitingHandshake; ClientReceivedData only processes
        /// handshake-channel data until HandleActorJoin moves it to Connected, and only Connected
        /// actors get snapshots and broadcasts.
        /// </summary>
        public enum ActorState {
            AwaitingHandshake,
            Connected
        }

        /// <summary>
        /// Dependencies and bind settings passed to Start; a null gameLiftManager switches the
        /// server into the local path, where StartServer is queued directly and a single reserved
        /// slot is created with this matchType.
        /// </summary>
        public class StartupConfig {
            public IPlatform platform;
            public ILogger logger;
            public IStringSanitizer stringSanitizer;
            public IGameLiftManager gameLiftManager;
            public ISpectateManager spectateManager;
            public IErrorReporter errorReporter;
            public IPlayerStatsUpdater playerStatsUpdater;
            public ITimeoutPunishmentManager timeoutPunishmentManager;
            public string ipAddress;
            public ushort startPort;
            public ushort endPort;
            public MatchType matchType = MatchType.Unranked;
        }

        /// <summary>
        /// One player entry from matchmaking JSON; team is not read from the player's JSON but
        /// filled in by MatchmakingData.Deserialize from the enclosing team name.
        /// </summary>
        public class MatchmakingPlayer {
            public string playerId;
            public string team;
            [JsonProperty]
            protected Attributes attributes;

            /// <summary>
            /// Maps the team name: "gold" gives Red, "blue" gives Blue, "none" gives None, and any
            /// other value, including null, falls back to Blue.
            /// </summary>
            [JsonIgnore]
            public Team.Color teamColor {
                get {
                    switch (this.team) {
                        case "gold":
                            return Team.Color.Red;
                        case "blue":
                            return Team.Color.Blue;
                        case "none":
                            return Team.Color.None;
                    }
                    return Team.Color.Blue;
                }
            }
            /// <summary>
            /// Reads only the first entry of the preferredRole list: "worker" or "queen" map to
            /// their roles, anything else gives Either.
            /// </summary>
            [JsonIgnore]
            public PreferredRole preferredRole {
                get {
                    string role = this.attributes.preferredRole.valueAttribute[0];
                    switch (role) {
                        case "worker":
                            return PreferredRole.Worker;
                        case "queen":
                            return PreferredRole.Queen;
                    }
                    return PreferredRole.Either;
                } }

            /// <summary>
            /// Returns 0.0 when the skill attribute is absent from the JSON.
            /// </summary>
            [JsonIgnore]
            public double skill {
                get {
                    double res = 0.0;
                    if (this.attributes.skill != null) {
                        res = this.attributes.skill.valueAttribute;
                    }

                    return res;
                }
            }

            /// <summary>
            /// True only when the partyLeader attribute is present and its string is exactly
            /// "True"; "true" or a missing attribute both give false.
            /// </summary>
            [JsonIgnore]
            public bool partyLeader {
                get {
                    return this.attributes.partyLeader != null && this.attributes.partyLeader.valueAttribute == "True"; 
                }
            }

            [JsonIgnore]
            public string preferredRoleString {
                get { return this.attributes.preferredRole.valueAttribute[0]; }
            }

            /// <summary>
            /// Mirrors the JSON attribute shape, where every value sits under a valueAttribute
            /// field whose type differs per attribute.
            /// </summary>
            public class Attributes {
                public StringList preferredRole;
                public StringValue partyLeader;
                public DoubleValue skill;

                public class StringValue {
                    public string valueAttribute;
                }
                public class DoubleValue {
                    public double valueAttribute;
                }
                public class StringList {
                    public List<string> valueAttribute;
                }
            }
        }

        public class MatchmakingTeam {
            public string name;
            public List<MatchmakingPlayer> players;
        }

        public class MatchmakingData {
            public string matchmakingConfigurationArn;

            public List<MatchmakingTeam> teams;

            /// <summary>
            /// After parsing, copies each team's name into its players' team field so teamColor
            /// works per player; a null result from the parser is returned unchanged.
            /// </summary>
            public static MatchmakingData Deserialize(string json) {
                var matchmakingData = JsonConvert.DeserializeObject<MatchmakingData>(json);
                if (matchmakingData != null) {
                    foreach (var team in matchmakingData.teams) {
                        foreach (var player in team.players) {
                            player.team = team.name;
                        }
                    }
                }
                return matchmakingData;
            }

            /// <summary>
            /// Scans every team without stopping early, so if the same id appears twice the last
            /// match wins; returns null when the id is absent.
            /// </summary>
            public MatchmakingPlayer GetPlayerByPlayerId(string playerId) {
                MatchmakingPlayer matchMakingPlayer = null;
                foreach (var team in this.teams) {
                    foreach (var player in team.players) {
                        if (player.playerId == playerId) {
                            matchMakingPlayer = player;
                        }
                    }
                }

                return matchMakingPlayer;
            }

        }

        /// <summary>
        /// Network-side record of one connected client; it is separate from GameLogic.Actor, and
        /// the two are paired by actorNr.
        /// </summary>
        public class Actor {
            public ActorState state;
            public int actorNr;
            public int[] inputIDs;
            public List<ConnectionHandshake.Player> players = new List<ConnectionHandshake.Player>();
            public bool isSpectator;
            public string nickname;
            /// <summary>
            /// Counts the SendMessages calls seen by this actor since its last snapshot;
            /// SendMessages resets it to 0 when it reaches snapshotSendInterval.
            /// </summary>
            public int ticksSinceSnapshot;
            /// <summary>
            /// Absolute totalTimeElapsed after which UpdateActors disconnects this actor; 0 means
            /// no disconnect is scheduled, and SendErrorCode sets it.
            /// </summary>
            public float disconnectAt;
            public int clientIndex;

            public string actorType {
                get {
                    return this.isSpectator ? "Spectator" : "Actor";
                }
            }

            public string actorName {
                get {
                    return this.nickname != null ? this.nickname : this.actorNr.ToString();
                }
            }

            public string actorDesignation {
                get {
                    return this.actorType + " " + this.actorName;
                }
            }
        }

        /// <summary>
        /// Work item for the main loop; data is cast by ProcessServerEvent to a different type per
        /// event type, such as MatchData, Actor, int, string or an exception.
        /// </summary>
        public struct ServerEvent {
            public enum Type {
                StartServer,
                UpdateMatchData,
                ActorJoined,
                RemoveActorWithError,
                UpdatePlayerStats,
                CheckToRecord,
                StartRecording,
                Shutdown,
                ShutdownWithReason,
                ActorQuitMatch,
                LogException
            };
            public Type type;
            public object data;
            /// <summary>
            /// Absolute totalTimeElapsed at which the event becomes due; the default 0 makes it due
            /// on the next drain.
            /// </summary>
            public float when;

            public ServerEvent(Type type, object data = null, float when = 0.0f) {
                this.type = type;
                this.data = data;
                this.when = when;
            }
        }

        /// <summary>
        /// Payload of an ActorJoined event, carrying the actor and the reserved slots it should
        /// take over.
        /// </summary>
        public struct ActorJoinedServerEvent {
            public Actor actor;
            public List<ReservedPlayer> reservedPlayers;

            public ActorJoinedServerEvent(Actor actor, List<ReservedPlayer> reservedPlayers) {
                this.actor = actor;
                this.reservedPlayers = reservedPlayers;
            }
        }

        public class MatchData {
            public MatchmakingData matchmakingData;
            public string gameSessionId;
            public string matchmakingConfigurationArn;
            public MatchType matchType;

            /// <summary>
            /// Returns the fourth ':'-separated field of gameSessionId, e.g. "a:b:c:d:e" gives "d";
            /// with fewer than four fields the result is null.
            /// </summary>
            public string GetRegion() {
                string region = null;
                string[] xs = this.gameSessionId.Split(':');
                if (xs.Length >= 4) {
                    region = xs[3];
                }
                return region;
            }
        }

        public const float CreateMatchTimeoutSeconds = 60.0f; // After how much time do we abort active game session
        public const float ActorConnectionTimeoutSeconds = 60.0f; // After how much time do we report that actor is not connected
        private List<Actor> actors = new List<Actor>();
        /// <summary>
        /// Actor numbers start just above Game.ServerActorNr and only increase, so a reconnecting
        /// client gets a new number.
        /// </summary>
        private int nextActorNr = Game.ServerActorNr + 1;

        /// <summary>
        /// actorNr to the list of command batches received since the last tick; each batch is one
        /// decoded message from that actor, taken from serverCommandPool.
        /// </summary>
        private Dictionary<int, List<List<ServerCommand>>> serverCommandsBySender = new Dictionary<int, List<List<ServerCommand>>>();

        private BitStreamWriter bitStreamWriter = new BitStreamWriter();
        private BitStreamReader bitStreamReader = new BitStreamReader();
        private GameStateSerializer gameStateSerializer = new GameStateSerializer();
        private ClientCommandSerializer clientCommandSerializer = new ClientCommandSerializer();
        private List<ClientCommand> clientCommands = new List<ClientCommand>();

        private ServerCommandSerializer serverCommandSerializer = new ServerCommandSerializer();

        /// <summary>
        /// Command batch lists are rented in ReceiveGameMessage and returned in ClearCommandQueue
        /// after each tick.
        /// </summary>
        private ObjectPool<List<ServerCommand>> serverCommandPool = ObjectPoolFactory.Create<List<ServerCommand>>();
        /// <summary>
        /// Locked in QueueEvent and TryDequeueServerEvent, so enqueues made by another thread
        /// cannot interleave with the loop's dequeues.
        /// </summary>
        private Queue<ServerEvent> serverEventQueue = new Queue<ServerEvent>();

        public StartupConfig startupConfig;

        public Game game;
        public GameHistory gameHistory;
        public MatchData matchData;

        /// <summary>
        /// MainGameLoop runs while this is true; Kill sets it false, and the loop exits after the
        /// current event drain.
        /// </summary>
        public bool isRunning;

        /// <summary>
        /// Seconds of server time, advanced once per frame by MainGameLoop and reset to 0 by
        /// CreateNewGame; timeouts, ServerEvent.when and disconnectAt are all absolute values on
        /// this clock.
        /// </summary>
        public float totalTimeElapsed = 0.0f;

        public string webserviceUrl;
        public GameSparksHelper.GameSparksConfig.Environment gamesparksEnv;

        private IGameLiftManager gameLiftManager;
        private IPlayerStatsUpdater playerStatsUpdater;
        private ISpectateManager spectateManager;
        private IErrorReporter errorReporter;
        private ITimeoutPunishmentManager timeoutPunishmentManager;

        private NetLib.Server server;
        /// <summary>
        /// AddActor refuses a 21st actor, and ClientConnected then drops that client at the NetLib
        /// level.
        /// </summary>
        private const int maxClientCount = 20;
        private ILogger gameLog;
        private IPlatform gamePlatform;
        private IStringSanitizer stringSanitizer;
        /// <summary>
        /// Every outgoing message except client commands is written into memoryBuffer from offset 0
        /// through this stream, so each send overwrites the previous one.
        /// </summary>
        private MemoryStream memoryStream;
        private byte[] memoryBuffer;

        /// <summary>
        /// Blocks for the server's whole lifetime: it binds, then runs MainGameLoop on the calling
        /// thread and returns only after the loop ends or throws.
        /// </summary>
        public void Start(StartupConfig config, ServerConfig serverConfig) {
            this.startupConfig = config;
            this.gameLog = config.logger;
            this.gamePlatform = config.platform;
            this.stringSanitizer = config.stringSanitizer;

            this.gameLiftManager = config.gameLiftManager;
            this.spectateManager = config.spectateManager;
            this.playerStatsUpdater = config.playerStatsUpdater;
            this.timeoutPunishmentManager = config.timeoutPunishmentManager;
            this.errorReporter = config.errorReporter;

            string ipAddress = config.ipAddress;
            ushort portStart = config.startPort;
            ushort portEnd = config.endPort;

            // 1 << 20 bytes, so a snapshot or handshake reply must fit in 1 MiB.
            memoryBuffer = new byte[1 << 20];
            memoryStream = new MemoryStream(this.memoryBuffer);

            ushort port = portStart;
            // Tries each port from startPort to endPort in turn; a construction or Start failure
            // stops any half-started server and moves on, so after the loop port holds the bound
            // port.
            while (this.server == null && port <= portEnd) {
                try {
                    const ulong PROTOCOL_ID = 0x1122334455667788L;
                    this.server = new NetLib.Server(serverConfig, ipAddress, port, PROTOCOL_ID, serverConfig.netcodePrivateKey);
                    this.server.Start();
                } catch {
                    if (this.server != null) {
                        this.server.Stop();
                    }
                    this.server = null;
                    ++port;
                }
            }

            // When no port in the range could be bound, the else branch throws
            // InvalidOperationException and the loop never runs.
            if (this.server != null) {
                gameLog.Debug("Started server on " + ipAddress + ":" + port);

                // With a gameLiftManager the StartServer event is not queued here; the manager
                // gets this server and the bound port instead.
                if (this.gameLiftManager != null) {
                    this.gameLiftManager.Init(this, port);
                }
                else {
                    this.QueueEvent(ServerEvent.Type.StartServer);
                }
                this.isRunning = true;
                // An exception escaping the loop is logged and reported, and Kill runs only if a
                // game was already created.
                try {
                    MainGameLoop();
                } catch (Exception e) {
                    gameLog.Debug(e);
                    this.LogException(e, this.game);
                    if (this.game != null) {
                        this.Kill();
                    }
                }
            }
            else {
                gameLog.Debug("Failed to find an open port to listen on!");
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Only forwards to the gameLiftManager's backfilling; without one, both this and
        /// DisallowPlayerConnections do nothing.
        /// </summary>
        public void AcceptPlayerConnections() {
            if (this.gameLiftManager != null) {
                this.gameLiftManager.CheckBackfilling(this);
            }
        }

        public void DisallowPlayerConnections() {
            if (this.gameLiftManager != null) {
                this.gameLiftManager.CancelBackfilling(this);
            }
        }

        /// <summary>
        /// Drops the NetLib client and then runs the local cleanup at once, so the actor leaves the
        /// actors list now; a null actor is ignored.
        /// </summary>
        public void DisconnectActor(Actor actor, bool allowReconnect) {
            if (actor != null) {
                int clientIndex = actor.clientIndex;
                this.server.DisconnectClient(clientIndex);
                this.ClientDisconnected(clientIndex, allowReconnect);
            }
        }

        /// <summary>
        /// Linear scan by actorNr; returns null for unknown numbers, which callers such as
        /// SendClientCommands check.
        /// </summary>
        public Actor GetActor(int actorNr) {
            foreach (var actor in actors) {
                if (actor.actorNr == actorNr) {
                    return actor;
                }
            }
            return null;
        }

        public void ApplyTimeoutPunishment(string externalPlayerId) {
            this.timeoutPunishmentManager.SetTimeout(this, externalPlayerId);
        }

        public List<ReservedPlayer> GetReservedPlayers() {
            return this.game.reservedPlayers;
        }

        public ReservedPlayer GetReservedPlayer(string playerId) {
            var reservedPlayer = this.game.ReservedPlayerByPlayerID(playerId);
            return reservedPlayer;
        }

        /// <summary>
        /// Sends a single 8-bit error code on the reliable error channel and schedules the
        /// disconnect 5 seconds later, giving the reliable message time to arrive before the
        /// connection is cut.
        /// </summary>
        public void SendErrorCode(Actor actor, NetChannelError errorCode) {
            actor.disconnectAt = this.totalTimeElapsed + 5.0f;

            this.memoryStream.Seek(0L, SeekOrigin.Begin);
            this.bitStreamWriter.SetStream(this.memoryStream);
            Byte msgError = (Byte)errorCode;
            this.bitStreamWriter.SerializeByte(ref msgError, 8);
            this.bitStreamWriter.Flush();

            this.SendMessageWithType(actor, this.memoryBuffer, this.bitStreamWriter.GetBytesProcessed(), NetLib.NetChannel.ErrorChannelReliable);
        }

        public void SendErrorCodeToAllActors(NetChannelError errorCode) {
            foreach (var actor in this.actors) {
                this.SendErrorCode(actor, errorCode);
            }
        }

        /// <summary>
        /// Can be called from any thread; the event is only acted on when the loop drains it at the
        /// start of a frame with totalTimeElapsed &gt;= when.
        /// </summary>
        public void QueueEvent(ServerEvent.Type serverEvent, object data = null, float when = 0.0f) {
            lock (this.serverEventQueue) {
                var evt = new ServerEvent(serverEvent, data, when);
                this.serverEventQueue.Enqueue(evt);
            }
        }

        /// <summary>
        /// Stops the game, the NetLib server and the three helper services, then clears isRunning
        /// so MainGameLoop exits after the current event drain.
        /// </summary>
        private void Kill() {
            gameLog.Debug("(Kill) Terminating server process...");
            if (this.game != null) {
                gameLog.Info("Stopping simulation.");
                this.game.Destroy();
            }
            
            if (this.server != null) {
                gameLog.Info("Stopping NetLib server");
                this.server.Stop();
            }

            // These three are called without null checks, so Kill needs them set in StartupConfig.
            this.playerStatsUpdater.Stop();
            this.spectateManager.Stop();
            this.errorReporter.Stop();

            this.isRunning = false;
        }

        /// <summary>
        /// Returns the first due event in queue order, skipping ones whose when is still in the
        /// future, and returns false when none is due.
        /// </summary>
        bool TryDequeueServerEvent(out ServerEvent serverEvent) {
            bool dequeued = false;
            serverEvent = default(ServerEvent);
            lock (this.serverEventQueue) {
                // The increment clause rotates a not-yet-due event from front to back, and the i++
                // test bounds the scan to one pass; e.g. [A when 5, B when 0] at time 1 rotates A
                // behind B, dequeues B and leaves [A].
                for (int i=0; i++ < this.serverEventQueue.Count; this.serverEventQueue.Enqueue(this.serverEventQueue.Dequeue())) {
                    var evt = this.serverEventQueue.Peek();
                    if (this.totalTimeElapsed >= evt.when) {
                        serverEvent = this.serverEventQueue.Dequeue();
                        dequeued = true;
                        break;
                    }
                }
            }
            return dequeued;
        }

        /// <summary>
        /// This method and the two after it return false before any game exists, instead of
        /// failing.
        /// </summary>
        public bool IsMatchmakerMatch() {
            var isMatchmakerMatch = false;
            if (this.game != null) {
                isMatchmakerMatch = this.game.IsMatchmakerMatch();
            }
            return isMatchmakerMatch;
        }

        public bool IsUnrankedMatch() {
            var isUnrankedMatch = false;
            if (this.game != null) {
                isUnrankedMatch = this.game.IsUnrankedMatch();
            }
            return isUnrankedMatch;
        }

        public bool IsRankedMatch() {
            var isRankedMatch = false;
            if (this.game != null) {
                isRankedMatch = this.game.IsRankedMatch();
            }
            return isRankedMatch;
        }

        /// <summary>
        /// Resets server time to 0 and clears actors and queued commands, so anything timed against
        /// the old clock is now measured from this reset.
        /// </summary>
        private void CreateNewGame() {
            this.actors.Clear();
            totalTimeElapsed = 0.0f;
            ClearCommandQueue();
            this.game = new Game(this.gameLog, this.gamePlatform, this.stringSanitizer, false);
            this.gameHistory = new GameHistory(300);
        }

        void ProcessServerCommands(List<ServerCommand> serverCommands, int actorNr) {
            QueueServerCommands(serverCommands, actorNr);
        }

        /// <summary>
        /// Creates the per-actor list on first use; batches keep arrival order and are consumed all
        /// together by the next RunSim.
        /// </summary>
        private void QueueServerCommands(List<ServerCommand> serverCommands, int actorNr) {
            if (!serverCommandsBySender.ContainsKey(actorNr)) {
                var serverCommandsByTick = new List<List<ServerCommand>>();
                serverCommandsBySender[actorNr] = serverCommandsByTick;
            }

            serverCommandsBySender[actorNr].Add(serverCommands);
        }

        /// <summary>
        /// Spectators always get Spectator; otherwise the first reserved slot's team is used, and
        /// an empty list gives None.
        /// </summary>
        Team.Color GetActorTeam(Actor actor, List<ReservedPlayer> reservedPlayers) {
            var actorTeam = Team.Color.None;
            if (actor.isSpectator) {
                actorTeam = Team.Color.Spectator;
            }
            else {
                if (reservedPlayers.Count > 0) {
                    var reservedPlayer = reservedPlayers[0];
                    actorTeam = reservedPlayer.team;
                }
            }
            return actorTeam;
        }

        /// <summary>
        /// Marks the actor Connected before assigning slots, so it starts receiving snapshots and
        /// broadcasts even if assignment then fails and SendErrorCode schedules its disconnect.
        /// </summary>
        void HandleActorJoin(Actor actor, List<ReservedPlayer> reservedPlayers) {
            gameLog.Debug(actor.actorDesignation + " joined"); 

            actor.state = ActorState.Connected;
            
            // With no reserved slots, free slots are requested for all of the actor's input ids;
            // with reserved slots, those exact slots are claimed.
            if (reservedPlayers.Count == 0) {
                var assigned = game.AssignPlayers(actor.actorNr, actor.inputIDs, actor.nickname, GetActorTeam(actor, reservedPlayers));
                if (!assigned) {
                    SendErrorCode(actor, NetChannelError.OutOfPlayerSlots);
                }
            }
            else {
                var assigned = game.AssignReservedPlayers(actor.actorNr, reservedPlayers, actor.nickname);
                if (!assigned) {
                    gameLog.Debug("Could not assign players to team");
                    SendErrorCode(actor, NetChannelError.InternalServerError);
                }
            }
        }

        public void ActorQuitMatch(int actorNr) {
            var actor = GetActor(actorNr);
            this.DisconnectActor(actor, false);
        }

        /// <summary>
        /// Removes the actor's pending command batches before the game removes it, so a leaving
        /// actor's last inputs are never applied.
        /// </summary>
        void HandleActorLeave(Actor actor, bool allowReconnect) {
            gameLog.Debug(actor.actorDesignation + " left");

            serverCommandsBySender.Remove(actor.actorNr);
            game.RemoveActor(actor.actorNr, allowReconnect);
        }

        /// <summary>
        /// Returns every batch list to the pool and empties each per-actor list, but keeps the
        /// actor keys for the next tick.
        /// </summary>
        private void ClearCommandQueue() {
            foreach (var commandsByTick in serverCommandsBySender.Values) {
                foreach (var commands in commandsByTick) {
                    serverCommandPool.Free(commands);
                }
                commandsByTick.Clear();
            }
        }

        /// <summary>
        /// Converts a Stopwatch tick delta to seconds; e.g. at a frequency of 10,000,000, a delta
        /// of 166,666 ticks is about 0.0167 s.
        /// </summary>
        float TimeDifference(long ticks, long lastTicks) {
            return (float)(ticks - lastTicks) / (float)Stopwatch.Frequency;
        }

        float TimeFromCurrent(Stopwatch watch, long ticks) {
            return this.TimeDifference(watch.ElapsedTicks, ticks);
        }

        /// <summary>
        /// Returns null when 20 actors already exist; the Debug.Assert only fires in debug builds,
        /// so release builds rely on the null return.
        /// </summary>
        Actor AddActor(int clientIndex) {
            System.Diagnostics.Debug.Assert(this.actors.Count < maxClientCount);

            Actor actor = null;
            if (this.actors.Count < maxClientCount) {
                actor = new Actor();
                this.actors.Add(actor);

                actor.actorNr = this.nextActorNr++;
                actor.clientIndex = clientIndex;
            }
            return actor;
        }

        /// <summary>
        /// Game-side removal runs first, then the actor leaves the network list; when reconnect is
        /// allowed the player sessions are kept so the same players can come back.
        /// </summary>
        void RemoveActor(Actor actor, bool allowReconnect) {
            this.HandleActorLeave(actor, allowReconnect);

            this.actors.Remove(actor);

            if (this.gameLiftManager != null && !allowReconnect) {
                foreach (var player in actor.players) {
                    var playerSessionId = player.playerSessionId.stringValue;
                    gameLog.Debug("Removing player session " + playerSessionId);
                    this.gameLiftManager.RemovePlayerSession(playerSessionId);
                }
            }
        }

        Actor GetActorFromClientIndex(int clientIndex) {
            Actor actor = null;
            foreach (var currActor in this.actors) {
                if (currActor.clientIndex == clientIndex) {
                    actor = currActor;
                    break;
                }
            }
            return actor;
        }

        /// <summary>
        /// Reuses an existing actor for a known clientIndex; otherwise adds one, and if the actor
        /// limit is hit the NetLib client is dropped.
        /// </summary>
        private void ClientConnected(int clientIndex) {
            var actor = GetActorFromClientIndex(clientIndex);

            if (actor == null) {
                // Add new client actor
                actor = AddActor(clientIndex);
            }

            // When accepting, the new actorNr is written as 32 bits, and the send after the
            // if/else delivers whatever the shared buffer last held on the handshake channel.
            if (actor != null) {
                if (game.AcceptingPlayerConnections()) {
                    // send the player's ActorNr
                    memoryStream.Seek(0L, SeekOrigin.Begin);
                    bitStreamWriter.SetStream(memoryStream);
                    bitStreamWriter.SerializeInt(ref actor.actorNr, 32);
                    bitStreamWriter.Flush();
                } else {
                    gameLog.Debug("Client connected while game is not accepting connections!");
                    SendErrorCode(actor, NetChannelError.InternalServerError);
                }

                SendMessageWithType(actor, memoryBuffer, bitStreamWriter.GetBytesProcessed(), NetChannel.HandshakeChannelReliable);
            } else {
                server.DisconnectClient(clientIndex);
            }
        }

        /// <summary>
        /// Does nothing if no actor has this clientIndex, for instance when DisconnectActor already
        /// removed it.
        /// </summary>
        private void ClientDisconnected(int clientIndex, bool allowReconnect) {
            var actor = GetActorFromClientIndex(clientIndex);

            if (actor != null) {
                gameLog.Debug("ClientDisconnected: Dropping actor " + actor.nickname + " ---- ALLOW RECONNECT: " + allowReconnect);
                this.RemoveActor(actor, allowReconnect);
            }
        }

        /// <summary>
        /// A failed handshake leaves the actor in AwaitingHandshake with a disconnect scheduled 5
        /// seconds later; on success either the gameLiftManager takes over or the actor joins with
        /// no reserved slots.
        /// </summary>
        private void ProcessHandshake(Actor actor, byte[] data) {
            gameLog.Debug("Processing handshake...");
            
            NetChannelError error = NetChannelError.Success;
            ConnectionHandshake handshake;
            error = ValidateHandshake(actor, data, out handshake);
            // The handshake is null on parse and player-count errors and is then logged as JSON
            // null.
            var s = JsonConvert.SerializeObject(handshake);
            gameLog.Debug(s);

            if (error == NetChannelError.Success) {
                if (this.gameLiftManager != null) {
                    this.gameLiftManager.ProcessHandshake(this, actor, handshake);
                }
                else {
                    // No players
                    var reservedPlayers = new List<ReservedPlayer>();
                    HandleActorJoin(actor, reservedPlayers);
                }
            }
            else {
                gameLog.Debug("Dropping connection because of error: " + error);
                
                SendErrorCode(actor, error);
            }
        }

        /// <summary>
        /// Data from an actor still awaiting its handshake is dropped unless it arrived on the
        /// handshake channel.
        /// </summary>
        private void ClientReceivedData(int clientIndex, byte[] data, int channelIndex) {
            var actor = this.GetActorFromClientIndex(clientIndex);
            switch (actor.state) {
                case ActorState.AwaitingHandshake:
                    if (channelIndex == NetChannel.HandshakeChannelReliable) {
                        ProcessHandshake(actor, data);
                    }
                    break;
                case ActorState.Connected:
                    this.ReceiveGameMessage(actor, data);
                    break;
            }
        }

        /// <summary>
        /// Fills the actor's input ids, spectator flag and nickname from the handshake; the
        /// returned code is Success, InternalServerError for parse failure or more than 4 players,
        /// or VersionMismatch.
        /// </summary>
        private NetChannelError ValidateHandshake(Actor actor, byte[] data, out ConnectionHandshake handshake) {
            NetChannelError error = NetChannelError.Success;

            this.bitStreamReader.SetContent(data, 0);
            ConnectionHandshake h = new ConnectionHandshake();
            if (h.Serialize(this.bitStreamReader)) {
                if (this.gameLiftManager != null) {
                    // The player list is appended before the count check, so RemoveActor can later
                    // release these sessions even when the handshake is rejected.
                    actor.players.AddRange(h.players);
                }
                int playerCount = h.players.Count; 
                if (playerCount > 4) {
                    this.gameLog.Debug("----- PLAYER COUNT TOO HIGH " + playerCount);
                    handshake = null;
                    error = NetChannelError.InternalServerError;
                }
                else {
                    int[] inputIDs = new int[playerCount];
                    for (int i = 0; i < playerCount; i++) {
                        var player = h.players[i];
                        inputIDs[i] = player.GetInputId();
                    }
                    actor.inputIDs = inputIDs;
                    actor.isSpectator = h.isSpectator;
                    actor.nickname = h.nickname.stringValue;
                    handshake = h;

                    // On a version mismatch the actor fields and the handshake are still filled
                    // in; only the returned code differs.
                    var expectedVersion = GameLogic.Utility.Version.GetVersion(this.gamePlatform);

                    if(handshake.version.stringValue != expectedVersion) {
                        error = NetChannelError.VersionMismatch;
                    }
                }
            } else {
                this.gameLog.Debug("Failed to deserialize connection handshake");
                handshake = null;
                error = NetChannelError.InternalServerError;
            }

            return error;
        }

        /// <summary>
        /// Each message becomes one pooled batch queued for the next tick; on a decode error
        /// nothing is queued, and the raw bytes are logged as Base64.
        /// </summary>
        private void ReceiveGameMessage(Actor actor, byte[] data) {
            var serverCommands = serverCommandPool.New();
            this.bitStreamReader.SetContent(data, 0);
            try {
                this.serverCommandSerializer.Deserialize(this.bitStreamReader, serverCommands);
                ProcessServerCommands(serverCommands, actor.actorNr);
            } catch (Exception e) {
                string payload64 = Convert.ToBase64String(data);
                gameLog.Debug(e.GetType() + " occured while deserializing commands from actor " + actor.actorNr + "(" + actor.nickname + "). Exception: " + e.ToString());
                gameLog.Debug("Bad payload bytes");
                gameLog.Debug(payload64);
            }
        }

        /// <summary>
        /// Drops reserved slots whose connectionTimeoutTime has passed, where values of 0 or less
        /// mean no timeout; it walks from the end so that removals made by RemoveReservedPlayer do
        /// not skip entries.
        /// </summary>
        void CheckReservedSlots() {
            bool reservedSlotTimedOut = false;
            for (int i = game.reservedPlayers.Count - 1; i >= 0; i--) {
                var reservedPlayer = game.reservedPlayers[i];
                if (reservedPlayer.connectionTimeoutTime > 0 && totalTimeElapsed >= reservedPlayer.connectionTimeoutTime) {
                    gameLog.Debug("Reserved slot timed out: " + reservedPlayer.playerId);
                    if (matchData != null) {
                        this.gameLiftManager.RemovePlayerSessionByPlayerId(matchData.gameSessionId, reservedPlayer.playerId);
                    }
                    game.RemoveReservedPlayer(reservedPlayer.playerId, false);
                    reservedSlotTimedOut = true;
                }
            }

            // Shutdown is queued only if a slot timed out in this very call, no reserved slots are
            // left and nobody is playing.
            if (game.reservedPlayers.Count == 0 && reservedSlotTimedOut && game.gameState.playerCount == 0) {
                gameLog.Debug("All reserved players have timed out. Terminating game session...");
                QueueEvent(ServerEvent.Type.Shutdown);
            }
        }

        /// <summary>
        /// Reconnect is allowed only in ranked matches that are past the WaitingForConnections
        /// phase.
        /// </summary>
        private bool AllowReconnect() {
            return this.game.IsRankedMatch() && this.game.gameState.gameMode != GameState.GameMode.WaitingForConnections;
        }

        /// <summary>
        /// Walks backwards because DisconnectActor removes the actor from this list during the
        /// loop.
        /// </summary>
        void UpdateActors() {
            for (int i = this.actors.Count - 1; i >= 0; i--) {
                var actor = this.actors[i];
                if (actor.disconnectAt > 0.0f && this.totalTimeElapsed > actor.disconnectAt) {
                    var allowReconnect = this.AllowReconnect();
                    this.DisconnectActor(actor, allowReconnect);
                }
                else {
                    var gameActor = this.game.gameState.GetActor(actor.actorNr);
                    if (gameActor != null) {
                        // Actors not due for disconnect get their ping refreshed from NetLib's
                        // round-trip time.
                        gameActor.ping = (uint)this.server.ClientRoundTripTime(actor.clientIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Services NetLib first, then sends only if ticks ran, then checks timeouts, and finally
        /// handles every pending network event, freeing each one after use.
        /// </summary>
        private void NetworkUpdate(double time, int ticksProcessed) {
            this.server.Service(time);

            if (ticksProcessed > 0) {
                SendMessages();
            }

            CheckReservedSlots();
            UpdateActors();

            NetLib.NetworkEvent evt;
            while (this.server.GetEvent(out evt)) {
                switch (evt.type) {
                    case NetworkEvent.Type.ClientConnected:
                        this.ClientConnected(evt.clientIndex);
                        break;
                    case NetworkEvent.Type.ClientData:
                        this.ClientReceivedData(evt.clientIndex, evt.message.data, evt.message.channel);
                        break;
                    case NetworkEvent.Type.ClientDisconnected:
                        var allowReconnect = this.AllowReconnect();
                        gameLog.Debug(string.Format("---- NetworkUpdate: Disconnecting client - allowReconnect: {0}", allowReconnect));
                        this.ClientDisconnected(evt.clientIndex, allowReconnect);
                        break;
                }
                this.server.FreeEvent(evt);
            }
        }

        /// <summary>
        /// Pads the frame to Game.UpdateInterval: it sleeps the whole milliseconds that remain and
        /// then busy-waits the sub-millisecond rest, returning the seconds actually waited as
        /// measured by the stopwatch.
        /// </summary>
        float WaitForFrame(Stopwatch stopWatch, float frameTime) {
            // note: usually expect frameDuration to be slightly less than targetFrameTime,
            // because the time at end of the frame includes the overhead of flipping the buffers
            const float targetSimFramePeriod = Game.UpdateInterval;
            const float targetFrameTime = targetSimFramePeriod;

            int sleepTimeInMs;
            float timeToWaitInSeconds = 0.0f;

            // E.g. with an interval of 0.016 s and a 0.004 s frame it waits 0.012 s and sleeps
            // (int)(12.0) ms or one less after float rounding; an overrunning frame sleeps 0 and
            // waits 0.
            if (frameTime < targetFrameTime) {
                const int wakeupTime = 0;
                timeToWaitInSeconds = targetFrameTime - frameTime;
                var timeToSleepInMs = (int)(timeToWaitInSeconds * 1000);
                sleepTimeInMs = timeToSleepInMs - wakeupTime;
                sleepTimeInMs = System.Math.Max(sleepTimeInMs, 0);
            } else {
                sleepTimeInMs = 0;
            }


            var timeAtEndOfFrame = stopWatch.ElapsedTicks;
            float numSecondsWaited = 0.0f;
            if (sleepTimeInMs > 0) {
                Thread.Sleep(sleepTimeInMs);
            }
            // Spins until the measured wait reaches the target, which covers the part lost when
            // converting to whole milliseconds; with a target of 0 it runs once.
            do
                numSecondsWaited = this.TimeFromCurrent(stopWatch, timeAtEndOfFrame);
            while (numSecondsWaited < timeToWaitInSeconds);

            return numSecondsWaited;
        }

        /// <summary>
        /// Runs on the loop thread between frames; each case casts data to the type its queuer
        /// used.
        /// </summary>
        void ProcessServerEvent(ServerEvent evt) {
            switch (evt.type) {
                // Builds a fresh game, applies any match data, and then either activates the
                // session through the gameLiftManager or, without one, sets up one local reserved
                // party-leader slot with the configured match type.
                case ServerEvent.Type.StartServer:
                    this.CreateNewGame();
                    if (evt.data != null) {
                        this.ProcessMatchData((MatchData)evt.data);
                    }

                    if (this.gameLiftManager != null) {
                        gameLog.Debug("Activating game session");

                        // only activate the game session once, right at the start
                        this.gameLiftManager.ActivateGameSession();
                    }
                    else {
                        // local only testing
                        var reservedPlayer = new ReservedPlayer();
                        reservedPlayer.SetActorNrInputId(1, 0);
                        reservedPlayer.partyLeader = true;
                        this.game.AddReservedPlayer(reservedPlayer);
                        this.game.SetMatchType(this.startupConfig.matchType);
                    }

                    // Recording is considered only on platforms that allow it and only for ranked
                    // or unranked matches; the reserved slot count goes along with the event.
                    if (this.gamePlatform.CanRecordMatches() && (this.game.IsRankedMatch() || this.game.IsUnrankedMatch())) {
                        this.QueueEvent(
                                ServerEvent.Type.CheckToRecord,
                                this.game.reservedPlayers.Count
                        );
                    }

                    break;

                case ServerEvent.Type.ActorJoined:
                    // The data here is an ActorJoinedServerEvent, so the join runs on the loop
                    // thread.
                    var actorJoinedServerEvent = (ActorJoinedServerEvent)evt.data;
                    this.HandleActorJoin(actorJoinedServerEvent.actor, actorJoinedServerEvent.reservedPlayers);
                    break;

                case ServerEvent.Type.RemoveActorWithError:
                    this.SendErrorCode((Actor)evt.data, NetChannelError.InternalServerError);
                    break;
                
                case ServerEvent.Type.ActorQuitMatch:
                    this.ActorQuitMatch((int)evt.data);
                    break;

                // Adds the new reserved slots and, because this.matchData is already set, keeps
                // the match type set on first arrival.
                case ServerEvent.Type.UpdateMatchData:
                    // update game player session data, mostly of interest for early joiners
                    this.ProcessMatchData((GameServer.MatchData)evt.data);
                    this.gameLiftManager.ResetBackfilling();
                    break;

                // Calls Kill directly; MainGameLoop sees isRunning false right after this event
                // drain.
                case ServerEvent.Type.Shutdown:
                    if (this.gameLiftManager != null) {
                        this.gameLiftManager.ResetBackfilling();
                    }
                    this.Kill();
                    break;

                // Delayed shutdown: every actor gets the error code now and Kill follows one
                // second later.
                case ServerEvent.Type.ShutdownWithReason: {
                    var error = (NetChannelError)evt.data;
                    this.ShutdownWithReason(error);
                    break;
                }

                case ServerEvent.Type.LogException: {
                    var exception = (Exception)evt.data;
                    this.errorReporter.ReportError(exception);
                    break;
                }

                // A failed stats update ends the match with FailedToUpdateRankedStats instead of
                // continuing.
                case ServerEvent.Type.UpdatePlayerStats: {
                    var updatePlayerStatsResponse = (UpdatePlayerStats.Response)evt.data;
                    if (updatePlayerStatsResponse.status == GameLogic.WebService.Model.UpdatePlayerStats.Response.Status.SUCCESS) {
                        gameLog.Debug("Update ranked stats success");
                        this.game.ReceiveUpdatedPlayerProfiles(updatePlayerStatsResponse);
                    }
                    else {
                        this.ShutdownWithReason(NetChannelError.FailedToUpdateRankedStats);
                    }
                    break;
                }
                // The data is the reserved slot count queued at StartServer.
                case ServerEvent.Type.CheckToRecord: 
                    gameLog.Debug("Checking to see if should record");
                    this.spectateManager.CheckToRecord(this, (int)evt.data);
                    break;
                case ServerEvent.Type.StartRecording: {
                    var recordingFileName = (string)evt.data;
                    gameLog.Debug("Starting recording: " + recordingFileName);
                    this.game.SetupGameForRecording(recordingFileName);
                    break;
                }
            }
        }

        /// <summary>
        /// The Shutdown event is due one second of server time later, so it runs on a later frame's
        /// drain.
        /// </summary>
        private void ShutdownWithReason(NetChannelError error) {
            this.SendErrorCodeToAllActors(error);
            // Give some time for the players to receive this message
            this.QueueEvent(ServerEvent.Type.Shutdown, null, this.totalTimeElapsed + 1.0f);
        }

        /// <summary>
        /// Each matchmaking player becomes a reserved slot that times out 60 seconds from now; here
        /// "gold" maps to Red and every other name, "none" included, maps to Blue.
        /// </summary>
        void ProcessMatchData(MatchData matchData) {
            if (matchData.matchmakingData != null) {
                var reservedPlayers = new List<ReservedPlayer>();
                foreach (var team in matchData.matchmakingData.teams) {
                    var teamColor = team.name == "gold" ? Team.Color.Red : Team.Color.Blue;
                    foreach (var player in team.players) {
                        gameLog.Debug("Adding reserved player with player id " + player.playerId);
                        var reservedPlayer = new ReservedPlayer();
                        reservedPlayer.SetPlayerId(player.playerId);
                        reservedPlayer.team = teamColor;
                        reservedPlayer.preferredRole = player.preferredRole;
                        reservedPlayer.connectionTimeoutTime = this.totalTimeElapsed + ActorConnectionTimeoutSeconds;
                        reservedPlayer.partyLeader = player.partyLeader;
                        reservedPlayers.Add(reservedPlayer);
                    }
                }
                this.game.AddReservedPlayers(reservedPlayers);
                // Match type is taken only from the first match data received, while
                // this.matchData is always replaced, even when it has no matchmaking data.
                if (this.matchData == null) {
                    this.game.SetMatchType(matchData.matchType);
                } 
            }
            this.matchData = matchData;
        }

        /// <summary>
        /// Fixed-step loop: events, frame padding, a network receive pass, one or two simulation
        /// ticks, then a network pass that sends state; it runs until isRunning is false.
        /// </summary>
        void MainGameLoop() {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            float leftOverNetworkTime = 0.0f;
            long ticksAtStartOfFrame = stopWatch.ElapsedTicks;

            const float MinSimTime = Game.UpdateInterval;
            // Clamping the accumulator to between one and two intervals means every frame runs at
            // least one tick and at most two, so time lost to a stall is dropped rather than
            // caught up.
            const float MaxSimTime = 2 * Game.UpdateInterval;       // per frame

            this.isRunning = true;
            while (this.isRunning) {

                ServerEvent evt;
                while (TryDequeueServerEvent(out evt)) {
                    ProcessServerEvent(evt);
                }

                // Stops right after a Shutdown event instead of simulating one more frame.
                if (!this.isRunning) {
                    break;
                }

                // Time from the end of the previous frame's work to now, which is mostly this
                // frame's event processing.
                var ticksAtEndOfFrame = stopWatch.ElapsedTicks;
                float timeElapsedInSeconds = TimeDifference(ticksAtEndOfFrame, ticksAtStartOfFrame);

                
                // the remaining time in seconds from await
                var numSecondsElapsedAtAwait = WaitForFrame(stopWatch, timeElapsedInSeconds);
                // Work time plus padding is roughly one interval on an unloaded server; it
                // advances both the server clock and the simulation accumulator.
                var overallFrameTimeInSeconds = timeElapsedInSeconds + numSecondsElapsedAtAwait;
                this.totalTimeElapsed += overallFrameTimeInSeconds;
                leftOverNetworkTime += overallFrameTimeInSeconds;

                // don't do too much simulation at once if lagging
                if (leftOverNetworkTime > MaxSimTime) {
                    leftOverNetworkTime = MaxSimTime;
                }
                else if (leftOverNetworkTime < MinSimTime) {
                    leftOverNetworkTime = MinSimTime;
                }

                // Restarts the work timer here, so the next frame's elapsed time covers the
                // network and simulation work below.
                ticksAtStartOfFrame = stopWatch.ElapsedTicks;

                // The first pass receives input with 0 ticks, so nothing is sent yet; before
                // StartServer runs there is no game and the whole frame is idle.
                if (this.game != null) {
                    this.NetworkUpdate(this.totalTimeElapsed, 0);
                }

                if (this.game != null) {
                    int ticksProcessed = 0;
                    // Approximately lets an accumulator a rounding error below one interval still
                    // run its tick; e.g. 1.5 intervals runs one tick and carries 0.5 to the next
                    // frame.
                    while (leftOverNetworkTime >= MinSimTime || Mathf.Approximately(leftOverNetworkTime - MinSimTime, 0f)) {
                        RunSim();

                        if (this.game.spectateRecorder.isRecording) {
                            this.game.spectateRecorder.Record(this.game, this.gameHistory);
                        }

                        ++ticksProcessed;

                        leftOverNetworkTime -= MinSimTime;
                    }

                    // Sends snapshots and client commands once per frame, not once per tick.
                    NetworkUpdate(this.totalTimeElapsed, ticksProcessed);
                }
            }

            gameLog.Debug("Main game loop terminating");
        }

        /// <summary>
        /// NetLib takes the length in bits, so the byte count is multiplied by 8.
        /// </summary>
        void SendMessageWithType(Actor actor, byte[] msg, int length, byte netChannel) {
            // Convert bytes to bits
            this.server.SendMessage(actor.clientIndex, netChannel, msg, length * 8);
        }

        /// <summary>
        /// Broadcast reaches only Connected actors; actors still hand-shaking are skipped.
        /// </summary>
        void SendMessageWithType(byte[] msg, int length, byte netChannel) {
            foreach (var actor in this.actors) {
                if (actor.state == ActorState.Connected) {
                    this.SendMessageWithType(actor, msg, length, netChannel);
                }
            }
        }

        /// <summary>
        /// Takes the simulation actor and looks up its network actor by actorNr; the snapshot is
        /// built for that actor from the game, the history and its serverSimTick.
        /// </summary>
        private void SendGameStateToActor(GameLogic.Actor actor) {
            this.memoryStream.Seek(0L, SeekOrigin.Begin);
            this.bitStreamWriter.SetStream(this.memoryStream);

            int length;
            // The serializer's length leaves out the buffered tail bits; the flush after it writes
            // them out, so the length sent is taken after the flush.
            gameStateSerializer.GenerateSnapshotForActor(this.bitStreamWriter, this.game, this.gameHistory, actor.actorNr, actor.serverSimTick, false, out length);

            var netActor = this.GetActor(actor.actorNr);
            this.bitStreamWriter.Flush();
            this.SendMessageWithType(netActor, memoryBuffer, this.bitStreamWriter.GetBytesProcessed(), NetChannel.StateChannelUnreliable);
        }

        /// <summary>
        /// Sends each command the game produced this frame, broadcasting or targeting a single
        /// actor; commands for unknown actors are dropped, and the game's list is always cleared
        /// afterwards.
        /// </summary>
        void SendClientCommands() {
            this.game.GetClientCommands(this.clientCommands);
            if (this.clientCommands.Count > 0) {

                foreach (var command in this.clientCommands) {
                    var commandBytes = this.clientCommandSerializer.SerializeToBytes(command);

                    // broadcast message when ActorNr is -1
                    if (command.actorNr == GameLogic.ClientCommands.ClientCommand.EveryoneActorNr) {
                        SendMessageWithType(commandBytes, commandBytes.Length, NetChannel.CommandChannelReliable);
                    }
                    else {
                        // A null actor here means the target has already left, so the command is
                        // skipped.
                        var actor = this.GetActor(command.actorNr);
                        if (actor != null) {
                            SendMessageWithType(actor, commandBytes, commandBytes.Length, NetChannel.CommandChannelReliable);
                        }
                    }
                }
            }

            this.game.ClearClientCommands();
        }

        // Frame ticks are 0.01666666 secs (60fps)
        void SendMessages() {
            // Send game state to all connected actors.
            for (int i = 1; i < this.game.gameState.actorCount; ++i) {
                // Indexing starts at 1, so the entry at index 0 of gameState.actors is never sent
                // a snapshot.
                GameLogic.Actor actor = this.game.gameState.actors[i];

                var netActor = this.GetActor(actor.actorNr);
                if (netActor != null) {
                    // The counter advances once per SendMessages call; e.g. with
                    // snapshotSendInterval 3 an actor gets every third frame's snapshot.
                    netActor.ticksSinceSnapshot++;
                }
                if (netActor != null && netActor.state == ActorState.Connected) {                     
                    if (netActor.ticksSinceSnapshot >= Game.gameConfiguration.gameParams.snapshotSendInterval) {
                        netActor.ticksSinceSnapshot = 0;
                        SendGameStateToActor(actor);
                    }
                }
            }

            SendClientCommands();
        }

        /// <summary>
        /// Logs to the game's logger at once, but queues the error report so errorReporter is
        /// called from the loop thread.
        /// </summary>
        private void LogException(Exception e, Game game) {
            if (game != null) {
                Game.splunkLogger.Info(LogEvent.Type.Error, game, null, null, e);
            }
            QueueEvent(ServerEvent.Type.LogException, e);
        }

        /// <summary>
        /// Runs one tick: applies every queued batch, advances the game by one interval, records
        /// history and empties the queues, so input arriving before a two-tick frame is applied
        /// only in its first tick.
        /// </summary>
        void RunSim() {
            try {
                this.game.ProcessCommands(this.serverCommandsBySender);
            }
            catch (Exception e) {
                this.gameLog.Debug(e.GetType() + " occured while processing commands. Exception: " + e.ToString());
                this.LogException(e, game);
            }
            // The tick runs even when command processing threw, so one bad batch does not stall
            // the match.
            this.game.Tick(Game.UpdateInterval);

            this.gameHistory.AddHistory(this.game.gameState);

            this.ClearCommandQueue();
        }

        /// <summary>
        /// Empties one actor's pending batches and does nothing when the actor has no entry.
        /// </summary>
        void ClearCommandQueueForActor(int actorNr) {
            if (this.serverCommandsBySender.ContainsKey(actorNr)) {
                this.serverCommandsBySender[actorNr].Clear();
            }
        }

        public void UpdatePlayerStats(Tracker tracker) {
            this.playerStatsUpdater.UpdateStats(this, tracker);
        }

        /// <summary>
        /// Gives the matching reserved slot a fresh 60-second timeout, after which
        /// CheckReservedSlots frees it unless the player reconnects.
        /// </summary>
        public void RankedPlayerDisconnect(ReservedPlayer disconnectedPlayer) {
            for (int i = 0; i < game.reservedPlayers.Count; i++) {
                var reservedPlayer = game.reservedPlayers[i];

                if (reservedPlayer.playerId == disconnectedPlayer.playerId) {
                    var timeout = 60;
                    reservedPlayer.connectionTimeoutTime = totalTimeElapsed + timeout;
                }
            }
        }

        /// <summary>
        /// Passes the recording id, file name and tracker straight to the spectate manager.
        /// </summary>
        public void UploadRandomSpectateRecording(string recordingId, string recordingFileName, Tracker tracker) {
            this.spectateManager.UploadRecording(recordingId, recordingFileName, tracker);
        }
    }
}
