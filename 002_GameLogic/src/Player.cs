/*
 * Describes one player slot: an identity made of an actor number and an input id, team, role and
 * skin, lobby flags, and a 60-entry ring buffer of input commands. GameState reuses Player
 * objects, so Reset and CopyTo overwrite fields in place. Commands are added with a count that
 * only grows, each stored at count modulo 60, and readers walk backwards from the newest one.
 */
using System;
using GameLogic.Interfaces;
using GameLogic.Utility;
using GameLogic.WebService.Model;

namespace GameLogic
{
    [GameStateSerializerObject]
    public class Player : ICopyable<Player>
    {
        /// <summary>
        /// default(ID) is (0, 0), which IsValid accepts. The -1 defaults apply only when this
        /// constructor is called.
        /// </summary>
        public struct ID : IEquatable<ID>
        {
            public int actorNr;
            public int inputID;

            public ID(int actorNr = -1, int inputID = -1)
            {
                this.actorNr = actorNr;
                this.inputID = inputID;
            }

            public bool IsValid {
                get {
                    return actorNr >= 0 && inputID >= 0;
                }
            }

            public bool Equals(ID other)
            {
                return other.actorNr == actorNr && other.inputID == inputID;
            }

            /// <summary>
            /// Unboxes the argument directly, so an argument that is not a boxed ID throws rather
            /// than returning false.
            /// </summary>
            public override bool Equals(object other)
            {
                return Equals((ID)other);
            }

            /// <summary>
            /// For example, actorNr 2 and inputID 0 give 17 * 31 + 2 = 529, then 529 * 31 + 0 =
            /// 16399.
            /// </summary>
            public override int GetHashCode()
            {
                var hash = 17;
                hash = hash * 31 + actorNr;
                hash = hash * 31 + inputID;
                return hash;
            }

            public static bool operator ==(ID lhs, ID rhs)
            {
                return lhs.Equals(rhs);
            }

            public static bool operator !=(ID lhs, ID rhs)
            {
                return !lhs.Equals(rhs);
            }
        }

        /// <summary>
        /// Returns the text before the first dash, so "a-b-3" gives "a". A string with no dash is
        /// returned whole.
        /// </summary>
        public static string GetUserId(string playerId) {
            var splitted = playerId.Split(new []{'-'});
            return splitted[0];
        }

        /// <summary>
        /// Parses the text after the last dash, so "a-b-3" gives 3. A part that is not a number
        /// makes int.Parse throw.
        /// </summary>
        public static int GetInputId(string playerId) {
            var splitted = playerId.Split(new []{'-'});
            return int.Parse(splitted[splitted.Length - 1]);
        }

        /// <summary>
        /// Null when playerId is null. After Reset, playerId is empty, so this returns an empty
        /// string.
        /// </summary>
        public string externalPlayerId {
            get {
                if (playerId != null) { 
                    return Player.GetUserId(playerId);
                } else {
                    return null;
                }
            }
        }

        [GameStateSerializerField]
        public int playerIndex;

        public ID id;

        public const string DefaultNickname = "noname";
        public string nickname;

        public string displayNickname;

        [GameStateSerializerField]
        public bool ready;

        [GameStateSerializerField]
        public bool partyLeader;  

        public int actorNr { get { return id.actorNr; } }
        public int inputID { get { return id.inputID; } }

        public bool IsQueen
        {
            get {
                return type == Entity.EntityType.Queen;
            }
        }

        [GameStateSerializerField]
        public Entity.EntityType type;

        [GameStateSerializerField]
        public Entity.EntitySkin entitySkin;

        [GameStateSerializerField]
        public Team.Color team;

        [GameStateSerializerField]
        public int superlativeVote;

        [GameStateSerializerField]
        public PreferredRole preferredRole;

        [GameStateSerializerField]
        public bool aiControlled;

        public string playerId;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public uint lastInputCommandBufferSimTick;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float lastInputCommandServerTime = -1f;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float lastActiveInputCommandServerTime;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public bool inParty;

        [GameStateSerializerField]
        public bool wantsRematch;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public int inputCommandBufferCount;

        // InputCommand history
        public ServerCommands.InputCommand[] inputCommandBuffer = new ServerCommands.InputCommand[60];

        /// <summary>
        /// Starts at End, which is not one of the team colors.
        /// </summary>
        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public Team.Color teamComms = Team.Color.End;

        [GameStateSerializerField(false, 0, false, 0, GameStateSerializer.DeltaEncodingType.Normal)]
        public float lastEmoteTime;

        public bool isSpectator { get { return team == Team.Color.Spectator; } }

        /// <summary>
        /// Leaves id, team, playerIndex, superlativeVote, preferredRole, teamComms and
        /// lastActiveInputCommandServerTime alone. AddPlayer sets identity, team and timing itself
        /// after calling this.
        /// </summary>
        public void Reset()
        {
            ready = false;
            playerId = "";
            inputCommandBufferCount = 0;
            lastInputCommandBufferSimTick = 0;
            lastInputCommandServerTime = 0;
            type = Entity.EntityType.Runner;
            nickname = "";
            entitySkin = Entity.EntitySkin.None;
            inParty = false;
            partyLeader = false;
            wantsRematch = false;
            aiControlled = false;
            lastEmoteTime = 0;
        }

        /// <summary>
        /// Writes into an existing Player. The input buffer is copied element by element into the
        /// destination's own 60-entry array, so the two players never share it. displayNickname is
        /// not among the copied fields.
        /// </summary>
        public void CopyTo(Player player)
        {
            player.playerIndex = playerIndex;
            player.id.actorNr = id.actorNr;
            player.id.inputID = id.inputID;
            player.playerId = playerId;
            player.nickname = nickname;
            player.ready = ready;
            player.superlativeVote = superlativeVote;
            player.type = type;
            player.entitySkin = entitySkin;
            player.team = team;
            player.teamComms = teamComms;
            player.aiControlled = aiControlled;
            player.inputCommandBufferCount = inputCommandBufferCount;
            inputCommandBuffer.CopyTo(player.inputCommandBuffer, 0);
            player.lastInputCommandBufferSimTick = lastInputCommandBufferSimTick;
            player.lastInputCommandServerTime = lastInputCommandServerTime;
            player.lastActiveInputCommandServerTime = lastActiveInputCommandServerTime;
            player.inParty = inParty;
            player.partyLeader = partyLeader;
            player.wantsRematch = wantsRematch;
            player.lastEmoteTime = lastEmoteTime;
            player.preferredRole = preferredRole;            
        }

        public void AddInputCommandToInputBuffer(ServerCommands.InputCommand inputCommand, float serverTime)
        {
            // NOTE: Only take the latest input (there might be similar inputs added in the server's update loop for the same tick, so we want to take the last one)
            if (inputCommand.clientSimTick > lastInputCommandBufferSimTick)
            {
                var gamestateInputCommand = this;
                var cachedInputCommandCount = gamestateInputCommand.inputCommandBufferCount;
                // The count keeps growing, and only its remainder picks the slot. For example, the
                // 61st command (count 60) overwrites slot 0.
                var inputBufferIndex = cachedInputCommandCount++ % inputCommandBuffer.Length;
                inputCommandBuffer[inputBufferIndex] = inputCommand;
                gamestateInputCommand.inputCommandBufferCount = cachedInputCommandCount;
                lastInputCommandBufferSimTick = inputCommand.clientSimTick;
            }
        }

        /// <summary>
        /// Finds the newest rising edge: a command where a key in the mask is down and the command
        /// before it had none of those keys down. The search walks back from the newest command,
        /// skipping commands newer than the actor's simTick, and stops once their summed deltaTime
        /// exceeds timeInPast. With the default of 0, usually only the newest eligible command is
        /// tested.
        /// </summary>
        public GameLogic.ServerCommands.InputCommand? GetInputDown(Game game, int commandKeyMask, float timeInPast = 0.0f)
        {
            GameLogic.ServerCommands.InputCommand? inputDownCommand = null;
            var actor = game.gameState.GetActor(actorNr);

            // At least three commands are needed. Fewer than that returns null.
            if (inputCommandBufferCount > 2)
            {
                var cachedInputCommandCount = inputCommandBufferCount;
                var endInputBufferIndex = cachedInputCommandCount - 1;
                // The begin index stays at 1 or above, so index i - 1 always exists. The window
                // also spans at most 59 entries, so the previous entry has not been overwritten.
                // For example, count 100 gives end 99 and begin 41, and reads slots for entries 40
                // to 99.
                var beginInputBufferIndex = System.Math.Max(1, endInputBufferIndex - (inputCommandBuffer.Length - 2));

                float t = 0.0f;
                for (int i = endInputBufferIndex; i >= beginInputBufferIndex && t <= timeInPast; --i)
                {
                    var bufferIndex = i % inputCommandBuffer.Length;
                    var inputCommand = inputCommandBuffer[bufferIndex];
                    if (inputCommand.clientSimTick > actor.simTick)
                    {
                        continue;
                    }

                    t += inputCommand.deltaTime;
                    if ((inputCommand.mask & commandKeyMask) != 0)
                    {
                        var previousCommandIndex = (i - 1) % inputCommandBuffer.Length;
                        var previousInputCommand = inputCommandBuffer[previousCommandIndex];
                        if ((previousInputCommand.mask & commandKeyMask) == 0)
                        {
                            inputDownCommand = inputCommand;
                            break;
                        }
                    }
                }
            }

            return inputDownCommand;
        }

        /// <summary>
        /// Returns the newest buffered command whose clientSimTick is at or before simTick,
        /// checking at most the last 60. An empty buffer, or no match, returns
        /// default(InputCommand).
        /// </summary>
        public GameLogic.ServerCommands.InputCommand GetInputCommandForSimTick(uint simTick)
        {
            ServerCommands.InputCommand inputCommand;
            var cachedInputCommandCount = inputCommandBufferCount;
            var endInputBufferIndex = cachedInputCommandCount - 1;
            var beginInputBufferIndex = System.Math.Max(0, endInputBufferIndex - (inputCommandBuffer.Length - 1));
            for (int i = endInputBufferIndex; i >= beginInputBufferIndex; --i)
            {
                var bufferIndex = i % inputCommandBuffer.Length;
                inputCommand = inputCommandBuffer[bufferIndex];
                if (inputCommand.clientSimTick <= simTick)
                {
                    return inputCommand;
                }
            }

            return default(GameLogic.ServerCommands.InputCommand);
        }

        public GameLogic.ServerCommands.InputCommand LastInputCommand()
        {
            // int.MaxValue becomes a uint tick, so this is the newest command whose tick is no
            // later than 2147483647.
            return GetInputCommandForSimTick(int.MaxValue);
        }
    }
}
