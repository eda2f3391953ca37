/*
 * Runs the custom-match lobby on the server. Start builds a fresh CustomMatchLobbyState,
 * ProcessServerCommand routes lobby control commands to handlers that edit that state, and Tick
 * broadcasts the whole state whenever something marked it dirty, or shuts the room down once the
 * lobby deadline passes. Reserved players are matched to lobby entries by external ID and linked
 * to in-game players once those connect. Most edits are allowed only to the party leader, checked
 * through the reserved player bound to the sender's actor number and input ID. Starting skin
 * select turns ready bots into AI players, assigns teams and roles, and fills the map pool.
 */
using System;
using System.Collections.Generic;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    static class CustomMatchLobbyGameMode
    {
		/// <summary>
		/// Ten minutes. InitializeState adds this to the current total game time to get the
		/// absolute deadline that Tick compares against.
		/// </summary>
		public const float LobbyTimeoutInSeconds = 10 * 60;

        /// <summary>
        /// Must run before Tick or any command handler, since they all read
        /// game.customMatchLobbyState. Calling it again rebuilds the state and carries over levels,
        /// ready bots and positions.
        /// </summary>
        public static void Start(Game game)
        {
            InitializeState(game);
        }

        public static void ProcessServerCommand(Game game, ServerCommand command, Actor actor)
        {
            // Only lobby control commands are handled; every other command type falls through and
            // is ignored.
            switch (command.type)
            {
                case ServerCommand.Type.CustomMatchLobbyControl:
                    ProcessCustomMatchLobbyControlCommand(game, actor,
                                                          (CustomMatchLobbyControl)
                                                          command.command);
                    break;
            }
        }

        public static void Tick(Game game, float dT)
        {
			// Nothing in this file moves the deadline later, so the room closes ten minutes after
			// the lobby state was built, even while players are active in it.
			if (game.gameState.totalTime > game.customMatchLobbyState.lobbyTimeoutTime)
			{
                game.platform.ShutdownWithReason(NetChannelError.RoomTerminatedInactive);
                // Return so that nothing more is sent for a room that is shutting down.
                return;
			}

			CustomMatchLobbyState customMatchLobbyState = game.customMatchLobbyState;
            // Changes made by any handler during the frame are batched into one broadcast here.
            // The flag is cleared after sending, so the next send waits for a new change.
            if (customMatchLobbyState.dirty)
            {
                SendStateToClients(game);
                customMatchLobbyState.dirty = false;
            }
        }

        /// <summary>
        /// Called when an actor connects. Every in-game player owned by that actor (one per input
        /// ID) is run through ReservedPlayerJoined again, so its lobby entry moves from
        /// WaitingForConnection to Placing and gets its internal ID.
        /// </summary>
        public static void ActorJoined(Game game, Actor actor)
        {
            for (int i = 0; i < game.gameState.playerCount; i++)
            {
                Player p = game.gameState.players[i];
                if (p.actorNr == actor.actorNr)
                {
                    ReservedPlayer reservedPlayer = game.ReservedPlayerByPlayerID(p.playerId);
                    ReservedPlayerJoined(game, null, reservedPlayer);
                }
            }
        }

        /// <summary>
        /// Gives each newly reserved player a lobby entry or updates its existing one. Passing null
        /// as the previous state means no earlier team or slot is restored.
        /// </summary>
        public static void AddReservedPlayers(Game game, List<ReservedPlayer> reservedPlayers)
        {
            foreach (ReservedPlayer reservedPlayer in reservedPlayers)
                ReservedPlayerJoined(game, null, reservedPlayer);
        }

        /// <summary>
        /// If no entry has this external ID, GetPlayer returns null and RemovePlayer finds nothing
        /// in the list to replace, so the call changes nothing.
        /// </summary>
        public static void RemoveReservedPlayer(Game game, ReservedPlayer reservedPlayer)
        {
            CustomMatchLobbyState state = game.customMatchLobbyState;
            CustomMatchLobbyState.Player player = state.GetPlayer(reservedPlayer.playerId);
            state.RemovePlayer(player);
        }

        /// <summary>
        /// Clears the lobby entry of a player who left and frees its team slot. A player with no
        /// entry leaves the lobby unchanged.
        /// </summary>
        public static void RemovePlayer(Game game, Player player)
        {
            CustomMatchLobbyState state = game.customMatchLobbyState;
            CustomMatchLobbyState.Player lobbyPlayer = state.GetPlayer(player.playerId);
            state.RemovePlayer(lobbyPlayer);
        }

        /// <summary>
        /// Replaces the lobby state wholesale. When a state already exists, the old one is kept as
        /// previousState so levels, bots and positions can be carried over.
        /// </summary>
        static void InitializeState(Game game)
        {
            CustomMatchLobbyState previousState = game.customMatchLobbyState;
            CustomMatchLobbyState currentState = game.customMatchLobbyState = CustomMatchLobbyState.Create();
			// This is an absolute deadline: if totalTime is 30, lobbyTimeoutTime becomes 630.
			currentState.lobbyTimeoutTime = game.gameState.totalTime + LobbyTimeoutInSeconds;

            // Reserved players are re-added before bots, so humans claim open entries first.
            // previousState lets connected players return to the team and slot they held.
            for (int i = 0; i < game.reservedPlayers.Count; i++)
            {
                ReservedPlayer reservedPlayer = game.reservedPlayers[i];
                ReservedPlayerJoined(game, previousState, reservedPlayer);
            }

            // For the first lobby, every pooled level starts enabled, overriding the inactive
            // default set by Create.
            if (previousState == null)
            {
                foreach (CustomMatchLobbyState.Level level in currentState.levels)
                {
                    level.active = true;
                }
            }
            else
            {
                // The old Level list object itself is reused, which keeps the leader's level
                // toggles.
                currentState.levels = previousState.levels;
                for (int i = 0; i < previousState.players.Count; i++)
                {
					CustomMatchLobbyState.Player player = previousState.players[i];
                    // Only ready bots are kept. AddBot discards a bot whose old slot is now taken,
                    // so a bot never displaces a human restored above.
                    if (player.IsReady && player.IsBot)
                    {
                        AddBot(game, currentState, player.team, player.slotIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Casts each control to its concrete subtype according to its type tag; an unknown tag is
        /// ignored.
        /// </summary>
        private static void ProcessCustomMatchLobbyControlCommand(Game game,
                                                                  Actor actor,
                                                                  CustomMatchLobbyControl command)
        {
            switch (command.type)
            {
                case CustomMatchLobbyControl.Type.MovePlayer:
                {
                    CustomMatchLobbyControlMovePlayer cmd =
                        (CustomMatchLobbyControlMovePlayer) command;
					MovePlayer(game, game.customMatchLobbyState, 
					           actor, cmd.inputID, cmd.playerIndex, cmd.team, cmd.slotIndex);
                    break;
                }

                case CustomMatchLobbyControl.Type.SetReady:
                {
                    CustomMatchLobbyControlSetReady cmd =
                        (CustomMatchLobbyControlSetReady) command;
                    SetPlayerReady(game, game.customMatchLobbyState, actor, cmd);
                    break;
                }

                case CustomMatchLobbyControl.Type.AddBot:
                {
                    CustomMatchLobbyControlAddBot cmd =
                        (CustomMatchLobbyControlAddBot) command;
                    AddBot(game, game.customMatchLobbyState, actor, cmd);
                    break;
                }

                case CustomMatchLobbyControl.Type.RemovePlayer:
                {
                    CustomMatchLobbyControlRemovePlayer cmd =
                        (CustomMatchLobbyControlRemovePlayer) command;
                    RemovePlayer(game, game.customMatchLobbyState, actor, cmd);
                    break;
                }

                case CustomMatchLobbyControl.Type.SetLevelActive:
                {
                    CustomMatchLobbyControlSetLevelActive cmd =
                        (CustomMatchLobbyControlSetLevelActive) command;
					SetLevelActive(game, game.customMatchLobbyState, 
					               actor, cmd.inputID, cmd.levelId, cmd.active);
                    break;
                }

                // Uses only the base command's inputID, so no subtype cast is needed.
                case CustomMatchLobbyControl.Type.StartSkinSelect:
                {
                    StartSkinSelect(game, actor.actorNr, command.inputID, game.customMatchLobbyState);
                    break;
                }

				case CustomMatchLobbyControl.Type.AddReservedPlayer:
                {
                    CustomMatchLobbyControlAddReservedPlayer cmd =
                        (CustomMatchLobbyControlAddReservedPlayer) command;
                    AddReservedPlayer(game, actor.actorNr, cmd);
                    break;
                }
            }
        }

        /// <summary>
        /// Finds or creates the lobby entry for a reserved player by external ID, then syncs it
        /// with the in-game player if one has connected. A new player is placed in the first Empty
        /// entry, and only a party leader may take entry 0. If all entries are taken, the first bot
        /// in roster order is evicted and the add is retried, so humans win over bots. With no
        /// Empty entry and no bot, the reserved player gets no entry. A repeat call finds the same
        /// entry again rather than adding a duplicate.
        /// </summary>
        private static void ReservedPlayerJoined(Game game, CustomMatchLobbyState previousState, ReservedPlayer reservedPlayer)
        {
            game.logger.Debug("Custom Match: Reserved player " + reservedPlayer.playerId + " joined");
            CustomMatchLobbyState state = game.customMatchLobbyState;

            CustomMatchLobbyState.Player player = state.GetPlayer(reservedPlayer.playerId);
            if (player == null)
            {
                // The internal ID stays (-1, -1) until the player connects and SetPlayerInternalId
                // below replaces it.
                player = state.AddPlayer(reservedPlayer.playerId,
                                         new Player.ID(-1, -1),
                                         reservedPlayer.partyLeader);

                if (player == null)
                {
                    CustomMatchLobbyState.Player bot = state.GetBot();
                    if (bot != null)
                    {
                        state.RemovePlayer(bot);

                        player = state.AddPlayer(reservedPlayer.playerId,
                                                 new Player.ID(-1, -1),
                                                 reservedPlayer.partyLeader);
                    }
                }
            }

            if (player != null)
            {
				Player p = game.gameState.GetPlayerByPlayerId(reservedPlayer.playerId);
                // The player has not connected yet, so the entry waits; StartSkinSelect treats
                // that state as not ready.
                if (p == null)
                {
                    state.SetPlayerState(player, CustomMatchLobbyState.Player.State.WaitingForConnection);
                }
                else
                {
                    state.SetPlayerInternalId(player, p.id);
                    // Setting Placing also resets an entry that was Ready, so a reconnecting
                    // player has to ready up again.
                    state.SetPlayerState(player, CustomMatchLobbyState.Player.State.Placing);

					// The party leader's actor becomes the room owner once that player is
					// connected.
					if (p.partyLeader)
					{
						game.SetOwnerActorNr(p.actorNr);
                    }

					if (previousState != null)
					{
                        // The old entry is matched by internal ID, which only connected players
                        // carry, so only they get their former team and slot back. If that slot is
                        // now taken, MovePlayer leaves them unassigned.
                        CustomMatchLobbyState.Player previousPlayer = previousState.GetPlayer(player.internalPlayerId);
                        if (previousPlayer != null)
                        {
                            state.MovePlayer(player, previousPlayer.team, previousPlayer.slotIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is the command form of AddBot: only the party leader may add bots.
        /// </summary>
        static void AddBot(Game game, CustomMatchLobbyState state,
                           Actor actor,
                           CustomMatchLobbyControlAddBot command)
        {
            if (IsPartyLeader(game, actor.actorNr, command.inputID))
            {
                AddBot(game, state, command.team, command.slotIndex);
            }
        }

        /// <summary>
        /// With team None, the bot goes directly into the lobby entry numbered slotIndex,
        /// unassigned and Placing. For Blue or Red, the bot takes the first open entry and is then
        /// moved into that team slot. If the move fails (slot taken or outside 0 to 3), the bot is
        /// removed again, so no half-placed bot remains. A placed bot is set Ready by direct
        /// assignment; dirty is already set by the successful MovePlayer.
        /// </summary>
        static void AddBot(Game game, CustomMatchLobbyState state,
                           Team.Color team, int slotIndex)
        {
            if (team == Team.Color.None)
            {
                state.AddBot(slotIndex);
            }
            else if (team == Team.Color.Blue ||
                     team == Team.Color.Red)
            {
                CustomMatchLobbyState.Player addedPlayer = state.AddBot();
                if (addedPlayer != null)
                {
                    bool changed = state.MovePlayer(addedPlayer, team, slotIndex);
                    if (changed)
                    {
                        addedPlayer.state = CustomMatchLobbyState.Player.State.Ready;
                    }
                    else
                    {
                        state.RemovePlayer(addedPlayer);
                    }
                }
            }
        }

        /// <summary>
        /// Works in two modes. A non-negative playerIndex lets the party leader move the entry at
        /// that index, but only a bot or the leader's own entry; any other human is dropped. A
        /// negative playerIndex moves the caller's own entry, found by actor number and input ID.
        /// Only Placing entries move, so a Ready player is locked in place until it un-readies.
        /// </summary>
        static void MovePlayer(Game game, CustomMatchLobbyState state,
                               Actor actor, int inputID, int playerIndex,
                               Team.Color team, int slotIndex)
        {
            CustomMatchLobbyState.Player player = null;
            if (playerIndex >= 0)
            {
                if (IsPartyLeader(game, actor.actorNr, inputID))
                {
					player = state.GetPlayer(playerIndex);
                    if (player != null && player.type != CustomMatchLobbyState.Player.Type.Bot)
                    {
                        if (player.internalPlayerId != new Player.ID(actor.actorNr, inputID))
                        {
                            player = null;
                        }
                    }
                }
            }
            else
            {
                player = state.GetPlayer(new Player.ID(actor.actorNr, inputID));
            }

			if (player != null &&
			    player.state == CustomMatchLobbyState.Player.State.Placing)
			{
                // Sends the entry back to unassigned. For team None, MovePlayer ignores the given
                // slot and uses the entry's playerIndex.
                if (team == Team.Color.None)
                {
                    state.MovePlayer(player, team, player.playerIndex);
                }

                if (team == Team.Color.Blue ||
                   team == Team.Color.Red)
				{
                    int slot;
                    // Negative values are SlotMovement codes, not slots. Example: a Blue player in
                    // slot 2 sends -1 (Up) while slots 0 and 2 are taken (mask 0b0101);
                    // GetFreeSlot checks slot 1, finds its bit clear and returns 1.
                    if (slotIndex < 0)
                    {
                        CustomMatchLobbyState.SlotMovement movement = (CustomMatchLobbyState.SlotMovement) slotIndex;
                        // Relative moves only apply within the current team, so switching team
                        // always looks for the lowest open slot.
                        if (team != player.team)
                            movement = CustomMatchLobbyState.SlotMovement.FirstOpen;
					    slot = state.GetFreeSlot(team, movement, player.slotIndex);
					}
                    else 
                    {
                        slot = slotIndex;
                    }
					// A -1 from GetFreeSlot, or an occupied or out-of-range slot, leaves the
					// player where it is, because MovePlayer then treats the target as blocked.
					state.MovePlayer(player, team, slot);
				}
			}
        }

        /// <summary>
        /// Lets the party leader remove an entry. A human entry is never removed when it belongs to
        /// the leader's own actor, which covers all of the leader's inputs. A connected human
        /// (Placing or Ready) is disconnected with RoomTerminatedByOwner, and its entry is not
        /// touched here. A human still waiting for an invite or connection has its reservations
        /// dropped by user ID. Bots are simply removed. The &gt; comparisons rely on the
        /// declaration order of Player.State.
        /// </summary>
        static void RemovePlayer(Game game, CustomMatchLobbyState state, Actor actor,
                                 CustomMatchLobbyControlRemovePlayer command)
        {
            if (IsPartyLeader(game, actor.actorNr, command.inputID))
            {
				CustomMatchLobbyState.Player player = state.GetPlayer(command.playerIndex);
                if (player != null)
                {
                    switch (player.type)
                    {
                        case CustomMatchLobbyState.Player.Type.Player:
                            if (player.internalPlayerId.actorNr != actor.actorNr)
                            {
                                if (player.state > CustomMatchLobbyState.Player.State.WaitingForConnection)
                                {
                                    Player p = game.gameState.GetPlayer(player.internalPlayerId);
                                    if (p != null)
                                    {
                                        game.platform.DisconnectActorWithError(p.actorNr,
                                                                               NetChannelError.RoomTerminatedByOwner);
                                    }
                                }
                                else if (player.state > CustomMatchLobbyState.Player.State.Empty)
                                {
									game.RemoveReservedPlayersByUserId(player.userId);
                                }
                            }
                            break;
                        case CustomMatchLobbyState.Player.Type.Bot:
                            state.RemovePlayer(player);
                            break;
                    }
                }
            }
        }

		/// <summary>
		/// Handles the party leader's start request. It checks, in order, that at least one level
		/// is active, that every occupied entry is Ready, and that both teams have a queen. Only
		/// then does it fill the map pool and start skin selection.
		/// </summary>
		static void StartSkinSelect(Game game, int actorNr,
		                            int inputID, CustomMatchLobbyState state)
		{
            if (IsPartyLeader(game, actorNr, inputID))
			{
                List<int> activeLevels = state.GetActiveLevels();
                if (activeLevels.Count == 0)
                {
                    return;
                }

                foreach (CustomMatchLobbyState.Player player in state.players)
                {
                    // Any occupied entry in WaitingForInvite, WaitingForConnection or Placing
                    // blocks the start, while Empty entries are skipped. This depends on the enum
                    // order.
                    if (player.state > CustomMatchLobbyState.Player.State.Empty &&
                        player.state < CustomMatchLobbyState.Player.State.Ready)
                    {
                        game.logger.Debug("Some players not ready");
                        return;
                    }
                }

                // AI players are created before roles are assigned, so the loop below also finds
                // the bots through the internal ID copied here.
                foreach (CustomMatchLobbyState.Player player in state.players)
                {
                    if (player.IsReady && player.IsBot)
                    {
                        Player aiPlayer = game.aiManager.CreateAIPlayer(game, player.team);
						player.internalPlayerId = aiPlayer.id;
						aiPlayer.ready = true;
					}
				}

                for (int i = 0; i < game.gameState.playerCount; i++)
                {
                    Player p = game.gameState.players[i];
                    CustomMatchLobbyState.Player player = state.GetPlayer(p.id);
                    if (player != null)
                    {
                        p.team = player.team;
						// Team slot 0 is the queen, which carries no skin. Slots 1 to 3 are
						// runners and keep any skin already chosen.
						if (player.slotIndex == 0)
						{
							p.type = Entity.EntityType.Queen;
							p.entitySkin = Entity.EntitySkin.None;
						}
						else
						{
							p.type = Entity.EntityType.Runner;
							if (p.entitySkin == Entity.EntitySkin.None)
							{
								p.entitySkin = game.gameState.GetNextAvailableSkinForTeam(p.team);
							}
						}
                    }
                    else
                    {
                        game.logger.Debug("Could not find custom match player " + p.playerId);
                    }
                }

                // The start is abandoned, so the AI players created above are removed again.
                if (!game.gameState.EachTeamHasOneQueen())
                {
                    game.logger.Debug("Both teams need a queen");
                    game.RemoveAIPlayers();
                    return;
                }

                SetLevelsForMatch(game, state, activeLevels);

				game.StartCustomMatchSkinSelection();
			}
		}

        /// <summary>
        /// A playerIndex of -1 readies or un-readies the caller's own entry; any other index is the
        /// party leader acting on that entry, human or bot. An entry with no team cannot change
        /// state, so a player must pick a team slot before readying. Un-readying returns the entry
        /// to Placing, which lets it move again.
        /// </summary>
        static void SetPlayerReady(Game game, CustomMatchLobbyState state,
                                   Actor actor,
                                   CustomMatchLobbyControlSetReady command)
        {
            CustomMatchLobbyState.Player player = null;
            if (command.playerIndex == -1)
            {
                player = state.GetPlayer(new Player.ID(actor.actorNr, command.inputID));
            }
            else
            {
                if (IsPartyLeader(game, actor.actorNr, command.inputID))
                {
                    player = state.GetPlayer(command.playerIndex);
                }
            }

            if (player != null && player.team != Team.Color.None)
            {
                CustomMatchLobbyState.Player.State newState = command.ready ?
                    CustomMatchLobbyState.Player.State.Ready :
                    CustomMatchLobbyState.Player.State.Placing;

                state.SetPlayerState(player, newState);
            }
        }

        /// <summary>
        /// Only the party leader can toggle a level; the state ignores unknown level IDs.
        /// </summary>
        static void SetLevelActive(Game game,
                                   CustomMatchLobbyState state,
                                   Actor actor, int inputID, int levelId, bool active)
        {
			if (IsPartyLeader(game, actor.actorNr, inputID))
            {
                state.SetLevelActive(levelId, active);
            }
        }

        /// <summary>
        /// Lets the party leader reserve one more player by ID, passed to game.AddReservedPlayers
        /// as a one-item list.
        /// </summary>
        static void AddReservedPlayer(Game game,
                                      int actorNr,
                                      CustomMatchLobbyControlAddReservedPlayer command)
        {
			if (IsPartyLeader(game, actorNr, command.inputID))
            {
                List<ReservedPlayer> reservedPlayers = new List<ReservedPlayer>();
                ReservedPlayer reservedPlayer = new ReservedPlayer();
                reservedPlayer.SetPlayerId(command.playerId.stringValue);
                reservedPlayers.Add(reservedPlayer);
                game.AddReservedPlayers(reservedPlayers);
            }
        }

        /// <summary>
        /// Fills the five-entry map pool from the active levels after shuffling them in place. The
        /// list is the fresh copy returned by GetActiveLevels, so the lobby's own level order is
        /// untouched.
        /// </summary>
        static void SetLevelsForMatch(Game game, CustomMatchLobbyState state, List<int> activeLevels)
        {
            // Randomize list
            Random random = game.random;
            // Performs Count swaps, each between two random positions that may be equal.
            for (int i = 0; i < activeLevels.Count; i++)
            {
                int swapIndex1 = random.Next(0, activeLevels.Count);
                int swapIndex2 = random.Next(0, activeLevels.Count);
                int swapLevel = activeLevels[swapIndex2];
                activeLevels[swapIndex2] = activeLevels[swapIndex1];
                activeLevels[swapIndex1] = swapLevel;
            }

            int[] levels = new int[5];
            // With fewer than five levels, the later picks repeat the last level: three levels
            // give A,B,C,C,C and one level fills all five. Two levels are split three and two
            // (A,A,A,B,B). With more than five, only the first five after shuffling are used.
            switch (activeLevels.Count)
            {
                case 1:
                    levels[0] = activeLevels[0];
                    levels[1] = activeLevels[0];
                    levels[2] = activeLevels[0];
                    levels[3] = activeLevels[0];
                    levels[4] = activeLevels[0];
                    break;
                case 2:
                    levels[0] = activeLevels[0];
                    levels[1] = activeLevels[0];
                    levels[2] = activeLevels[0];
                    levels[3] = activeLevels[1];
                    levels[4] = activeLevels[1];
                    break;
                case 3:
                    levels[0] = activeLevels[0];
                    levels[1] = activeLevels[1];
                    levels[2] = activeLevels[2];
                    levels[3] = activeLevels[2];
                    levels[4] = activeLevels[2];
                    break;
                case 4:
                    levels[0] = activeLevels[0];
                    levels[1] = activeLevels[1];
                    levels[2] = activeLevels[2];
                    levels[3] = activeLevels[3];
                    levels[4] = activeLevels[3];
                    break;
                default:
                    levels[0] = activeLevels[0];
                    levels[1] = activeLevels[1];
                    levels[2] = activeLevels[2];
                    levels[3] = activeLevels[3];
                    levels[4] = activeLevels[4];
                    break;
            }
            game.gameState.mapPool = levels;
        }

        /// <summary>
        /// Queues one client command holding the whole lobby state serialized to JSON, rather than
        /// a list of changes.
        /// </summary>
        static void SendStateToClients(Game game)
        {
            ClientCommand command =
                new ClientCommand(-1, ClientCommand.Type.CustomMatchLobbyState,
                                  JsonSerializer.Serialize(game.customMatchLobbyState));
            game.gameState.AddClientCommand(command);
        }

        /// <summary>
        /// Returns false when no reserved player is bound to this actor and input, so an unknown
        /// sender is never treated as leader.
        /// </summary>
        static bool IsPartyLeader(Game game, int actorNr, int inputID)
        {
            bool partyLeader = false;
            ReservedPlayer player = game.ReservedPlayerByActorNrInputID(actorNr, inputID);
            if (player != null)
            {
                partyLeader = player.partyLeader;
            }
            return partyLeader;
        }
    }
}
