/*
 * Runs skin selection before a match. Start builds a map pool for non-custom matches, registers
 * ranked players with the stat tracker and schedules a countdown. Server commands let each
 * non-spectator cycle a skin, confirm it or cancel. Each tick the match starts, after unready
 * players are given free skins, once both teams have players, all are ready and each team has one
 * queen, or once the countdown ends.
 */
using System;
using GameLogic;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;

namespace GameLogic {
  static class SkinSelectionGameMode {
    public static void Start(Game game) {
      if (game.gameState.matchType != MatchType.Custom) {
        game.GenerateMapPool();
      }

      PlayerReadyUtility.UnreadyAllPlayers(game);

      if (game.IsRankedMatch()) {
        for (int i = 0; i < game.gameState.playerCount; i++) {
          var player = game.gameState.players[i];
          game.statTracker.AddPlayer(game, player.actorNr, player.inputID, player.team);
        }  
      }

      StartCountdown(game, Game.gameConfiguration.gameParams.skinSelectScreenTime);
    }

    public static void ProcessInputCommand(Game game, InputCommand command, Actor actor) { }

    public static void ProcessServerCommand(Game game, ServerCommand command, Actor actor) {
      if (!game.isClient) {
        switch (command.type) {
          case ServerCommand.Type.SkinSelectionCommand:
          var cmd = (SkinSelectionCommand)command.command;
          var player = game.gameState.GetPlayer(actor.actorNr, cmd.inputID);

          // Only one action is taken per command, in this order: a skin step for an unready
          // runner, a cancel for a ready player, then a confirm.
          if (!player.isSpectator) {
            if (!player.IsQueen && !player.ready && cmd.entitySkinDirection != 0) {
              HandleSkinChange(game, player, cmd.entitySkinDirection);
            } else if (player.ready && cmd.cancel) {
              player.ready = false;
            } else if (cmd.ready && !player.ready) {
              ConfirmSelection(game, player);
            }
          }

          break;
        }
      }
    }

    static void ConfirmSelection(Game game, Player player) {
      // Confirming does nothing when the skin is not available to this player; on success, unready
      // teammates on the same skin are pushed one step forward.
      var skinIsAvailable = game.gameState.SkinAvailableForPlayer(player, player.entitySkin);

      if (skinIsAvailable) {
        player.ready = true;

        for (int i = 0; i < game.gameState.playerCount; i++) {
          var otherPlayer = game.gameState.players[i];
          if (otherPlayer.playerId != player.playerId && otherPlayer.team == player.team && otherPlayer.entitySkin == player.entitySkin && !otherPlayer.ready) {
            HandleSkinChange(game, otherPlayer, 1);
          }
        }
      }
    }

    static void HandleSkinChange(Game game, Player player, int direction) {
      // Skins are the values 1 through count; a step below 1 wraps to count and one above count
      // wraps to 1, so from 4 a step of +1 tries 1, 2, 3 and 4 in turn and stops at the first
      // available one.
      var count = 4; // Instead of Enum.GetValues(typeof(Entity.EntitySkin)).Length since that includes None

      var currentSkinInt = (int)player.entitySkin;
      int newSkinInt = currentSkinInt + direction;
      for (int i = 0; i < count; i++) {
        if (newSkinInt <= 0) {
          newSkinInt = count;
        } else if (newSkinInt > count) {
          newSkinInt = 1;
        }

        if (game.gameState.SkinAvailableForPlayer(player, (Entity.EntitySkin)newSkinInt)) {
          break;
        }
        newSkinInt = newSkinInt + direction;
      }
      var newSkin = (Entity.EntitySkin)newSkinInt;

      player.entitySkin = newSkin;
    }

    public static void Tick (Game game, float dT) {
      CheckReady(game);
    }

    static void CheckReady (Game game) {
      var teamCounts = game.GetTeamPlayerCounts();
      var eachTeamHasPlayers = true;
      if (teamCounts[TeamExtensions.Index(Team.Red)] == 0 || teamCounts[TeamExtensions.Index(Team.Blue)] == 0) {
        eachTeamHasPlayers = false;
      }
      // When readyToStart is true, UpdateCountdown is skipped by short-circuit, so
      // startGameCountdown is not refreshed on that tick.
      bool readyToStart = eachTeamHasPlayers && PlayerReadyUtility.AllPlayersReady(game) && game.gameState.EachTeamHasOneQueen();

      if (readyToStart || UpdateCountdown(game)) {
        AssignSkinsToUnreadyPlayers(game);
        game.StartMatch(false, false);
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
      // Same countdown arithmetic as role select: the ceiling of target minus serverTime.
      game.gameState.startGameCountdown = (int)System.Math.Ceiling(game.gameState.serverTimeToStartGame - game.gameState.serverTime);

      if (game.gameState.serverTimeToStartGame <= game.gameState.serverTime) {
        didCompleteCountdown = true;
      }

      return didCompleteCountdown;
    }

    public static void AssignSkinsToUnreadyPlayers(Game game) {
      for (int i = 0; i < game.gameState.playerCount; i++) {
        var player = game.gameState.players[i];
        var startingSkin = player.entitySkin;

        // Queens keep their skin and are marked ready without checks.
        if (player.type == Entity.EntityType.Queen) {
          player.ready = true;
        }

        var done = true;
        // Players are handled in array order, so those made ready earlier claim skins that later
        // players must avoid.
        while (!player.ready && done) {
          bool shouldSwitchSkin = false;
          for (int j = 0; j < game.gameState.playerCount; j++) {
            var other = game.gameState.players[j];
            if (other == player) { continue; }

            if (other.ready &&
              other.team == player.team &&
              other.entitySkin == player.entitySkin
              ) {
              shouldSwitchSkin = true;
              // A clash with a ready teammate moves the player one skin forward; arriving back at
              // the starting skin ends the search, and the player is then marked ready on that
              // skin anyway.
              HandleSkinChange(game, player, 1);

              if (player.entitySkin == startingSkin) {
                done = false;
                shouldSwitchSkin = false;
              }
              break;
            }
          }

          if (!shouldSwitchSkin) {
            player.ready = true;
          }
        }
      }
    }
  }
}
