/*
 * Runs a gallery where each player steps through team-and-skin slots with left and right input and
 * confirms one; the slot with no skin makes that player the queen. The server creates a player on
 * first input and compares each command with the previous sim tick's input. Confirming claims the
 * slot and pushes unready players who share it forward. Each tick, once both teams have players,
 * all are ready and each team has one queen, a three-second countdown runs. Losing readiness
 * resets it, and when it completes any stragglers are moved off claimed slots and the match
 * starts.
 */
using System;
using System.Linq;
using GameLogic;
using System.Collections.Generic;
using GameLogic.ServerCommands;

namespace GameLogic {

  static class TeamSelectionGalleryGameMode {
    /// <summary>
    /// The blue order is the gold order reversed, so goldSkins lists None first and blueSkins lists
    /// it last.
    /// </summary>
    public static Entity.EntitySkin[] goldSkins = new Entity.EntitySkin[] { Entity.EntitySkin.None, Entity.EntitySkin.Stripes, Entity.EntitySkin.Skull, Entity.EntitySkin.Bandolier };
    public static Entity.EntitySkin[] blueSkins = goldSkins.Reverse().ToArray();
    /// <summary>
    /// Filled by the static constructor as blueSkins then goldSkins: Bandolier, Skull, Stripes,
    /// None, None, Stripes, Skull, Bandolier. Indices 0 to 3 are blue slots and 4 to 7 red ones, so
    /// both queen slots sit side by side in the middle.
    /// </summary>
    public static Entity.EntitySkin[] combinedSkins;
    /// <summary>
    /// Scratch maps rebuilt on each slot change; both use the same four skins as keys, since the
    /// two arrays hold the same values.
    /// </summary>
    static Dictionary<Entity.EntitySkin, bool> blueClaimedSkinsMap = new Dictionary<Entity.EntitySkin, bool>();
    static Dictionary<Entity.EntitySkin, bool> goldClaimedSkinsMap = new Dictionary<Entity.EntitySkin, bool>();

    static TeamSelectionGalleryGameMode () {
      // Sized from blueSkins alone, which matches because goldSkins has the same length.
      combinedSkins = new Entity.EntitySkin[blueSkins.Length * 2];
      for (int i = 0; i < blueSkins.Length; i++) {
        combinedSkins[i] = blueSkins[i];
      }
      var gap = blueSkins.Length;
      for (int i = gap; i < goldSkins.Length + gap; i++) {
        combinedSkins[i] = goldSkins[i-gap];
      }
    }

    public static void Start (Game game) {
      PlayerReadyUtility.UnreadyAllPlayers(game);
    }

    public static void ProcessInputCommand(Game game, InputCommand command, Actor actor) {
      if (!game.isClient) { // Run on the server
        var player = game.gameState.GetPlayer(actor.actorNr, command.inputID);

        // A first input from an unknown actor and input pair creates its player with no team color
        // before the command is handled.
        if (player == null) { // Player has not been played onto the game yet
          game.AssignPlayers(actor.actorNr, new int[] { command.inputID }, null, Team.Color.None);
          player = game.gameState.GetPlayer(actor.actorNr, command.inputID);
        }

        if (!player.isSpectator) {
          // ButtonPressed receives both this command and the input stored for the previous sim
          // tick.
          var previousInput = player.GetInputCommandForSimTick(actor.simTick - 1);

          if (player.ready) {
            // A ready player can only un-ready, via Interact_2 or Down; moving between slots
            // requires the player to be unready.
            var backPressed = InputCommand.ButtonPressed(InputCommand.Flag.Interact_2, command, previousInput);
            var downPressed = InputCommand.ButtonPressed(InputCommand.Flag.Down, command, previousInput);
            if (backPressed || downPressed) {
              // Un-ready
              player.ready = false;
            }
          } else {
            if (InputCommand.ButtonPressed(InputCommand.Flag.Interact_1, command, previousInput)) {
              ConfirmSelection(game, player);
            }

            // In the demo build slots can only be confirmed, not changed.
            if (!Game.gameConfiguration.gameParams.switchDemo) {
              if (InputCommand.ButtonPressed(InputCommand.Flag.Left, command, previousInput)) {
                HandleSlotChange(game, player, -1);
              } else if (InputCommand.ButtonPressed(InputCommand.Flag.Right, command, previousInput)) {
                HandleSlotChange(game, player, 1);
              }
            }
          }
        }
      }
    }

    static void ConfirmSelection(Game game, Player player) {
      for (int i = 0; i < game.gameState.playerCount; i++) {
        var loopedPlayer = game.gameState.players[i];
        if (player.team == loopedPlayer.team && player.entitySkin == loopedPlayer.entitySkin && loopedPlayer.ready) {
          //Can't select if someone's already ready on that slot
          return;
        }
      }

      player.ready = true;

      // Players are matched by actorNr and inputID, so the confirming player is never moved; any
      // other player left on the slot is unready, because the first loop returns if one is ready.
      for (int i = 0; i < game.gameState.playerCount; i++) {
        var loopedPlayer = game.gameState.players[i];
        if (player.team == loopedPlayer.team && player.entitySkin == loopedPlayer.entitySkin && (player.actorNr != loopedPlayer.actorNr || player.inputID != loopedPlayer.inputID)) {
          //If a player joins in any slot other than the one they intended to first, move them forward to the next available slot.
          HandleSlotChange(game, loopedPlayer, 1);
        }
      }
    }

    static void HandleSlotChangeTeamsLocked(Game game, Player player, int increment) {
      // Red players walk goldSkins and blue players walk blueSkins; a skin that is not found makes
      // the walk start at index 0.
      var skins = ((player.team == Team.Red) ? goldSkins : blueSkins);

      // Start by finding our place in the loop
      int i = 0;
      for (int j = 0; j < skins.Length; j++) {
        if (skins[j] == player.entitySkin) {
          i = j;
          break;
        }
      }

      // Populate current indications of claims

      Dictionary<Entity.EntitySkin, bool> claimedSkinsMap = blueClaimedSkinsMap;

      // blueClaimedSkinsMap is used for either team because its keys cover every skin; only ready
      // teammates of this player mark a skin as claimed.
      for (int j = 0; j < blueSkins.Length; j++) {
        claimedSkinsMap[blueSkins[j]] = false;
      }

      for (int j = 0; j < game.gameState.playerCount; j++) {
        var loopedPlayer = game.gameState.players[j];
        if (player.team == loopedPlayer.team && loopedPlayer.ready) {
          claimedSkinsMap[loopedPlayer.entitySkin] = true;
        }
      }
      int startingPoint = i;
      bool updatedEligibleCombo = false;
      while (!updatedEligibleCombo) {
        i += increment;

        if (i >= skins.Length) {
          i = 0;
        } else if(i < 0) {
          i = skins.Length - 1;
        }

        // The walk stops at the first unclaimed skin, or back at the starting index when every
        // other skin is claimed, which leaves the player where they were. Example: a blue player
        // at Skull (index 1) steps +1 with Stripes claimed, so index 2 is skipped and None at 3 is
        // taken, making the player a queen.
        if (!claimedSkinsMap[skins[i]] || i == startingPoint) {
          updatedEligibleCombo = true;
        }
      }

      player.entitySkin = skins[i];

      if (player.entitySkin == Entity.EntitySkin.None) {
        player.type = Entity.EntityType.Queen;
      } else {
        player.type = Entity.EntityType.Runner;
      }
    }

    static void HandleSlotChangeTeamsUnlocked (Game game, Player player, int increment) {
      // The search for the current slot starts in the player's own team half, 0 for blue and 4
      // (blueSkins.Length) otherwise, so the same skin in the other half is not matched.
      int i = (player.team == Team.Blue) ? 0 : blueSkins.Length;

      for (; i < combinedSkins.Length; i++ ) {
        if (player.entitySkin == combinedSkins[i]) {
          break;
        }
      }

      // Populate current indications of claims

      for (int j = 0; j < blueSkins.Length; j++) {
        blueClaimedSkinsMap[blueSkins[j]] = false;
      }

      for (int j = 0; j < goldSkins.Length; j++) {
        goldClaimedSkinsMap[goldSkins[j]] = false;
      }

      for (int j = 0; j < game.gameState.playerCount; j++) {
        var loopedPlayer = game.gameState.players[j];

        // Ready players of every team mark claims here, each in their own team's map.
        var claimedSkinsMap = (loopedPlayer.team == Team.Red) ? goldClaimedSkinsMap : blueClaimedSkinsMap;
        if (loopedPlayer.ready) {
          claimedSkinsMap[loopedPlayer.entitySkin] = true;
        }
      }

      var startingPoint = i;
      var updatedEligibleCombo = false;
      while (!updatedEligibleCombo) {
        i += increment;

        if (i >= combinedSkins.Length) {
          i = 0;
        } else if(i < 0) {
          i = combinedSkins.Length - 1;
        }

        // The index decides which team's claims apply; stepping right from index 3 (blue None)
        // reaches index 4 (red None), which moves the player across to the other team.
        var claimedSkinsMap = (i < blueSkins.Length) ? blueClaimedSkinsMap : goldClaimedSkinsMap;
        if (!claimedSkinsMap[combinedSkins[i]] || i == startingPoint) {
          updatedEligibleCombo = true;
        }
      }

      player.entitySkin = combinedSkins[i];

      if (player.entitySkin == Entity.EntitySkin.None) {
        player.type = Entity.EntityType.Queen;
      } else {
        player.type = Entity.EntityType.Runner;
      }

      // The team follows the half of the array that the final index lies in.
      if (i < blueSkins.Length) {
        player.team = Team.Blue;
      } else {
        player.team = Team.Red;
      }
    }

    static void HandleSlotChange (Game game, Player player, int increment) {
      // Switching sides is allowed everywhere except the demo build.
      if (CanSwitchSides()) {
        HandleSlotChangeTeamsUnlocked(game, player, increment);
      } else {
        HandleSlotChangeTeamsLocked(game, player, increment);
      }
    }

    static void CheckTeamSelection(Game game, Entity entity) {
    }

    public static void Tick (Game game, float dT) {
      CheckReady(game);
    }

    static bool BothQueensReady (Game game) {
      bool redQueenReady = false;
      bool blueQueenReady = false;
      for (int i = 0; i < game.gameState.playerCount; i++) {
        var player = game.gameState.players[i];
        if (player.IsQueen && player.ready) {
          if (player.ready) {
            if (player.team == Team.Red) {
              redQueenReady = true;
            } else {
              blueQueenReady = true;
            }
          } else {
            break;
          }
        }
      }
      return redQueenReady && blueQueenReady;
    }

    static bool CanSwitchSides() {
      var canSwitchSides = !Game.gameConfiguration.gameParams.switchDemo;
      return canSwitchSides;
    }

    static void CheckReady (Game game) {
      var teamCounts = game.GetTeamPlayerCounts();
      var eachTeamHasPlayers = true;
      if (teamCounts[TeamExtensions.Index(Team.Red)] == 0 || teamCounts[TeamExtensions.Index(Team.Blue)] == 0) {
        eachTeamHasPlayers = false;
      }

      bool readyToStart = eachTeamHasPlayers && PlayerReadyUtility.AllPlayersReady(game) && game.gameState.EachTeamHasOneQueen();

      // All conditions are checked on every tick, and any lapse resets the countdown so the full
      // three seconds start again.
      if (readyToStart) {
        if (CountdownInProgress(game)) {
          if (UpdateCountdown(game)) {
            // When the countdown ends, each player still unready, spectators aside, is stepped
            // forward until no ready teammate shares the skin, and is then marked ready.
            for (int i = 0; i < game.gameState.playerCount; i++) {
              var player = game.gameState.players[i];
              if (player.ready || player.isSpectator) {
                continue; // only consider unready players
              }

              bool done = false;
              while (!done) {
                bool foundClaimingPlayer = false;
                for (int j = 0; j < game.gameState.playerCount; j++) {
                  var otherPlayer = game.gameState.players[j];
                  if (otherPlayer.ready && player.team == otherPlayer.team &&
                    player.entitySkin == otherPlayer.entitySkin) {
                    foundClaimingPlayer = true;
                    break;
                  }
                }

                if (foundClaimingPlayer) {
                  HandleSlotChange(game, player, 1);
                } else {
                  player.ready = true;
                  done = true;
                }
              }

            }
            game.StartMatch(false, true);
          }
        } else {
          // A fixed three-second countdown, unlike the configured times used by the other
          // selection modes.
          StartCountdown(game, 3f);
        }
      } else {
        ResetCountdown(game);
      }
    }

    public static void ResetCountdown(Game game) {
      game.gameState.serverTimeToStartGame = 0f;
      game.gameState.startGameCountdown = 0;
    }

    public static bool CountdownInProgress(Game game) {
      return !(game.gameState.serverTimeToStartGame == 0f);
    }

    public static void StartCountdown(Game game, float time) {
      game.gameState.serverTimeToStartGame = game.gameState.serverTime + time;
    }

    // Returns true if the countdown has completed
    public static bool UpdateCountdown(Game game) {
      var didCompleteCountdown = false;
      // Rounded up, so 2.1 seconds left shows 3; the countdown completes once serverTime reaches
      // the target.
      game.gameState.startGameCountdown = (int)System.Math.Ceiling(game.gameState.serverTimeToStartGame - game.gameState.serverTime);

      if (game.gameState.serverTimeToStartGame <= game.gameState.serverTime) {
        didCompleteCountdown = true;
      }

      return didCompleteCountdown;
    }
  }
}
