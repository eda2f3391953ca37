/*
 * Holds the whole simulation state of a match, along with lobby and match-flow data. The
 * constructor allocates fixed pools of entities, actors, players and gates once, and counts mark
 * how much of each pool is live. Players and actors stay packed at the front of their arrays:
 * adding takes the slot at the count, and removing copies the last entry into the freed slot.
 * Entities are split two ways: static ones are handed out in order from index 0, and dynamic ones
 * take the first slot not in use. CopyTo writes all of this into another preallocated GameState
 * object by object, so both states must have been built by the constructor.
 */
using System;
using System.Collections.Generic;
using GameLogic.ClientCommands;
using GameLogic.Interfaces;
using GameLogic.Math;
using GameLogic.Utility;
using GameLogic.Utility.Extensions;
using Newtonsoft.Json;

namespace GameLogic
{
    /// <summary>
    /// Marked for the game-state serializer, and implements ICopyable through CopyTo, which copies
    /// into an existing instance rather than creating one.
    /// </summary>
    [GameStateSerializerObject]
    public class GameState : ICopyable<GameState>
    {
        /// <summary>
        /// The numeric values run from None = 0 to End = 4, and maxBitsForWinCondition below is
        /// sized from that last value.
        /// </summary>
        public enum WinCondition
        {
            None = 0,
            Military,
            Economy,
            Snail,
            End,
        }

        /// <summary>
        /// None is 0; End is the last member.
        /// </summary>
        public enum EndGameSnapshot
        {
            None = 0,
            ThatsAmore,
            FamilyReunion,
            FamilyPortrait,
            NonStopSnail,
            HesOnFire,
            HeadShot,
            HatTrick,
            End,            
        }

        /// <summary>
        /// Copied by value as part of MatchState, because MatchState.CopyTo starts with a
        /// whole-struct assignment.
        /// </summary>
        [GameStateSerializerObject]
        public struct EndGameState
        {   
            [GameStateSerializerField]
            public WinCondition winCondition;
            [GameStateSerializerField]
            public Team.Color team;
            [GameStateSerializerField]
            public uint winningEntityId;
            [GameStateSerializerField]
            public Vector2 hexCenter;
            [GameStateSerializerField]
            public EndGameSnapshot endGameSnapshot;
            /// <summary>
            /// Unlike the fields above, snailId and killingEntityPos carry no
            /// GameStateSerializerField attribute.
            /// </summary>
            public uint snailId;
            public Vector2 killingEntityPos;
        };

        [GameStateSerializerObject]
        public struct MatchState
        {
            public EndGameState endGameState;
            public List<GlanceInfo> glances;
            public string id;

            /// <summary>
            /// Always use this rather than default(MatchState). CopyTo clears the destination's
            /// glances list, so a destination whose list is null would throw.
            /// </summary>
            public static MatchState Create()
            {   
                var result = new MatchState{ glances = new List<GlanceInfo>() };
                return result;
            }

            /// <summary>
            /// Replaces id with a fresh random GUID string. CopyTo carries id across, so a copy
            /// shares the source's id until this is called on it.
            /// </summary>
            public void GenerateID()
            {
                id = Guid.NewGuid().ToString();
            }

            // Copies by value, but keeps the destination's own glance list: the list is cleared (no allocation),
            // refilled from this state's glances, and then assigned back to the destination. This avoids generating
            // garbage when the match state is copied every update.
            public void CopyTo(ref MatchState other)
            {   
                // The destination's list reference has to be saved here, because the whole-struct
                // assignment on the next line replaces it with this state's list.
                var otherGlances = other.glances;
                other = this;
                otherGlances.Clear();

                foreach(var glance in glances) {
                    otherGlances.Add(glance);
                }

                // Puts back the destination's own list, now holding the same glances, so the two
                // states never share one list.
                other.glances = otherGlances;
                other.id = id;
            }
        };

        public enum GameMode
        {
            None,
            TeamSelectionGallery,
            Match,
            PostMatch,
            NextLevel,
            WaitingForConnections,
            SkinSelection,
            Tutorial,
            RoleSelect,
            WaitingForRankedScoreUpdate,
            SpectateRandomLoading,
            CustomMatchLobby,
        };

        /// <summary>
        /// Derived from the teams' match points, for example red 2 and blue 1 give 3. It is not
        /// stored separately.
        /// </summary>
        public int gameCount {
            get {
                return redTeam.matchPoints + blueTeam.matchPoints;
            }
        }

        /// <summary>
        /// Looked up from levelId on every access, so changing levelId changes the result straight
        /// away.
        /// </summary>
        public Level level {
            get {
                return Level.GetLevelById(levelId);
            }
        }

        public const int MaxEntities = 500;
        public const int MaxPlayers = 8;

        public const int MaxSpectators = 12;
        /// <summary>
        /// 8 players plus 12 spectators gives 20 slots, and spectators occupy the same players
        /// array.
        /// </summary>
        public const int MaxTotalPlayers = MaxSpectators + MaxPlayers;
        public const int MaxPlayersPerTeam = 4;
        /// <summary>
        /// Evaluates to 21, which is the size of the actors array.
        /// </summary>
        public const int MaxActors = MaxTotalPlayers + 1;
        public const int MaxGateCount = 8;

        /// <summary>
        /// The literal 4 equals the numeric value of WinCondition.End, the largest member. The bit
        /// count is one more than the index of its highest set bit.
        /// </summary>
        public static int maxBitsForWinCondition = GameLogic.Utility.Extensions.Extensions.FindMostSignificantBit(4).index + 1;

        [GameStateSerializerField]
        public int levelId;

        [GameStateSerializerField]
        public int selectedLevelId;

        // These are entities. i.e. everything in the world that is not a player or some other system entity, like a transform gate
        [GameStateSerializerField]
        public int staticEntityCount;
        /// <summary>
        /// Increased by AddEntity and decreased by RemoveEntity. CopyTo carries it across.
        /// </summary>
        [GameStateSerializerField]
        public int dynamicEntityCount;
        /// <summary>
        /// Each slot's entityIndex equals its array index, set once in the constructor.
        /// AddStaticEntity takes slots in order from index 0, and GetEntityByActorNr skips that
        /// prefix.
        /// </summary>
        public Entity[] entities;

        // Actors have both an index (actorIndex) and an actorNr, which is associated with the user id.
        [GameStateSerializerField]
        public int actorCount;
        /// <summary>
        /// Only indices below actorCount are live. Removal swaps the last actor into the gap, so an
        /// actor's index can change.
        /// </summary>
        public Actor[] actors;

        [GameStateSerializerField]
        public int playerCount;
        /// <summary>
        /// Only indices below playerCount are live, and most queries here scan just that prefix.
        /// Removal swaps the last player into the gap.
        /// </summary>
        public Player[] players;

        /// <summary>
        /// Both team properties index the teams array by Team.Index(), so they always return the
        /// same Team objects that the constructor created.
        /// </summary>
        public Team redTeam {
            get {
                return teams[Team.Red.Index()];
            }
        }

        public Team blueTeam {
            get {
                return teams[Team.Blue.Index()];
            }
        }

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float resetDelay = 0;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float resetDuration = 0;

        [GameStateSerializerField]
        public int gateCount;
        public TransformGate[] gates;

        [GameStateSerializerField]
        public float serverTime;

        [GameStateSerializerField]
        public bool paused;

        [GameStateSerializerField]
        public int startGameCountdown;

        [GameStateSerializerField]
        public int totalMatchCount;

        [GameStateSerializerField]
        public int levelBreak;

        /// <summary>
        /// Holds exactly two entries, red and blue. NoneTeam is kept separately and is not in this
        /// array.
        /// </summary>
        public Team[] teams;

        /// <summary>
        /// A struct, so CopyTo copies it through MatchState.CopyTo with ref in order to reuse the
        /// destination's glances list.
        /// </summary>
        public MatchState matchState;

        public string id;

        // contains unprocessed commands from clients
        public List<ClientCommand> clientCommands;

        // The most recently selected random level.
        public Level lastRandomLevel;

        [GameStateSerializerField]
        public bool inMatch;

        /// <summary>
        /// Five entries. CopyTo copies them element by element into the destination's own array.
        /// </summary>
        [GameStateSerializerField]
        public int[] mapPool;

        [GameStateSerializerField]
        public MatchType matchType;

        [GameStateSerializerField]
        public GameMode gameMode;

        [GameStateSerializerField]
        public bool audioEnabled;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float serverTimeToStartGame;
        
        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float serverTimeForSnailLook;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float totalTime;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public int lastPacketSize;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public bool nearWinCondition;

        /// <summary>
        /// Created by the constructor with Color.None. It is not in teams and is not copied by
        /// CopyTo.
        /// </summary>
        public Team NoneTeam = null;

        /// <summary>
        /// Everything is allocated up front. Later adds and removes only reset or copy existing
        /// objects, and CopyTo depends on both states having these arrays filled.
        /// </summary>
        public GameState()
        {
            NoneTeam = new Team(Team.Color.None);
            levelId = 0;
            entities = new Entity[MaxEntities];
            actors = new Actor[MaxActors];
            players = new Player[MaxTotalPlayers];
            teams = new Team[2];
            gates = new TransformGate[MaxGateCount];
            mapPool = new int[5];

            // entityIndex is assigned only here. It ties each Entity object to its slot for the
            // lifetime of this state.
            for(uint entityIndex = 0; entityIndex < MaxEntities; ++entityIndex)
            {
                var entity = new Entity();
                entity.entityIndex = entityIndex;
                entities[entityIndex] = entity;
            }

            for(int i = 0; i < MaxActors; ++i)
            {
                actors[i] = new Actor();
            }

            for (int i = 0; i < MaxTotalPlayers; ++i)
            {
                var player = new Player();
                // New player slots start on Team.None, which matches none of the red, blue or
                // spectator team checks.
                player.team = Team.None;
                players[i] = player;
            }

            teams[Team.Red.Index()] = new Team(Team.Red);
            teams[Team.Blue.Index()] = new Team(Team.Blue);
            
            // Read from the global configuration when the state is constructed. A later change to
            // the configuration does not affect existing states.
            if (Game.gameConfiguration.gameParams.forceBlackTeam) {
                teams[Team.Blue.Index()].blackTeam = true;
            }

            for(int i = 0; i < MaxGateCount; ++i)
            {
                var gate = new TransformGate();
                gates[i] = gate;
            }

            startGameCountdown = 0;
            clientCommands = new List<ClientCommand>();
            matchState = MatchState.Create();
            audioEnabled = true;
        }

        public void GenerateID()
        {
            id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Reuses the slot at playerCount. Reset clears per-player fields, and then identity, team
        /// and timing are set. The class is assigned before playerCount is incremented, so the
        /// queen and skin scans do not see this player yet. The assert is the only guard against
        /// going past 20 slots.
        /// </summary>
        public Player AddPlayer(int actorNr, int inputID, Team.Color team, bool assignPlayerClass, bool aiControlled)
        {            
            Game.staticPlatform.Assert(playerCount < MaxTotalPlayers, "Player count > maxTotalPlayers");
            var p = players[playerCount];
            p.Reset();
            p.playerIndex = playerCount;
            p.id = new Player.ID(actorNr, inputID);
            p.team = team;
            p.lastActiveInputCommandServerTime = serverTime;
            p.aiControlled = aiControlled;
            if (assignPlayerClass) {
                SetAvailablePlayerClass(p);               
            }
            ++playerCount;            
            return p;
        }

        /// <summary>
        /// True only when both teams have exactly one queen. Zero or two queens on either side give
        /// false.
        /// </summary>
        public bool EachTeamHasOneQueen()
        {
            var redTeamQueenCount = QueenCountOnTeam(Team.Color.Red);
            var blueTeamQueenCount = QueenCountOnTeam(Team.Color.Blue);

            if (redTeamQueenCount == 1 && blueTeamQueenCount == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Spectators and players on Team.None count for neither side, so the result depends only
        /// on red and blue membership.
        /// </summary>
        public bool EachTeamHasPlayers() {
            var numRedPlayers = NumberOfPlayersOnTeam(Team.Color.Red);
            var numBluePlayers = NumberOfPlayersOnTeam(Team.Color.Blue);

            if (numRedPlayers >= 1 && numBluePlayers >= 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts only live players. AddPlayer relies on this, because the player being added is
        /// not yet included.
        /// </summary>
        public int QueenCountOnTeam(Team.Color team)
        {
            var queenCount = 0;
            for (var i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (player.IsQueen)
                {
                    if (player.team == team)
                    {
                        ++queenCount;
                    }
                }
            }

            return queenCount;
        }

        /// <summary>
        /// Returns the first non-spectator player with this actorNr, even when the actor has
        /// several inputs. Returns None when there is no match.
        /// </summary>
        public Team.Color GetTeamColorForActor(int actorNr)
        {
            var teamColor = Team.Color.None;
            for (var i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (!player.isSpectator && player.actorNr == actorNr)
                {
                    teamColor = player.team;
                    break;
                }
            }

            return teamColor;
        }

        /// <summary>
        /// In Tutorial mode, an AI player becomes queen only if its team has no queen and at least
        /// one of the team's queen spawn locations is flagged ai. A human becomes queen when
        /// tutorialLevel.spawnAs is "queen" in any letter case, with no queen count check. In every
        /// other mode, the first player to join a team without a queen becomes queen. A queen gets
        /// skin None; any other player becomes a runner with the next free skin.
        /// </summary>
        public void SetAvailablePlayerClass(Player player)
        {
            bool setPlayerQueen = false;
            var gameMode = this.gameMode;
            switch(gameMode) {
                case GameState.GameMode.Tutorial:
                    if (player.aiControlled) {
                        if (QueenCountOnTeam(player.team) == 0) {
                            var team = teams[player.team.Index()];
                            foreach (var spawn in team.queenSpawnLocations) {
                                if (spawn.ai) {
                                    setPlayerQueen = true;
                                    break;
                                }
                            }
                        }
                    } else {
                        // tutorialLevel is read here, so in Tutorial mode it must be set before a
                        // human player is added.
                        if (!tutorialLevel.spawnAs.IsNullOrWhitespace()) {
                            if (tutorialLevel.spawnAs.ToLower() == "queen") {
                                setPlayerQueen = true;
                            }
                        }
                    }
                    break;
                default:
                    if (QueenCountOnTeam(player.team) == 0) {
                        setPlayerQueen = true;
                    }
                    break;
            }
            
            if (setPlayerQueen) {
                player.type = Entity.EntityType.Queen;
                player.entitySkin = Entity.EntitySkin.None;
            } else {
                player.entitySkin = GetNextAvailableSkinForTeam(player.team);
                player.type = Entity.EntityType.Runner;
            }
        }

        /// <summary>
        /// Skin values 1 to 4 map to array slots 0 to 3. Every skin worn by a live player on the
        /// team clears its slot, and the lowest free value wins. For example, if skins 1 and 3 are
        /// taken, skin 2 is returned. When all four are taken, Stripes is returned. Spectators
        /// always get None.
        /// </summary>
        public Entity.EntitySkin GetNextAvailableSkinForTeam(Team.Color team)
        {
            var entitySkin = Entity.EntitySkin.None;

            if (team != Team.Color.Spectator) 
            {
                var availableSkins = new Entity.EntitySkin[4];

                for(var i = 0; i < availableSkins.Length; ++i)
                {
                    availableSkins[i] = (Entity.EntitySkin)(i + 1);
                }

                for (var i = 0; i < playerCount; ++i)
                {
                    var player = players[i];
                    if (player.entitySkin != Entity.EntitySkin.None && player.team == team)
                    {
                        availableSkins[(byte) player.entitySkin - 1] = Entity.EntitySkin.None;
                    }
                }

                for(var i = 0; i < availableSkins.Length; ++i)
                {
                    if (availableSkins[i] != Entity.EntitySkin.None)
                    {
                        entitySkin = availableSkins[i];
                        break;
                    }
                }

                if (entitySkin == Entity.EntitySkin.None)
                {
                    entitySkin = Entity.EntitySkin.Stripes;
                }
            }

            return entitySkin;
        }

        public int NumberOfPlayersOnTeam(Team.Color team)
        {
            var count = 0;
            for (var i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (player.team == team)
                {
                    ++count;
                }
            }

            return count;
        }

        public int NumberOfAIPlayersOnTeam(Team.Color team) {
            var count = 0;
            for (var i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (player.team == team && player.aiControlled)
                {
                    ++count;
                }
            }

            return count;
        }

        /// <summary>
        /// Counts AI players as well as humans. For example, 3 players on a team give 1 open slot,
        /// and the Max keeps the result at 0 when a team is over the limit of 4.
        /// </summary>
        public int NumberOfOpenSlotsOnTeam(Team.Color team) {
            var count = System.Math.Max(0, GameState.MaxPlayersPerTeam - this.NumberOfPlayersOnTeam(team));
            return count;
        }

        /// <summary>
        /// Counts every live non-spectator, including players still on Team.None.
        /// </summary>
        public int NumberOfPlayers()
        {
            var count = 0;
            for (var i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (!player.isSpectator)
                {
                    ++count;
                }
            }

            return count;
        }

        public int NumberOfHumanMatchPlayers() {
            var count = 0;
            for (var i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (PlayerIsHumanMatchPlayer(player))
                {
                    ++count;
                }
            }

            return count;
        }

        public bool PlayerIsHumanMatchPlayer(Player player) {
            var isMatchPlayer = !player.isSpectator && !player.aiControlled;
            return isMatchPlayer;
        }

        /// <summary>
        /// Swap-remove. For example, with 5 players, removing index 1 copies the player at index 4
        /// into slot 1 and leaves 4 live players. Any reference to the old last Player object or to
        /// its index is stale afterwards. The removed player's data is overwritten, not kept.
        /// </summary>
        public void RemovePlayer(int playerIndex)
        {
            Game.staticPlatform.Assert(playerCount > 0, "playercount <= 0");
            Game.staticPlatform.Assert(playerIndex < playerCount, $"playerIndex ({playerIndex}) >= playerCount ({playerCount})");
            if (playerIndex != playerCount - 1)
            {
                var lastPlayer = players[playerCount - 1];
                var currentPosition = players[playerIndex];

                lastPlayer.CopyTo(currentPosition);
                currentPosition.playerIndex = playerIndex;
            }
            playerCount--;
        }

        /// <summary>
        /// Linear scan of the live players. Returns the first match, or null.
        /// </summary>
        public Player GetPlayer(Player.ID id)
        {
            for (int i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (player.id == id)
                {
                    return player;
                }
            }

            return null;
        }

        public Player GetPlayer(int actorNr, int inputID)
        {
            for (int i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (player.actorNr == actorNr && player.inputID == inputID)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Exact string comparison against the full playerId, not the part before the dash.
        /// </summary>
        public Player GetPlayerByPlayerId(string playerId)
        {
            for (int i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (player.playerId == playerId)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Only ready teammates block a skin. The player being asked about is skipped by its ID, so
        /// its own current skin never counts against it.
        /// </summary>
        public bool SkinAvailableForPlayer(Player player, Entity.EntitySkin skin)
        {
            var available = true;
            for (int i = 0; i < playerCount; ++i)
            {
                var remotePlayer = players[i];
                if (player.id != remotePlayer.id && remotePlayer.team == player.team && remotePlayer.ready && remotePlayer.entitySkin == skin)
                {
                    available = false;
                    break;
                }
            }

            return available;
        }

        /// <summary>
        /// Allocates a new list on each call. The player is excluded by actorNr and inputID, and
        /// the same team test also returns fellow spectators for a spectator.
        /// </summary>
        public IEnumerable<Player> GetTeammates(Player currentPlayer)
        {
            var teammates = new List<Player>();

            for (int i = 0; i < playerCount; i++)
            {
                var player = players[i];

                if (player.actorNr == currentPlayer.actorNr && player.inputID == currentPlayer.inputID)
                {
                    continue;
                }

                if (player.team == currentPlayer.team)
                {
                    teammates.Add(player);
                }
            }

            return teammates;
        }

        /// <summary>
        /// Unlike GetTeamColorForActor, this scans every slot of players, including those past
        /// playerCount, and does not skip spectators.
        /// </summary>
        public Team.Color GetActorTeamColor(int actorNr)
        {
            var currentTeam = Team.Color.None;

            foreach(var player in players)
            {
                if (player.actorNr == actorNr)
                {
                    currentTeam = player.team;
                    break;
                }
            }

            return currentTeam;
        }

        /// <summary>
        /// Scans from index 0 for the first slot with inUse false, so it can return a slot below
        /// staticEntityCount if that slot is not in use. Asserts when every slot is in use.
        /// </summary>
        private Entity GetFreeEntity()
        {
            Entity result = null;
            foreach(var entity in entities)
            {
                if(!entity.inUse)
                {
                    result = entity;
                    break;
                }
            }

            // This should never happen!
            Game.staticPlatform.Assert(result != null, "GetFreeEntity returned a null result");
            return result;
        }

        /// <summary>
        /// Takes slots strictly in order from index 0 without checking inUse. The assert allows at
        /// most 499 entities in total. instanceNr is bumped after Initialize, and the Max with 0
        /// keeps it from going negative.
        /// </summary>
        public Entity AddStaticEntity(int actorNr = 0, int inputID = -1)
        {
            Game.staticPlatform.Assert(staticEntityCount + dynamicEntityCount + 1 < MaxEntities, "AddEntity is at maxEntites");

            var entity = entities[staticEntityCount++];

            entity.Initialize();

            entity.instanceNr = System.Math.Max(0, ++entity.instanceNr);
            entity.actorNr = actorNr;
            entity.inputID = inputID;

            return entity;
        }

        /// <summary>
        /// Same as AddStaticEntity, except the slot comes from GetFreeEntity and the dynamic count
        /// is increased.
        /// </summary>
        public Entity AddEntity(int actorNr = 0, int inputID = -1)
        {
            Game.staticPlatform.Assert(dynamicEntityCount + staticEntityCount + 1 < MaxEntities, "AddEntity is at maxEntites");

            var entity = GetFreeEntity();

            entity.Initialize();

            entity.instanceNr = System.Math.Max(0, ++entity.instanceNr);
            entity.actorNr = actorNr;
            entity.inputID = inputID;

            ++dynamicEntityCount;

            return entity;
        }

        /// <summary>
        /// Scans only the first gateCount gates. GateForEntityId below scans the whole array.
        /// </summary>
        public TransformGate GetGateByEntityID(uint entityID)
        {
            TransformGate result = null;

            for (int i = 0; i < gateCount; ++i)
            {
                var gate = gates[i];
                if(gate.entityID == entityID)
                {
                    result = gate;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// An id of 0 always means no entity. The slot is found from the id, and the entity is
        /// returned only if that slot is in use and holds exactly this id. A stored id whose slot
        /// has since been given to an entity with a different id returns null.
        /// </summary>
        public Entity GetEntityByEntityID(uint entityID)
        {
            Entity result = null;

            if (entityID != 0)
            {
                var entityIndex = Entity.EntityIndex(entityID);
                if (entityIndex >= 0 && entityIndex < GameState.MaxEntities)
                {
                    var entity = entities[entityIndex];
                    if(entity.inUse && entityID == entity.id)
                    {
                        result = entity;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Scans every slot, static and dynamic, and returns the first in-use entity with the tag,
        /// or null.
        /// </summary>
        public Entity GetEntityByTag(byte tag) {
            for (int i = 0; i < GameState.MaxEntities; ++i)
            {
                var entity = entities[i];
                if(entity.inUse)
                {
                    if(entity.tag == tag) {
                        return entity;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Starts at staticEntityCount, so static entities are never matched by actor and input.
        /// </summary>
        public Entity GetEntityByActorNr(int actorNr, int inputID)
        {
            for (int i = staticEntityCount; i < MaxEntities; ++i)
            {
                var entity = entities[i];
                if(entity.inUse)
                {
                    if(entity.actorNr == actorNr && entity.inputID == inputID) {
                        return entity;
                    }
                }
            }

            return null;
        }

        //Returns the entity reference of the parent corresponding to type.
        //If there are multiple references of the same type, then you can set index = 0...Count. 
        //returns null if none found.
        public Entity GetEntityReferenceOfType(Entity parent, Entity.EntityType entityType, int index = 0)
        {
            // The index counts only references that resolve to live entities of the requested
            // type. For example, with references A of type X, B of type Y and C of type X, index 1
            // for type X returns C. References that no longer resolve are skipped.
            Entity result = null;
            int foundIndex = 0;
            for (int i = 0; i < parent.entityReferenceCount; ++i)
            {
                var entity = GetEntityByEntityID(parent.entityReferenceIds[i]);
                if (entity != null && entity.entityType == entityType)
                {
                    if (foundIndex == index)
                    {
                        result = entity;
                        break;
                    }
                    foundIndex++;
                }
            }

            return result;
        }

        public Player GetQueenPlayerForTeam(Team.Color team)
        {
            for (int i = 0; i < playerCount; ++i)
            {
                var player = players[i];
                if (player.team == team && player.IsQueen)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the queen player first, then looks up that player's dynamic entity by actorNr
        /// and inputID. Returns null if either lookup fails.
        /// </summary>
        public Entity GetQueenEntityForTeam(Team.Color team)
        {
            var queenPlayer = GetQueenPlayerForTeam(team);
            if (queenPlayer != null)
            {
                var entity = GetEntityByActorNr(queenPlayer.actorNr, queenPlayer.inputID);
                return entity;
            }

            return null;
        }

        /// <summary>
        /// The slot is found from the id's index alone, without the full-id comparison used by
        /// GetEntityByEntityID. dynamicEntityCount is decreased without any condition.
        /// </summary>
        public void RemoveEntity(uint id)
        {
            var entityIndex = Entity.EntityIndex(id);

            Game.staticPlatform.Assert(entityIndex < MaxEntities && entityIndex >= 0);
            var entity = entities[entityIndex];
            entity.inUse = false;

            entity.interactionLayer = Entity.InteractionLayer.None;
            --dynamicEntityCount;
        }

        /// <summary>
        /// Reuses the slot at actorCount and resets both sim ticks to 0.
        /// </summary>
        public Actor AddActor(int actorNr)
        {
            Game.staticPlatform.Assert(actorCount < MaxActors);
            var actor = actors[actorCount];
            actor.actorIndex = actorCount;
            actor.actorNr = actorNr;
            actor.simTick = 0;
            actor.serverSimTick = 0;
            ++actorCount;
            return actor;
        }

        /// <summary>
        /// Swap-remove, like RemovePlayer: the last actor is copied into the gap and takes its
        /// index.
        /// </summary>
        public void RemoveActorByActorIndex(int actorIndex)
        {
            Game.staticPlatform.Assert(actorCount > 0);
            Game.staticPlatform.Assert(actorIndex < actorCount);

            if(actorIndex != actorCount - 1)
            {
                var lastActor = actors[actorCount - 1];
                var currentActorPosition = actors[actorIndex];

                lastActor.CopyTo(currentActorPosition);
                currentActorPosition.actorIndex = actorIndex;
            }
            --actorCount;
        }

        /// <summary>
        /// Returns the first live actor with this actorNr, or null.
        /// </summary>
        public Actor GetActor(int actorNr)
        {
            for (int i = 0; i < actorCount; ++i)
            {
                var actor = actors[i];
                if (actor.actorNr == actorNr)
                {
                    return actor;
                }
            }

            return null;
        }

        public void AddClientCommand(ClientCommand command)
        {
            clientCommands.Add(command);
        }

        public void ClearClientCommands()
        {
            clientCommands.Clear();
        }

        /// <summary>
        /// Entities that are in use are copied in full, but for a free slot only the destination's
        /// inUse flag is cleared, and its other data is left as it was. Actors, players and gates
        /// are copied across their whole arrays regardless of the counts. NoneTeam, clientCommands
        /// and tutorialLevel are not copied, and lastRandomLevel is shared by reference.
        /// </summary>
        public void CopyTo(GameState gameState)
        {
            gameState.levelId = levelId;
            gameState.selectedLevelId = selectedLevelId;

            gameState.gameMode = gameMode;
            gameState.matchType = matchType;

            gameState.dynamicEntityCount = dynamicEntityCount;
            for (var i = 0; i < MaxEntities; ++i)
            {
                var entity = entities[i];
                if (entity.inUse)
                {
                    entity.CopyTo(gameState.entities[i]);
                }
                else
                {
                    gameState.entities[i].inUse = false;
                }
            }

            gameState.actorCount = actorCount;
            for (var i = 0; i < actors.Length; ++i)
            {
                actors[i].CopyTo(gameState.actors[i]);
            }

            gameState.playerCount = playerCount;
            for (var i = 0; i < players.Length; ++i)
            {
                players[i].CopyTo(gameState.players[i]);
            }

            redTeam.CopyTo(gameState.redTeam);
            blueTeam.CopyTo(gameState.blueTeam);

            gameState.gateCount = gateCount;
            for (var i = 0; i < gates.Length; ++i)
            {
                gates[i].CopyTo(gameState.gates[i]);
            }

            for(var i = 0; i < mapPool.Length; ++i)
            {
                gameState.mapPool[i] = mapPool[i];
            }

            gameState.serverTime = serverTime;
            gameState.paused = paused;
            gameState.startGameCountdown = startGameCountdown;
            gameState.totalMatchCount = totalMatchCount;
            gameState.levelBreak = levelBreak;
            // Passed by ref so the destination keeps its own glances list, as described on
            // MatchState.CopyTo.
            matchState.CopyTo(ref gameState.matchState);

            gameState.staticEntityCount = staticEntityCount;           
            
            gameState.serverTimeToStartGame = serverTimeToStartGame;
            gameState.serverTimeForSnailLook = serverTimeForSnailLook;
           
            gameState.resetDelay = resetDelay;
            gameState.resetDuration = resetDuration;
            
            gameState.lastRandomLevel = lastRandomLevel;
            gameState.inMatch = inMatch;
            gameState.audioEnabled = audioEnabled;
            gameState.totalTime = totalTime;
            gameState.id = id;
            gameState.lastPacketSize = lastPacketSize;
            gameState.nearWinCondition = nearWinCondition;
        }

        public TransformGate GateForEntityId(uint entityID) {
            TransformGate result = null;
            for (var i = 0; i < gates.Length; ++i)
            {
                var gate = gates[i];
                if (gate.entityID == entityID)
                {
                    result = gate;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Read by SetAvailablePlayerClass for human players in Tutorial mode. CopyTo does not copy
        /// it.
        /// </summary>
        public TutorialLevel tutorialLevel;

        public bool inTutorial { get { return gameMode == GameMode.Tutorial; } }
    }
}
