/*
 * Runs the role-selection phase. Start turns every non-spectator queen back into a runner with a
 * fresh team skin and schedules a countdown. Players send preferred roles and ready flags as
 * server commands. Each tick, either everyone being ready or the countdown ending assigns queens
 * and starts the game for the match type.
 */
using System;
using GameLogic;
using GameLogic.ServerCommands;

namespace GameLogic {
  static class RoleSelectGameMode {
    public static void Start(Game game) {
      PlayerReadyUtility.UnreadyAllPlayers(game);

      for (int i = 0; i < game.gameState.playerCount; i++) {
        var player = game.gameState.players[i];
        if (!player.isSpectator) {
          if (player.type == Entity.EntityType.Queen) {
            player.type = Entity.EntityType.Runner;
            player.entitySkin = game.gameState.GetNextAvailableSkinForTeam(player.team);
          }
        }
      }

      StartCountdown(game, Game.gameConfiguration.gameParams.roleSelectScreenTime);
    }

    public static void ProcessServerCommand(Game game, ServerCommand command, Actor actor) {
      switch (command.type) {
        case ServerCommand.Type.UpdateRoleSelect:
        var cmd = (UpdateRoleSelectCommand)command.command;
        var player = game.gameState.GetPlayer(actor.actorNr, cmd.inputID);
        if (player != null) {
          // The preferred role is also copied onto the reserved player with the same playerId,
          // when one exists.
          player.preferredRole = cmd.preferredRole;
          player.ready = cmd.ready;
          var reserved = game.ReservedPlayerByPlayerID(player.playerId);
          if (reserved != null) {
            reserved.preferredRole = player.preferredRole;
          }
        }
        break;
      }
    }

    public static void Tick (Game game, float dT) {
      CheckReady(game);
    }

    static void CheckReady (Game game) {
      if (PlayerReadyUtility.AllPlayersReady(game) || UpdateCountdown(game)) {
        game.AssignQueens();
        game.StartGameForMatchType();
      }
    }

    public static void ResetCountdown(Game game) {
      game.gameState.serverTimeToStartGame = 0f;
      game.gameState.startGameCountdown = 0;
    }

    public static bool CountdownInProgress(Game game) {
      // A target of exactly zero means no countdown; StartCountdown stores an absolute server
      // time.
      return !(game.gameState.serverTimeToStartGame == 0f);
    }

    public static void StartCountdown(Game game, float time) {
      game.gameState.serverTimeToStartGame = game.gameState.serverTime + time;
    }

    // Returns true if the countdown has completed
    public static bool UpdateCountdown(Game game) {
      var didCompleteCountdown = false;
      // Remaining seconds rounded up: a target of 13.0 at serverTime 10.2 gives ceil(2.8) = 3, and
      // the value drops to zero or below once the time has passed.
      game.gameState.startGameCountdown = (int)System.Math.Ceiling(game.gameState.serverTimeToStartGame - game.gameState.serverTime);

      if (game.gameState.serverTimeToStartGame <= game.gameState.serverTime) {
        didCompleteCountdown = true;
      }

      return didCompleteCountdown;
    }
  }
}
