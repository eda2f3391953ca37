/*
 * Runs the screen shown after a match. Start drops AI players, records how many players were
 * present, broadcasts stats and rematch vote counts, and begins a reset delay. Ready and rematch
 * votes arrive as server commands, and each one updates the players and re-sends the counts. Each
 * tick it tries to even teams. Once the delay ends, or everyone is ready where that shortcut
 * applies, it picks the next step: a demo level, a shutdown for ranked, a rematch or shuffled role
 * select for unranked, or a plain restart otherwise.
 */
using System;
using GameLogic;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;

namespace GameLogic {
  /// <summary>
  /// Snapshot taken at the start of the post-match screen; the vote threshold is a strict majority
  /// of that count, so 8 players need 5 votes, 7 need 4 and 0 need 1.
  /// </summary>
  public class PostMatchState {
    public int playersAtMatchStart;
    public int rematchVoteCountRequired;
    public PostMatchState(int playersAtMatchStart) {
      this.playersAtMatchStart = playersAtMatchStart;
      rematchVoteCountRequired = playersAtMatchStart / 2 + 1;
    }
  }

  static class PostMatchGameMode {
    public static void Start(Game game) {
      game.RemoveAIPlayers();

      // The count is read after RemoveAIPlayers, and later joins or leaves do not change the
      // threshold.
      game.postMatchState = new PostMatchState(game.gameState.playerCount);
      PlayerReadyUtility.UnreadyAllPlayers(game);

      var serializedStats = game.statTracker.Serialize();
      var statsCommand = new ClientCommand(-1, ClientCommand.Type.PostMatchStats, serializedStats);
      game.gameState.AddClientCommand(statsCommand);
      PlayerReadyUtility.UnreadyAllPlayers(game);

      SendRematchCounts(game);

      // The demo build uses its own screen time; RunCountdownTimer in Tick watches this delay.
      var nextScreenDelay = Game.gameConfiguration.gameParams.switchDemo ? Game.gameConfiguration.gameParams.postMatchScreenTimeDemo : Game.gameConfiguration.gameParams.postMatchScreenTime;
      game.StartResetDelay(nextScreenDelay);
    }

    public static void ProcessInputCommand(Game game, Actor actor, InputCommand command) {
      if (!Game.gameConfiguration.gameParams.switchDemo) {
        // MarkIfPlayerReady decides from the raw input whether the player is readied; the demo
        // ignores input here.
        PlayerReadyUtility.MarkIfPlayerReady(game, actor, command);
      }
    }

    public static void ProcessServerCommand(Game game, ServerCommand command, Actor actor) {
      switch (command.type) {
        case ServerCommand.Type.PostMatchReady:
        var cmd = (PostMatchReadyCommand)command.command;

        // Only the actor's first input (inputID 0) may vote, and never in ranked matches; the vote
        // then readies every not-yet-ready player on that actor with the same rematch choice.
        if (AllowReady(game, cmd.inputID)) {

          for (int i = 0; i < game.gameState.playerCount; i++) {
            var player = game.gameState.players[i];
            // Players already ready keep their earlier vote, so a second command cannot change it.
            if (!player.ready && player.actorNr == actor.actorNr) {
              ReadyPlayerUp(player, cmd.wantsRematch);
            }
          }

          SendRematchCounts(game);
        }

        break;
        case ServerCommand.Type.PostMatchCommunication:
        var danceCommand = (ServerCommands.PostMatchCommunicationCommand)command.command;
        var danceUser = game.gameState.GetPlayer(actor.actorNr, danceCommand.inputID);
        // The relay is sent only when the sender owns a player with that inputID.
        if (danceUser != null) {
          SendDanceCommand(game, danceCommand.inputID, actor.actorNr);
        }
        break;
      }
    }

    private static bool AllowReady(Game game, int inputID) {
      var canVote = !game.IsRankedMatch() && inputID == 0;
      return canVote;
    }

    private static void ReadyPlayerUp(Player player, bool wantsRematch) {
      player.wantsRematch = wantsRematch;
      player.ready = true;
    }

    public static void Tick(Game game, float dT) {
      var playerCount = game.gameState.NumberOfPlayers();
      bool playersReady = PlayerReadyUtility.AllPlayersReady(game);
      bool endOfMatch;
      if (Game.gameConfiguration.gameParams.switchDemo) {
        endOfMatch = true;
      } else {
        if (game.IsCustomMatch()) {
          endOfMatch = true;
        } else {
          endOfMatch = playerCount == 8; // When 8 players are present and everyone is ready,
          // switch match types quickly so that players can hop onto a new matchmaker match in progress
          // instead of waiting for everyone to get ready again.
        }

      }

      // Ensure teams are even before quickmatch has begun. This can happen when a player leaves in the middle of a match and a bot replaces them.
      TryEveningTeams(game);

      bool resetCountdownDone = RunCountdownTimer(game, dT);
      // Once the reset delay has ended, RunCountdownTimer keeps returning true, so a transition
      // blocked below is retried every tick.
      if ((playersReady && endOfMatch) || resetCountdownDone) {
        if (Game.gameConfiguration.gameParams.switchDemo) {
          game.LoadLevel(9);
        } else {
          if (game.IsMatchmakerMatch()) {
            switch (game.gameState.matchType) {
              case MatchType.Ranked:
              game.Shutdown();
              break;

              case MatchType.Unranked:
              // If the quickmatch cannot start yet, nothing happens and the check repeats on the
              // next tick.
              if (CanStartQuickmatch(game)) {
                game.CancelBackfillPlayerConnections();

                // Enough rematch votes restart the match type without shuffling; otherwise teams
                // are shuffled and players go back to role select.
                if (RematchCountSatisfied(game)) {
                  game.StartGameForMatchType();
                } else {
                  game.ShuffleTeams();
                  game.StartRoleSelect();
                }
              }
              break;

              case MatchType.Custom:
              game.StartGameForMatchType();
              break;
            }
          } else {
            game.StartGameForMatchType();
          }
        }
      }
    }

    public static void ActorJoined(Game game, Actor actor) {
      // The server actor gets nothing; a joining client receives stats and counts addressed to it
      // alone, and its players are marked ready with wantsRematch false.
      if (actor.actorNr != Game.ServerActorNr) {
        var serializedStats = game.statTracker.Serialize();
        var statsCommand = new ClientCommand(actor.actorNr, ClientCommand.Type.PostMatchStats, serializedStats);
        game.gameState.AddClientCommand(statsCommand);

        for (int i = 0; i < game.gameState.playerCount; i++) {
          var player = game.gameState.players[i];
          if (player != null && player.actorNr == actor.actorNr) {
            ReadyPlayerUp(player, false);
          }
        }

        SendRematchCounts(game, actor.actorNr);
      }
    }

    /// <summary>
    /// Compares against the threshold fixed in Start, not against the current player count.
    /// </summary>
    public static bool RematchCountSatisfied(Game game) {
      int rematchCount = RematchCount(game);
      return rematchCount >= game.postMatchState.rematchVoteCountRequired;
    }

    public static int RematchCount(Game game) {
      var rematchCount = 0;
      for (int i = 0; i < game.gameState.playerCount; i++) {
        var player = game.gameState.players[i];
        if (player.wantsRematch) {
          rematchCount++;
        }
      }

      return rematchCount;
    }

    /// <summary>
    /// Counts ready players whose vote was not a rematch; players still deciding are excluded.
    /// </summary>
    public static int ShuffleCount(Game game) {
      var shuffleCount = 0;
      for (int i = 0; i < game.gameState.playerCount; i++) {
        var player = game.gameState.players[i];
        if (!player.wantsRematch && player.ready) {
          shuffleCount++;
        }
      }

      return shuffleCount;
    }

    /// <summary>
    /// All players must be connected; then AI slot filling alone is enough, and without it the
    /// minimum player count and even teams are both required.
    /// </summary>
    static bool CanStartQuickmatch(Game game) {
      bool shouldStartQuickmatch = false;
      bool allPlayersConnected = game.AllPlayersConnected();
      bool eachTeamHasPlayers = game.gameState.EachTeamHasPlayers();
      bool teamsAreEven = game.TeamsAreEven();

      if (allPlayersConnected) {
        if (Game.gameConfiguration.ai.enabled && Game.gameConfiguration.ai.fillSlots) {
          shouldStartQuickmatch = true;
        } else {
          if (game.MinimumPlayersConnected() && teamsAreEven) {
            shouldStartQuickmatch = true;
          }
        }
      }

      return shouldStartQuickmatch;
    }

    static bool RunCountdownTimer(Game game, float dT) {
      var didFinishResetCountdown = false;

      // This creates the 3 2 1 countdown before the match-in-progress match legitimately kicks off (including clearing AI and starting new AI)
      if (game.ResetDelayInProgress()) {
        if (game.ResetDelayFinished(dT)) {
          didFinishResetCountdown = true;
        }
        // Seconds left, rounded up for display: with resetDuration 10 and resetDelay 7.4 this is
        // ceil(2.6) = 3.
        game.gameState.startGameCountdown = (int)System.Math.Ceiling(game.gameState.resetDuration - game.gameState.resetDelay);
      } else {
        // With no reset delay running, the countdown is treated as finished.
        didFinishResetCountdown = true;
      }

      return didFinishResetCountdown;
    }

    static void TryEveningTeams(Game game) {
      bool teamsEven = game.TeamsAreEven();

      // Only acts when teams are uneven and CanEvenTeams allows it; a failed attempt is only
      // logged, and since Tick calls this every time it is tried again on the next tick.
      if (!teamsEven) {
        var canTryToEvenTeams = game.CanEvenTeams();
        if (canTryToEvenTeams) {
          game.logger.Debug("Teams uneven. Cancelling matchmaking ticket and evening out teams");
          game.MakeTeamsEven();
          teamsEven = game.TeamsAreEven();

          if (!teamsEven) {
            game.logger.Debug("Teams still uneven after trying to even them!");
          }
        }
      }
    }

    /// <summary>
    /// Packs the live rematch and shuffle counts together with the start-of-match player count;
    /// actorNr -1 is the default target, while ActorJoined passes one actor's number.
    /// </summary>
    static void SendRematchCounts(Game game, int actorNr = -1) {
      var rematchCount = new RematchCountCommand();
      rematchCount.rematchCount = RematchCount(game);
      rematchCount.shuffleCount = ShuffleCount(game);
      rematchCount.playerCountAtStart = game.postMatchState.playersAtMatchStart;

      var clientCommand = new ClientCommand(actorNr, ClientCommand.Type.RematchCount, rematchCount);
      game.gameState.AddClientCommand(clientCommand);
    }

    /// <summary>
    /// Relays the sender's actorNr and inputID so each client can tell who sent it.
    /// </summary>
    static void SendDanceCommand(Game game, int inputID, int actorNr) {
      var danceCommand = new ClientCommands.PostMatchCommunicationCommand();
      danceCommand.inputID = inputID;
      danceCommand.actorNr = actorNr;

      var clientCommand = new ClientCommand(-1, ClientCommand.Type.PostMatchCommunicationCommand, danceCommand);
      game.gameState.AddClientCommand(clientCommand);
    }
  }
}
