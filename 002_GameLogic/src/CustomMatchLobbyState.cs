/*
 * Holds the custom-match lobby roster and level choices that the lobby game mode edits and
 * broadcasts. The roster is eight fixed entries whose list position equals playerIndex; entries
 * are never added or deleted, only filled or replaced with blank ones. Team placement is stored
 * twice: in each entry's team and slotIndex, and in two 4-bit occupancy masks that MovePlayer and
 * RemovePlayer keep in step. Every change that clients should see sets dirty, which the game mode
 * clears after sending.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GameLogic
{
    /// <summary>
    /// OptOut makes Newtonsoft serialize every public field and property, including Player's Is*
    /// properties, unless it is marked JsonIgnore; so dirty, the masks and the timeout stay out of
    /// the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class CustomMatchLobbyState
    {
        [JsonObject(MemberSerialization.OptOut)]
		public class Player
		{
			/// <summary>
			/// Declared in progress order. The game mode compares states with &lt; and &gt;, so
			/// reordering them changes which entries count as occupied, connected or ready.
			/// </summary>
			public enum State
			{
                Empty,
                WaitingForInvite,
                WaitingForConnection,
                Placing,
                Ready,
            }

            public enum Type
            {
                None,
                Player,
                Bot,
            }

            public Type type = Type.None;
            public State state = State.Empty;
            public Team.Color team = Team.Color.None;
			/// <summary>
			/// Links the entry to the in-game player or AI player. Added entries hold (-1, -1)
			/// until one exists.
			/// </summary>
			public GameLogic.Player.ID internalPlayerId;
			public string externalPlayerId;
			/// <summary>
			/// The text of externalPlayerId before its first '-', or the whole ID if it has none.
			/// It is used to drop a user's reservations or entries together.
			/// </summary>
			public string userId;
            /// <summary>
            /// The fixed position in the roster list; it stays the same for an entry even when the
            /// entry is replaced.
            /// </summary>
            public int playerIndex;
            /// <summary>
            /// A team slot from 0 to 3 when on Blue or Red. While unassigned it equals playerIndex,
            /// so it can reach 7.
            /// </summary>
            public int slotIndex;

            public bool IsReady
            {
                get { return state == State.Ready; }
            }

            public bool IsPlayer
            {
                get { return type == Type.Player; }
            }

            public bool IsBot
            {
                get { return type == Type.Bot; }
            }
		}

        [JsonObject(MemberSerialization.OptOut)]
        public class Level
        {
            public int levelId;
            public bool active;
        }

        /// <summary>
        /// The values are negative so that a move request can carry either a real slot (0 or more)
        /// or one of these codes in the same int.
        /// </summary>
        public enum SlotMovement
        {
            Up = -1,
            Down = -2,
            FirstOpen = -3,
        }

        /// <summary>
        /// At most this many levels are offered, taken in configuration order.
        /// </summary>
        public const int LevelCount = 6;

		public List<Player> players;

        public List<Level> levels;

        [JsonIgnore]
        public bool dirty;

        /// <summary>
        /// Bit n set means Blue slot n is taken; only bits 0 to 3 are used.
        /// </summary>
        [JsonIgnore]
        public byte blueTeamSlotOccupied;

        /// <summary>
        /// Holds Red's slot bits: every method here maps Team.Color.Red to this mask.
        /// </summary>
        [JsonIgnore]
        public byte goldTeamSlotOccupied;

        [JsonIgnore]
        public float lobbyTimeoutTime;

		/// <summary>
		/// Builds eight Empty entries numbered 0 to 7, plus the first LevelCount configured levels
		/// that are both playable and in the pool, all inactive. dirty starts true, so the new
		/// state is sent on the next Tick.
		/// </summary>
		public static CustomMatchLobbyState Create()
		{
			CustomMatchLobbyState state = new CustomMatchLobbyState();
			state.players = new List<Player>(8);
			for (int i = 0; i < 8; i++)
			{
                Player player = new Player();
                player.playerIndex = i;
				state.players.Add(player);
            }

            int levelCount = 0;
			state.levels = new List<Level>(LevelCount);
            List<GameLogic.Level> gameConfigLevels = Game.gameConfiguration.levels;
            for (int i = 0; i < gameConfigLevels.Count && levelCount < LevelCount; i++)
            {
                var gameLevel = gameConfigLevels[i];
                if (gameLevel.playable && gameLevel.availableForPool)
                {
					Level level = new Level();
					level.levelId = gameLevel.id;
					level.active = false;
                    levelCount++;
					state.levels.Add(level);
                }
            }
			state.dirty = true;
			return state;
		}

		/// <summary>
		/// Matches by external ID and returns the first match in roster order, or null if there is
		/// none.
		/// </summary>
		public Player GetPlayer(string playerId)
		{
			Player player = null;
			foreach (Player p in this.players)
			{
				if (p.externalPlayerId == playerId)
				{
					player = p;
					break;
				}
			}
			return player;
		}

		/// <summary>
		/// Returns null for an index outside the roster or for an Empty entry, so callers acting by
		/// index never get a blank entry.
		/// </summary>
		public Player GetPlayer(int playerIndex)
		{
            Player player = null;
			if (playerIndex >= 0 && playerIndex < this.players.Count)
			{
                Player tempPlayer = this.players[playerIndex];
                if (tempPlayer.state != Player.State.Empty)
				{
                    player = tempPlayer;
                }
			}
            return player;
		}

        public Player GetPlayer(GameLogic.Player.ID playerId)
        {
            Player player = null;
            foreach (Player p in this.players)
            {
                if (p.internalPlayerId == playerId)
                {
                    player = p;
                    break;
                }
            }
            return player;
        }

        /// <summary>
        /// With team None, slotIndex is read as a playerIndex, matching how unassigned entries
        /// store their slotIndex.
        /// </summary>
        public Player GetPlayer(Team.Color team, int slotIndex)
        {
            Player player = null;
            if (team == Team.Color.None)
            {
                foreach (Player p in this.players)
                {
                    if (p.playerIndex == slotIndex)
                    {
                        player = p;
                        break;
                    }
                }
            }
            else
            {
                foreach (Player p in this.players)
                {
                    if (p.team == team && p.slotIndex == slotIndex)
                    {
                        player = p;
                        break;
                    }
                }
            }
            return player;
        }

        /// <summary>
        /// Returns the first bot in roster order; this is the bot evicted when a human needs room.
        /// </summary>
        public Player GetBot()
        {
            Player player = null;
            foreach (Player p in this.players)
            {
                if (p.IsBot)
                {
                    player = p;
                    break;
                }
            }
            return player;
        }

        public bool UserPresent(string userId)
        {
            foreach (Player p in this.players)
            {
                if (p.userId == userId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sets dirty only on a real change, so repeated calls with the same state cause no
        /// broadcast.
        /// </summary>
        public void SetPlayerState(Player player, Player.State state)
        {
            if (state != player.state)
            {
                player.state = state;
                this.dirty = true;
            }
        }

		/// <summary>
		/// Does not set dirty.
		/// </summary>
		public void SetPlayerInternalId(Player player, GameLogic.Player.ID internalId)
		{
            player.internalPlayerId = internalId;
		}

        /// <summary>
        /// Frees the entry's team-slot bit, then puts a new blank Player at the same index instead
        /// of clearing fields, so any reference a caller still holds is detached from the roster.
        /// IndexOf compares references, so a Player that is not in the list, or null, does nothing.
        /// </summary>
        public void RemovePlayer(Player player)
        {
            int index = this.players.IndexOf(player);
            if (index >= 0)
            {
                MarkTeamSlotOccupied(player.team, player.slotIndex, false);
                player = new Player();
                player.playerIndex = index;
                this.players[index] = player;
                this.dirty = true;
            }
        }

        /// <summary>
        /// Replacing entries keeps list positions, so the index loop visits every entry once even
        /// while removing.
        /// </summary>
        public void RemoveUser(string userId)
        {
			for (int i = 0; i < this.players.Count; i++)
			{
				Player p = this.players[i];
				if (p.userId == userId)
				{
					this.RemovePlayer(p);
				}
			}
        }

        public Player AddPlayer(string externalPlayerId, GameLogic.Player.ID internalPlayerId, bool partyLeader)
		{
            return this.AddPlayerToFirstOpenSlot(Player.Type.Player, externalPlayerId, internalPlayerId, partyLeader);
		}

        public Player AddBot()
        {
            return this.AddPlayerToFirstOpenSlot(Player.Type.Bot, "", new GameLogic.Player.ID(-1, -1), false);
        }

        public Player AddBot(int playerIndex)
        {
            return this.AddPlayerToSpecificSlot(Player.Type.Bot, playerIndex, "", new GameLogic.Player.ID(-1, -1), false);
        }

        /// <summary>
        /// Party leaders may take entry 0, while everyone else, bots included, starts at 1, so
        /// entry 0 stays free for a leader unless it is filled by index. Returns null when no Empty
        /// entry is left from the start position.
        /// </summary>
        private Player AddPlayerToFirstOpenSlot(Player.Type type, string externalPlayerId, GameLogic.Player.ID internalPlayerId, bool partyLeader)
        {
			Player player = null;
            int startSlot = partyLeader ? 0 : 1;
			for (int i = startSlot; i < this.players.Count; i++)
			{
                if ((player = this.AddPlayerToSpecificSlot(type, i, externalPlayerId, internalPlayerId, partyLeader)) != null)
                    break;
			}
            return player;
        }

        /// <summary>
        /// Fills an Empty entry as unassigned and Placing, with slotIndex equal to playerIndex.
        /// Returns null if the index is out of range or the entry is in use.
        /// </summary>
        private Player AddPlayerToSpecificSlot(Player.Type type, int playerIndex, string externalPlayerId, GameLogic.Player.ID internalPlayerId, bool partyLeader)
        {
            Player player = null;
			if (playerIndex >= 0 && playerIndex < this.players.Count)
			{
				Player tempPlayer = this.players[playerIndex];
				if (tempPlayer.state == Player.State.Empty)
				{
					player = tempPlayer;
                    player.team = Team.Color.None;
					player.state = Player.State.Placing;
                    player.type = type;
                    player.slotIndex = player.playerIndex;
                    player.externalPlayerId = externalPlayerId;
                    // userId is the text before the first '-': an ID of "abc-1" gives "abc".
                    string[] ids = externalPlayerId.Split('-');
                    if (ids.Length > 0)
                        player.userId = ids[0];
					player.internalPlayerId = internalPlayerId;
					this.dirty = true;
                }
			}
            return player;
        }

		/// <summary>
		/// Team None always succeeds and parks the entry at its playerIndex. Blue or Red needs a
		/// slot from 0 to 3 whose bit is clear; anything else is blocked. The old bit is cleared
		/// before the new one is set. The return value says whether team or slot changed, so moving
		/// to the slot the player already holds is blocked by its own bit and returns false.
		/// Example: moving from Blue slot 1 to Red slot 2 with Red mask 0b0001 clears Blue bit 1,
		/// sets Red bit 2 (mask 0b0101) and returns true.
		/// </summary>
		public bool MovePlayer(Player player, Team.Color team, int slotIndex)
		{
            Team.Color originalTeam = player.team;
            int originalSlotIndex = player.slotIndex;

            bool blocked = true;
            if (team == Team.Color.None)
            {
                blocked = false;

                slotIndex = player.playerIndex;
            }
            else if (team == Team.Color.Blue || team == Team.Color.Red)
            {
                if (slotIndex >= 0 &&
                    slotIndex < 4)
                {
                    blocked = IsTeamSlotOccupied(team, slotIndex);
                }
            }

            if (!blocked)
            {
                MarkTeamSlotOccupied(player.team, player.slotIndex, false);
                player.team = team;
                player.slotIndex = slotIndex;
                MarkTeamSlotOccupied(player.team, player.slotIndex, true);
            }

			bool changed = (originalTeam != player.team || originalSlotIndex != player.slotIndex);
			dirty |= changed;
			return changed;
        }

        /// <summary>
        /// Scans for a clear bit: Up runs from currentSlot-1 down to 0, Down from currentSlot+1 to
        /// 3, and FirstOpen from 0 to 3. Returns -1 when no slot is free, or when movement is none
        /// of these, because i then starts equal to end. Example: Down from slot 1 with mask 0b0110
        /// skips slot 2 and returns 3. Any team other than Blue reads the Red mask.
        /// </summary>
        public int GetFreeSlot(Team.Color team, SlotMovement movement, int currentSlot)
        {
            int nextSlot = -1;
            byte statusByte = team == Team.Color.Blue ? blueTeamSlotOccupied : goldTeamSlotOccupied;
			int i = currentSlot;
            int end = currentSlot;
            int inc = 0;

            if (movement == SlotMovement.Up)
            {
                i = currentSlot - 1;
                end = -1;
                inc = -1;
            }
            else if (movement == SlotMovement.Down)
            {
                i = currentSlot + 1;
                end = 4;
                inc = 1;
            }
            else if (movement == SlotMovement.FirstOpen)
            {
                i = 0;
                end = 4;
                inc = 1;
            }

			for (; i != end; i += inc)
			{
                if ((( 1 << i ) & statusByte) == 0)
				{
					nextSlot = i;
					break;
                }
			}
			return nextSlot;
        }

        /// <summary>
        /// Sets dirty whenever the ID is found, even if active was unchanged; an unknown ID changes
        /// nothing.
        /// </summary>
        public void SetLevelActive(int levelId, bool active)
        {
            foreach (Level l in this.levels)
            {
                if (l.levelId == levelId)
                {
                    l.active = active;
					this.dirty = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may reorder it freely.
        /// </summary>
        public List<int> GetActiveLevels()
        {
            List<int> levelIds = new List<int>(levels.Count);
			foreach (Level l in this.levels)
			{
                if (l.active)
                {
                    levelIds.Add(l.levelId);
                }
			}
            return levelIds;
        }

        /// <summary>
        /// True when a Ready entry sits in slot 0 on both Blue and Red.
        /// </summary>
        public bool EachTeamHasOneQueen()
        {
            CustomMatchLobbyState.Player blueQueen = null;
            CustomMatchLobbyState.Player redQueen = null;

            foreach (CustomMatchLobbyState.Player p in this.players)
            {
                if (p.IsReady && p.slotIndex == 0)
                {
                    if (p.team == Team.Color.Blue)
                    {
                        blueQueen = p;
                    }
                    else if (p.team == Team.Color.Red)
                    {
                        redQueen = p;
                    }
                }
            }

            return blueQueen != null && redQueen != null;
        }

        /// <summary>
        /// Slots outside 0 to 3 and team None are ignored, so unassigned entries never touch the
        /// masks.
        /// </summary>
        private void MarkTeamSlotOccupied(Team.Color team, int slotIndex, bool occupied)
        {
            if (slotIndex >= 0 &&
                slotIndex < 4)
            {
                if (team == Team.Color.Blue)
                {
                    MarkTeamSlotOccupied_(occupied, ref this.blueTeamSlotOccupied, slotIndex);
                }
                else if (team == Team.Color.Red)
                {
                    MarkTeamSlotOccupied_(occupied, ref this.goldTeamSlotOccupied, slotIndex);
                }
            }
        }

        /// <summary>
        /// Example: slot 2 gives bit 0b0100. Setting ORs the bit in; clearing ANDs the mask with
        /// its complement.
        /// </summary>
        private void MarkTeamSlotOccupied_(bool occupied, ref byte statusByte, int slotIndex)
        {
            if (occupied)
            {
                statusByte |= (byte)(1 << slotIndex);
            }
            else
            {
                statusByte &= (byte) ~(1 << slotIndex);
            }
        }

        private bool IsTeamSlotOccupied(Team.Color team, int slotIndex)
        {
            // Starts as true, so out-of-range slots and teams other than Blue or Red read as
            // occupied, which MovePlayer treats as blocked.
            bool occupied = true;
            if (slotIndex >= 0 &&
                slotIndex < 4)
            {
                if (team == Team.Color.Blue)
                {
                    byte statusByte = this.blueTeamSlotOccupied;
                    occupied = (statusByte & (1 << slotIndex)) != 0;
                }
                else if (team == Team.Color.Red)
                {
                    byte statusByte = this.goldTeamSlotOccupied;
                    occupied = (statusByte & (1 << slotIndex)) != 0;
                }
            }
            return occupied;
        }
    }
}
