/*
 * Pauses the game and unreadies every player with a 30-second timeout on entry, unpauses once all
 * are ready, and hands over to the match mode when the scheduled start time is reached; recording
 * for spectating starts only on the first match.
 */
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic {
  static class NextLevelGameMode {
    public static float ClientLoadedTimeoutInterval = 30f;

    public static void Start(Game game) {
      game.gameState.paused = true;
      PlayerReadyUtility.UnreadyAllPlayersWithTimeout(game, ClientLoadedTimeoutInterval);

      if (game.spectateRecordingId != null && !game.spectateRecorder.isRecording && game.gameState.totalMatchCount == 1) {
        game.spectateRecorder.StartRecording(game, game.spectateRecordingFileName);
      }
    }

    public static void ProcessInputCommand(Game game, Actor actor, InputCommand command) {
    }

    public static void Tick (Game game, float dT) {
      if (game.gameState.paused) {
        if (PlayerReadyUtility.AllPlayersReady(game)) {
          game.gameState.paused = false;
        }
      }

      // A value of zero means no start is scheduled.
      if (game.gameState.serverTimeToStartGame > 0f && game.gameState.serverTimeToStartGame <= game.gameState.serverTime) {
        game.StartMatchGameMode();
      }
    }
  }
}
