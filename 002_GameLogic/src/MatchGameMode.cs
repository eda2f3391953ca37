using System;
using GameLogic;
using GameLogic.Animation;
using GameLogic.Math;
using GameLogic.ClientCommands;
using GameLogic.ServerCommands;
using GameLogic.Utility;
using GameLogic.Stats;

namespace GameLogic
{
public static class MatchGameMode
{
	/// <summary>
	/// Number of games a team must win to end the match; CheckWinConditions compares match points
	/// to it with equality. These getters read the configuration on every access.
	/// </summary>
	public static int MatchPointsLimit { get { return Game.gameConfiguration.gameParams.gamesInMatch; } }
	public static int MaxQueenLives { get { return Game.gameConfiguration.gameParams.maxQueenLives; }}
	/// <summary>
	/// Length of the deposit and exit animations, used directly as the length of the matching berry
	/// deposit interaction phases.
	/// </summary>
	public static float BerryDepositTime { get { return RunnerAnimator.configMap[Game.animationStates.deposit].duration; } }
	public static float BerryExitTime { get { return RunnerAnimator.configMap[Game.animationStates.exitBerry].duration; } }

    /// <summary>
    /// Seconds handed to the ready utility when every player is unreadied at match start; as a
    /// mutable static it is shared by every Game in the process.
    /// </summary>
    public static float ClientLoadedTimeoutInterval = 30f;

	// Call at the beginning of each match
	public static void Start(Game game)
	{
        // Pausing first keeps Tick from running entity logic until every player has reported ready
        // again.
        game.gameState.paused = true;
		PlayerReadyUtility.UnreadyAllPlayersWithTimeout(game, ClientLoadedTimeoutInterval);
		Team redTeam = game.gameState.redTeam;
		Team blueTeam = game.gameState.blueTeam;
		InitializeTeam(game, redTeam);
		InitializeTeam(game, blueTeam);

		// Clearing the flag lets CheckNearWinConditions fire its single client notification again
		// in this game.
		game.gameState.nearWinCondition = false;

		game.ResetMatchState();
        game.gameState.matchState.GenerateID();

        // Idle timers start at the current server time so time spent before the game does not
        // count toward an idle kick.
        ResetPlayerIdleTimers(game);

		SpawnPlayers(game);

		game.SpawnAIPlayers();
        game.statTracker.UpdatePlayerPings(game);

        Game.splunkLogger.Info(LogEvent.Type.GameStart, game, null, null, null);
	}

	/// <summary>
	/// Server only and only while unpaused. A player with no entity is spawned once they are not a
	/// spectator and are either ready or pressing action; a player who already has an entity only
	/// feeds the idle timer, and only in matchmaker matches.
	/// </summary>
	public static void ProcessInputCommand(Game game, Actor actor, InputCommand command)
	{
		if (!game.isClient)
		{
			if (ShouldRunLogic(game))
			{
				// Check to spawn player
				Player player = game.gameState.GetPlayer(actor.actorNr, command.inputID);
				Entity playerEntity = game.gameState.GetEntityByActorNr(actor.actorNr, command.inputID);
				if (playerEntity == null)
				{
					if (!player.isSpectator && (player.ready || command.action))
					{
						// With switchDemo off, the spawn is told to play a random demo.
						bool playRandomDemo = !Game.gameConfiguration.gameParams.switchDemo;
						game.SpawnPlayer(actor.actorNr, command.inputID, playRandomDemo, false);
					}
				}
                else
                {
                    if (game.IsMatchmakerMatch())
                    {
                        UpdatePlayerIdleTimer(game, actor, player, command);
                    }
                }
			}
		}
	}

    private static void ResetPlayerIdleTimers(Game game)
    {
        for (int i = 0; i < game.gameState.playerCount; i++)
        {
            Player p = game.gameState.players[i];
            if (!p.isSpectator && !p.aiControlled)
            {
                p.lastActiveInputCommandServerTime = game.gameState.serverTime;
            }
        }
    }

    /// <summary>
    /// Any non-zero input mask counts as activity; a timestamp of 0 is also overwritten so the
    /// timer starts from the first command. Example: serverTime 100, mask 0, last active 40 leaves
    /// the timestamp at 40.
    /// </summary>
    private static void UpdatePlayerIdleTimer(Game game, Actor actor, Player player, InputCommand command)
    {
        if (!player.isSpectator && !player.aiControlled)
        {
            int mask = command.mask;
            if (mask != 0 || player.lastActiveInputCommandServerTime == 0)
            {
                player.lastActiveInputCommandServerTime = game.gameState.serverTime;
            }
        }
    }

    /// <summary>
    /// Disconnects non-AI, non-spectator players whose last activity is at least
    /// kickAfterIdleSeconds old; a timeout of 0 disables the check and a timestamp of 0 is skipped.
    /// Example: last active 100, timeout 60, serverTime 160 gives 160 &lt;= 160, so the player is
    /// disconnected.
    /// </summary>
    private static void CheckIdlePlayers(Game game)
    {
        for (int i = 0; i < game.gameState.playerCount; i++)
        {
            Player p = game.gameState.players[i];
            if (!p.isSpectator && !p.aiControlled)
            {
                float idleKickTimeout = Game.gameConfiguration.gameParams.kickAfterIdleSeconds;
                if (idleKickTimeout != 0f)
                {
	                if (p.lastActiveInputCommandServerTime > 0 && p.lastActiveInputCommandServerTime + idleKickTimeout <= game.gameState.serverTime)
	                {
	                    game.logger.Debug("Disconnecting inactive player " + p.nickname);
	                    game.platform.DisconnectActorWithError(p.actorNr, NetChannelError.SocialPunishmentIdle);
	                    // Resetting the timestamp stops the same player being disconnected again
	                    // on the next tick; another full timeout must pass first.
	                    p.lastActiveInputCommandServerTime = game.gameState.serverTime;
	                }
                }
            }
        }
    }

	// Call every tick to update a match's logic and state
	public static void Tick(Game game, float dT)
	{
		// While paused, logic resumes only if no winner has been decided yet and all players are
		// ready, so a finished game stays paused.
		bool shouldRunLogic = ShouldRunLogic(game);
		if (!shouldRunLogic)
		{
			bool gameEnded = game.gameState.matchState.endGameState.winCondition != GameState.WinCondition.None;
			if (!gameEnded && PlayerReadyUtility.AllPlayersReady(game))
			{
				game.gameState.paused = false;
				shouldRunLogic = true;
			}
		}

		if (shouldRunLogic)
		{
		    if (game.IsMatchmakerMatch())
            {
                CheckIdlePlayers(game);
            }
            // AddAIPlayers returns how many AI players it added; any positive count needs
            // SpawnPlayers to give them entities.
            if (game.IsUnrankedMatch())
            {
                if (Game.gameConfiguration.ai.enabled && game.AddAIPlayers() > 0)
                {
                    SpawnPlayers(game);
                }
            }


			// The near-win check stops once it has fired, since the flag is only cleared again at
			// Start.
			if (!game.gameState.nearWinCondition)
			{
				CheckNearWinConditions(game);
			}

			CheckToStartGame(game);
			game.ThinkEntities(dT);
		}

		// Runs whether or not logic ran this tick, so the post-game reset delay still counts down
		// while paused.
		CheckWinConditions(game, dT);

		// Once the stat tracker records a result, the end-of-game snapshot check and stat
		// finalisation run.
		if (game.statTracker.currentGame.winCondition != GameState.WinCondition.None)
		{
			EndGameSnapshotChecker.Check(game, game.gameState.gameMode == GameState.GameMode.Match, game.statTracker.currentGame.winCondition);
			game.statTracker.EndGame(game);
		}
	}

	/// <summary>
	/// Raises a one-time NearWinCondition client command when a team is close to winning. Berry: a
	/// team is within 2 berries of filling its deposits (12 slots, 10 berries gives 2). Military: a
	/// team needs exactly one more queen kill. Snail: any snail is within 6 units of a snail gate
	/// among the static entities.
	/// </summary>
	private static void CheckNearWinConditions(Game game)
	{
		bool nearBerryWinCondition = false;
		bool nearMilitaryWinCondition = false;
		bool nearSnailWinCondition = false;

		Team blueTeam = game.gameState.blueTeam;
		Team redTeam = game.gameState.redTeam;

		bool bothTeamsHaveDeposited = blueTeam.berryDepositIDs.Count > 0 && redTeam.berryDepositIDs.Count > 0;
		bool bothTeamsHaveQueenSpawns = blueTeam.queenSpawnLocations.Count > 0 && redTeam.queenSpawnLocations.Count > 0;

		// With no deposits this is 0 - 0 <= 2 and true, which is why the result is only used when
		// both teams have deposits.
		if (blueTeam.berryDepositIDs.Count - blueTeam.berryCount <= 2 ||
		    redTeam.berryDepositIDs.Count - redTeam.berryCount <= 2)
			nearBerryWinCondition = true;

		// Example: MaxQueenLives 3 and queenKills 2 leave 1 kill remaining, which counts as near.
		int redRemainingQueenKills = MatchGameMode.MaxQueenLives - redTeam.queenKills;
		int blueRemainingQueenKills = MatchGameMode.MaxQueenLives - blueTeam.queenKills;
		if (redRemainingQueenKills == 1 ||
		    blueRemainingQueenKills == 1)
			nearMilitaryWinCondition = true;


		bool snailCanMove = false;
		// Only the first staticEntityCount slots are scanned; the first snail found within range
		// ends the loop.
		for (int i = 0; i < game.gameState.staticEntityCount; i++)
		{
			// find any active gates
			Entity entity = game.gameState.entities[i];
			if (entity.isSnailGate)
			{
				snailCanMove = true;
				Entity gate = entity;
				// The snail is found through the gate's entity references, not by scanning
				// entities.
				Entity snail = game.gameState.GetEntityReferenceOfType(gate, Entity.EntityType.Snail);
				float distance = (gate.pos - snail.pos).magnitude;
				if (distance < 6.0f)
				{
					nearSnailWinCondition = true;
					break;
				}
			}
		}

		bool nearWinCondition = false;
		// Berry and snail closeness only count when a snail gate exists and both teams have
		// deposits; military closeness only counts when both teams have queen spawn locations.
		if (snailCanMove && bothTeamsHaveDeposited && (nearBerryWinCondition || nearSnailWinCondition))
		{
			nearWinCondition = true;
		}
		else if (bothTeamsHaveQueenSpawns && nearMilitaryWinCondition)
		{
			nearWinCondition = true;
		}

		if (nearWinCondition)
		{
			game.gameState.nearWinCondition = true;
			// Actor number -1 sends the command without tying it to a single actor.
			var clientCommand = new ClientCommand(-1, ClientCommand.Type.NearWinCondition, null);
			game.gameState.AddClientCommand(clientCommand);
		}
	}

	/// <summary>
	/// Zeroes a team's per-game counters; match points are not touched here. In Standard and Ladder
	/// matches it also makes sure the team has a queen.
	/// </summary>
	private static void InitializeTeam(Game game, Team team)
	{
		// Set team state
		team.berryCount = 0;
        team.queenKills = 0;
		team.lastBerryDepositEntityId = 0;
		team.snailWin = false;
		team.lastAlertTime = 0.0f;

		// If we don't have any queens on our team, give one queen to our team
		switch (game.gameState.matchType)
		{
			case MatchType.Standard:
			case MatchType.Ladder:
			{
				if (game.gameState.QueenCountOnTeam(team.color) == 0)
				{
					game.AssignQueenOnTeam(team.color);
				}
			}
			break;
			default:
			break;
		}
	}

	private static bool ShouldRunLogic(Game game)
	{
		return !game.gameState.paused;
	}

	/// <summary>
	/// A serverTimeToStartGame of 0 means no start is pending. Example: start at 105.0 with
	/// serverTime 102.3 sets the countdown to ceil(2.7) = 3; once serverTime reaches 105.0 the
	/// start gates are removed and both fields drop to 0.
	/// </summary>
	private static void CheckToStartGame(Game game)
	{
		// find out if the match is starting soon.  if it is, spawn all the entities.
		if (game.gameState.serverTimeToStartGame > 0 &&
		    game.gameState.serverTimeToStartGame <= game.gameState.serverTime)
		{
			// can start now, initialize the entities

			InitiateNonPlayerEntities(game);
            game.gameState.serverTimeToStartGame = 0;
		    game.gameState.startGameCountdown = 0;
		}

        // Return current seconds until game start
        else if (game.gameState.serverTimeToStartGame > 0)
	    {
	        game.gameState.startGameCountdown = (int)System.Math.Ceiling(game.gameState.serverTimeToStartGame - game.gameState.serverTime);
	    }
	}

	/// <summary>
	/// Gives an entity to each non-spectator player who lacks one; AI-controlled players use the AI
	/// spawn only when AI is enabled in the configuration, and every other player goes through
	/// SpawnPlayer without a random demo.
	/// </summary>
	private static void SpawnPlayers(Game game)
	{
		for (int p = 0; p < game.gameState.playerCount; p++)
		{
			Player player = game.gameState.players[p];
			if (!player.isSpectator)
			{
				Entity entity = game.gameState.GetEntityByActorNr(player.actorNr, player.inputID);
				if (entity == null)
				{
					if (Game.gameConfiguration.ai.enabled && player.aiControlled)
					{
						game.SpawnAIPlayer(player);
					}
					else
					{
						game.SpawnPlayer(player.actorNr, player.inputID, false, true);
					}
				}
			}
		}
	}

	internal static void InitiateNonPlayerEntities(Game game)
	{
		// Scans a fixed 500 entity slots rather than the entity count and removes every StartGate,
		// which opens the map when the countdown ends.
		for (int i = 0; i < 500; i++)
		{
			Entity entity = game.gameState.entities[i];
			switch (entity.entityType)
			{
				// entity types to remove and re-introduce for match start
				case Entity.EntityType.StartGate:
					game.RemoveEntity(entity);
					break;
				default:
					break;
			}
		}
	}

	/// <summary>
	/// Mounts a runner on the snail. The snail takes the runner's team colour and speed boost; blue
	/// riders face left with the head offset mirrored on x, and every other colour faces right. The
	/// runner and snail reference each other so DisengageSnail and EndEntityInteractions can find
	/// the snail later.
	/// </summary>
	internal static void RideSnail(Game game, Entity runner, Entity snail)
	{
		snail.teamColor = runner.teamColor;
		snail.hasSpeedBoost = runner.hasSpeedBoost;
		
	    runner.isRidingSnail = true;
	    runner.AddEntityReferenceId(snail.id);

	    // The head's interaction layer is set per team so only the matching side's runners meet
	    // the head.
	    Entity snailHead = game.gameState.GetEntityReferenceOfType(snail, Entity.EntityType.SnailHead);
		if (runner.teamColor == Team.Blue)
		{
		    runner.facingRight = false;
			snail.facingRight = false;
            snailHead.interactionLayer = Entity.InteractionLayer.BlueSnailHead;
            game.ChangeLocalPosition(snail, snailHead, new Vector2(-Game.gameConfiguration.snail.headOffset.x, Game.gameConfiguration.snail.headOffset.y), false);
        }
		else
		{
		    runner.facingRight = true;
			snail.facingRight = true;
            snailHead.interactionLayer = Entity.InteractionLayer.GoldSnailHead;
		    game.ChangeLocalPosition(snail, snailHead, new Vector2(Game.gameConfiguration.snail.headOffset.x, Game.gameConfiguration.snail.headOffset.y), false);
        }

	    PlayerGameStats playerStats = game.statTracker.GetCurrentGamePlayerStats(runner.actorNr, runner.inputID);
	    // Records where the ride started for stats; a null result just skips this.
	    if (playerStats != null)
	    {
	        playerStats.startingSnailPos = snail.pos;;
	    }

		RunnerBrain.MoveRunnerForSnail(game, runner, snail);

		// Horizontal snail velocity is cleared after the runner is moved into the riding position.
		snail.dP.x = 0f;

		runner.DisableInvinciblity();
		runner.interactionLayer = Entity.InteractionLayer.SnailRider;
	}

	/// <summary>
	/// Starts the snail eating a runner. The runner is stopped, drops any berry, is moved onto the
	/// snail facing its way and set to layer None, so nothing else can touch it. The eating end
	/// time is now plus the eat animation length, using the speed variant when the snail is
	/// boosted. The mutual references let CheckToFinishSnailEating and UnblockSnail find the pair.
	/// </summary>
	internal static void BlockSnail(Game game, Entity runner, Entity snail, Entity snailHead)
	{
		Game.staticPlatform.Assert(!snail.isSnailEating, "Snail is already eating.  Cannot eat another yet");

		runner.dP = Vector2.zero;
		runner.ddP = Vector2.zero;

        if (runner.isHoldingBerry)
            RunnerBrain.DropBerry(game, runner);

	    var eatAnimationTime = 0f;
        if (snail.hasSpeedBoost)
            eatAnimationTime = SnailAnimator.configMap[Game.animationStates.eatSpeed].duration;
	    else
            eatAnimationTime =  SnailAnimator.configMap[Game.animationStates.eat].duration;

		snail.serverTimeForSnailToFinishEating = game.gameState.serverTime + eatAnimationTime;

		runner.facingRight = snail.facingRight;

		game.ChangeEntityPosition(runner, snail.pos);

		runner.DisableInvinciblity();
		runner.isBeingEatenBySnail = true;
		runner.interactionLayer = Entity.InteractionLayer.None;
		
		snail.AddEntityReferenceId(runner.id);
		runner.AddEntityReferenceId(snail.id);
	}

	/// <summary>
	/// Ends an eat. A surviving runner is ejected just past the head collider on the side the snail
	/// faces, at half the runner's width plus 0.01 beyond the edge, then grounded. Example: head
	/// max.x 10 and runner width 1 give x = 10.51. The runner may be null; the eating end time is
	/// cleared in every case.
	/// </summary>
	internal static void UnblockSnail(Game game, Entity runner, Entity snail, bool runnerLives)
	{
		if (runner != null)
		{
			if (runnerLives)
			{
				float releasePosX = 0f;
				const float releaseBorderEpsilon = 0.01f;
				Entity snailHead = game.gameState.GetEntityReferenceOfType(snail, Entity.EntityType.SnailHead);

				// make the player eject to the correct side of the snail
				if (snail.facingRight)
				{
					releasePosX = snailHead.colliderRect.max.x + runner.dim.x * 0.5f + releaseBorderEpsilon;
				}
				else
				{
					releasePosX = snailHead.colliderRect.min.x - runner.dim.x * 0.5f - releaseBorderEpsilon;
				}

				runner.AssignPlayerInteractionLayer();
				game.ChangeEntityPosition(runner, new Vector2(releasePosX, snailHead.pos.y));
                game.GroundEntity(runner, runner.colliderCenter);
			}

			runner.isBeingEatenBySnail = false;
			snail.RemoveEntityReferenceId(runner.id);
			runner.RemoveEntityReferenceId(snail.id);
		}

		snail.serverTimeForSnailToFinishEating = 0;
	}

	/// <summary>
	/// Once the eat time has passed, the first referenced runner still marked as being eaten is
	/// killed by the snail without a death animation, then released with runnerLives false.
	/// References to entities no longer in the game are dropped during the scan.
	/// </summary>
	public static void CheckToFinishSnailEating(Game game, Entity snail)
	{
		if (snail.isSnailEating && game.gameState.serverTime >= snail.serverTimeForSnailToFinishEating)
		{
			Entity runner = null;
			for (int i = 0; i < snail.entityReferenceCount; i++)
			{
				uint referenceId = snail.entityReferenceIds[i];
				Entity referenceEntity = game.gameState.GetEntityByEntityID(referenceId);
				// runners could have been removed from the game
				if (referenceEntity == null)
				{
					snail.RemoveEntityReferenceId(referenceId);
				}
				else if (referenceEntity.isRunner && referenceEntity.isBeingEatenBySnail)
				{
					runner = referenceEntity;
					break;
				}
			}

			if (runner != null)
			{
				MatchGameMode.KillEntity(game, runner, snail, snail.pos, false);
				UnblockSnail(game, runner, snail, false);
			}
		}
	}

	internal static bool MatchInProgress(Game game)
	{
		return game.gameState.inMatch;
	}

	/// <summary>
	/// Only runners with empty hands can take a berry.
	/// </summary>
	internal static bool CanPickUpBerry(Entity entity)
	{
		return (entity.isRunner && !entity.isHoldingBerry);
	}

	internal static void PickUpLooseBerry(Game game, Entity runner, Entity berry)
	{
		// pick up berry
		runner.isHoldingBerry = true;
		runner.AssignPlayerInteractionLayer();
		game.RemoveEntity(berry.id);
	}

	/// <summary>
	/// Server only. Starts the Deposit or Exit phase of a berry interaction; None and End are
	/// rejected by asserts. For Exit, the deposit is swapped for the team's exit deposit before
	/// anything is written to it. The deposit gets an end time of now plus the phase's animation
	/// length and layer None, which keeps other runners from starting an interaction there until it
	/// ends.
	/// </summary>
	internal static void StartBerryDepositInteraction(Game game, Entity runner, Entity berryDeposit, Entity.BerryDepositInteractionType interactionType)
	{
		if (!game.isClient)
		{
			game.platform.Assert(interactionType != Entity.BerryDepositInteractionType.None, "interactionType == berryInteractionType.None");
			game.platform.Assert(interactionType != Entity.BerryDepositInteractionType.End, "interactionType == berryInteractionType.End");

			if (interactionType == Entity.BerryDepositInteractionType.Deposit)
			{
				game.platform.Assert(berryDeposit.isOpen, "berry deposit is not open when it should be");
			}

			if (interactionType == Entity.BerryDepositInteractionType.Exit)
			{
			 	// get the team's exit deposit
				Team team = game.gameState.teams[TeamExtensions.Index(runner.teamColor)];
				berryDeposit = team.GetExitBerryDepsoit(game, berryDeposit);
			}

			// configure varaibles to animate
			float durationTime = 0.0f;
			switch (interactionType)
			{
				case Entity.BerryDepositInteractionType.Deposit:
					durationTime = MatchGameMode.BerryDepositTime;
					break;
				case Entity.BerryDepositInteractionType.Exit:
					durationTime = MatchGameMode.BerryExitTime;
					break;
			}
			berryDeposit.isActivating = true;
			berryDeposit.serverTimeToEndBerryDepositInteraction = game.gameState.serverTime + durationTime;
			// A null runner is stored as id 0, which EndBerryDepositInteraction reads as no
			// runner.
			berryDeposit.interactingEntityId = (uint)(runner != null ? (int)runner.id : 0);
			berryDeposit.berryDepositInteractionType = interactionType;
			berryDeposit.interactionLayer = Entity.InteractionLayer.None;

			// The runner is frozen and stops colliding for the whole phase; red runners face left
			// and all others face right.
			if (runner != null)
			{
				runner.berryDepositInteractionType = interactionType;
				runner.interactingEntityId = berryDeposit.id;
				runner.dP = new Vector2(0.0f, 0.0f);
				runner.collides = false;

				if (interactionType == Entity.BerryDepositInteractionType.Deposit ||
					interactionType == Entity.BerryDepositInteractionType.Exit)
				{
					runner.isHoldingBerry = false;

					if (runner.teamColor == Team.Color.Red)
					{
						runner.facingRight = false;
					}
					else
					{
						runner.facingRight = true;
					}
				}

				// Harvest animation
				if (interactionType == Entity.BerryDepositInteractionType.Deposit)
				{
					runner.interactionLayer = Entity.InteractionLayer.None;
					// For Deposit the runner sits above the deposit by the configured offset to
					// play the harvest animation; for Exit it is placed on the deposit itself.
					game.ChangeEntityPosition(runner, new Vector2(berryDeposit.pos.x, berryDeposit.pos.y + Game.gameConfiguration.animationParams.runner.berryDepositOffset));
				}
				else
				{
					game.ChangeEntityPosition(runner, berryDeposit.pos);
				}
			}
		}
	}

	/// <summary>
	/// Scores a berry that reaches a deposit without a runner. If the berry references exactly one
	/// entity that still exists, that entity is credited with a deposit (with the flag set to
	/// true). The berry is removed, then a runner-less Deposit phase is started and ended at once,
	/// so the team's count rises with no animation wait.
	/// </summary>
	internal static void StartBerryThrowIn(Game game, Entity berry, Entity berryDeposit)
	{
		// character got killed before they could deposit this berry.  Remove the berry/berries that they are holding
		if (berry.entityReferenceCount == 1)
		{
			Entity runnerEntity = game.gameState.GetEntityByEntityID(berry.entityReferenceIds[0]);
			if (runnerEntity != null)
			{
				game.statTracker.IncrementBerryDepositCount(runnerEntity.actorNr, runnerEntity.inputID, true);
			}
		}

		game.RemoveEntity(berry.id);

		StartBerryDepositInteraction(game, null, berryDeposit, Entity.BerryDepositInteractionType.Deposit);
		EndBerryDepositInteraction(game, berryDeposit, false);
	}

	/// <summary>
	/// Server only. Completes or cancels the deposit's current phase. A completed Deposit marks the
	/// slot occupied and bumps the team's berry count, then the deposit's interaction fields are
	/// cleared. A cancel restores the deposit's layer; otherwise a runner finishing Deposit is
	/// chained into the Exit phase, and a runner finishing Exit is released.
	/// </summary>
	internal static void EndBerryDepositInteraction(Game game, Entity berryDeposit, bool cancel = false)
	{
		if (!game.isClient)
		{
			game.platform.Assert(berryDeposit.berryDepositInteractionType != Entity.BerryDepositInteractionType.None, "berrydepositinteractionType == berryInteractionType.None");
			game.platform.Assert(berryDeposit.berryDepositInteractionType != Entity.BerryDepositInteractionType.End, "berrydepositinteractionType == berryInteractionType.End");

			// The team comes from the deposit's colour, not the runner's, so a throw-in with no
			// runner still scores for the deposit's team.
			Team team = game.gameState.teams[TeamExtensions.Index(berryDeposit.teamColor)];

			Entity interactingRunner = null;
			if (berryDeposit.interactingEntityId != 0)
			{
				interactingRunner = game.gameState.GetEntityByEntityID(berryDeposit.interactingEntityId);
			}

			if (!cancel && berryDeposit.berryDepositInteractionType == Entity.BerryDepositInteractionType.Deposit)
			{
				berryDeposit.isOccupied = true;
				team.berryCount++;
				team.lastBerryDepositEntityId = berryDeposit.id;
			}

			berryDeposit.isActivating = false;
			berryDeposit.interactingEntityId = 0;
			berryDeposit.serverTimeToEndBerryDepositInteraction = 0.0f;
			berryDeposit.berryDepositInteractionType = Entity.BerryDepositInteractionType.None;

			if (cancel)
			{
				// Red deposits return to the Gold deposit layer and every other colour to the Blue
				// one.
				berryDeposit.interactionLayer = (Entity.InteractionLayer)(berryDeposit.teamColor == Team.Color.Red ? 
					Entity.InteractionLayer.GoldBerryDeposit : Entity.InteractionLayer.BlueBerryDeposit);
			}
			else if (interactingRunner != null)
			{
				// The runner's phase is read before being cleared, since it decides between
				// chaining into Exit and releasing the runner.
				Entity.BerryDepositInteractionType type = interactingRunner.berryDepositInteractionType;
				interactingRunner.berryDepositInteractionType = Entity.BerryDepositInteractionType.None;
				if (type == Entity.BerryDepositInteractionType.Deposit)
				{
					// The filled deposit keeps layer None; the Exit phase runs on the team's exit
					// deposit chosen in StartBerryDepositInteraction.
					StartBerryDepositInteraction(game, interactingRunner, berryDeposit, Entity.BerryDepositInteractionType.Exit);

					game.statTracker.IncrementBerryDepositCount(interactingRunner.actorNr, interactingRunner.inputID, false);
				}
				else
				{
					// give the player some invincibility after depositing
					interactingRunner.collides = true;
					// Any phase other than Deposit gets here; collisions return, a short
					// invincibility is applied and the runner is placed at the deposit.
					interactingRunner.MakeInvincibleFor(game, Game.gameConfiguration.gameParams.invincibilityAfterBerryDepositTime);

					game.SafePlaceEntity(interactingRunner, berryDeposit.pos);

					if (type == Entity.BerryDepositInteractionType.Exit)
					{
						// After the exit, the deposit's layer is set back to its team's. The
						// runner is pushed out using the exit impulse, with x mirrored for red.
						berryDeposit.interactionLayer = (Entity.InteractionLayer)(berryDeposit.teamColor == Team.Color.Red ? 
							Entity.InteractionLayer.GoldBerryDeposit : Entity.InteractionLayer.BlueBerryDeposit);

						Vector2 impulse = Game.gameConfiguration.runner.exitBerryImpulse;
						if (interactingRunner.teamColor == Team.Color.Red)
						{
							impulse = new Vector2(-impulse.x, impulse.y);
						}

						interactingRunner.dP = impulse;
					}
				}
			}
		}
	}

	/// <summary>
	/// Server only. Marks the team's snail win and records the first player entity found riding a
	/// snail as the winning entity, with the snail's id. CheckWinConditions then runs at once with
	/// dT 0, where the snail win outranks any other condition for that team.
	/// </summary>
	internal static void ScoreSnailWin(Game game, Team.Color teamColor, Entity snail)
	{
		if (!game.isClient)
		{
			Team team = game.gameState.teams[TeamExtensions.Index(teamColor)];
			team.snailWin = true;

			for (int i = 0; i < game.gameState.playerCount; ++i)
			{
				Player player = game.gameState.players[i];
				if (player != null)
				{
					Entity entity = game.gameState.GetEntityByActorNr(player.actorNr, player.inputID);
					if (entity != null && entity.isRidingSnail)
					{
						game.gameState.matchState.endGameState.winningEntityId = entity.id;
						game.gameState.matchState.endGameState.snailId = snail.id;
						break;
					}
				}
			}

			CheckWinConditions(game, 0.0f);
		}
	}

	/// <summary>
	/// Server only. Takes one berry from a stack; when the count reaches 0 (for example 1 goes to
	/// 0) the stack's layer becomes None so runners stop interacting with it.
	/// </summary>
	internal static void RemoveBerryFromStack(Game game, Entity berryStack)
	{
		if (!game.isClient)
		{
			berryStack.berryCount -= 1;

			if (berryStack.berryCount == 0)
			{
				berryStack.interactionLayer = Entity.InteractionLayer.None;
			}
		}
	}

	/// <summary>
	/// Unwinds every interaction an entity is in, in a fixed order. A held berry becomes a new
	/// loose berry carrying the entity's velocity and acceleration. A snail rider first frees any
	/// runner the snail is eating, alive, then dismounts. A runner being eaten is released without
	/// being repositioned. A gate in use is force-released, and a deposit phase is cancelled.
	/// </summary>
	internal static void EndEntityInteractions(Game game, Entity entity)
	{
		if (entity.isHoldingBerry)
		{
			Entity berry = game.AddBerryEntity();
			
			game.ChangeEntityPosition(berry, entity.pos);

			berry.dP = entity.dP;
			berry.ddP = entity.ddP;
		}
		if (entity.isRidingSnail)
		{
			Entity snail = game.gameState.GetEntityReferenceOfType(entity, Entity.EntityType.Snail);
			if (snail.isSnailEating)
			{
				Entity snailRunner = game.gameState.GetEntityReferenceOfType(snail, Entity.EntityType.Runner);
				UnblockSnail(game, snailRunner, snail, true);
			}

			DisengageSnail(game, entity);
		}
		if (entity.isBeingEatenBySnail)
		{
			Entity snail = game.gameState.GetEntityReferenceOfType(entity, Entity.EntityType.Snail);
			UnblockSnail(game, entity, snail, false);
		}
		if (entity.gateEnteredId != 0)
		{
			Entity gate = game.gameState.GetEntityByEntityID(entity.gateEnteredId);
			DeactivateGate(game, entity, gate, true);
		}
		if (entity.berryDepositInteractionType != Entity.BerryDepositInteractionType.None)
		{
			Entity depositEntity = game.gameState.GetEntityByEntityID(entity.interactingEntityId);
			EndBerryDepositInteraction(game, depositEntity, true);
		}
	}

	/// <summary>
	/// Releases a gate back to server ownership and clears the entity's gate link and transform
	/// timer. Without forceDeactivation nothing happens while the gate is occupied, which protects
	/// a gate that TransformEntity has already locked.
	/// </summary>
	internal static void DeactivateGate(Game game, Entity entity, Entity gate, bool forceDeactivation = false)
	{
		if (!gate.isOccupied || forceDeactivation)
		{
			gate.isActivating = false;
			gate.isOccupied = false;
			gate.actorNr = Game.ServerActorNr;
			gate.inputID = Entity.NullEntityID;
			gate.isPlayerControlled = false;
			gate.hasSpeedBoost = false;
			gate.hasShield = false;
            var gateSim = game.gameState.GetGateByEntityID(gate.id);
		    gateSim.selectionLocked = false;
			
			entity.gateEnteredId = 0;
			entity.serverTimeToTransform = 0.0f;

			entity.isActivating = false;
			entity.isOccupied = false;
		}
	}

	/// <summary>
	/// Non-forced form for an entity that only entered a gate; it is a no-op once the
	/// transformation has occupied the gate.
	/// </summary>
	internal static void DeactivateGate(Game game, Entity entity)
	{
		var gate = game.gameState.GetEntityByEntityID(entity.gateEnteredId);
	    DeactivateGate(game, entity, gate, false);
	}

	internal static void RunnerKilled(Game game, Entity entity)
	{
		EndEntityInteractions(game, entity);
	}

	/// <summary>
	/// Credits the kill to the other team. Returns true while the queen has lives left and false on
	/// the kill that reaches the limit. Example: limit 3, kills going from 2 to 3 return false.
	/// </summary>
	internal static bool QueenKilled(Game game, Team.Color killedQueenTeam)
	{
		Team.Color scoringTeamIndex = killedQueenTeam == Team.Color.Red ? Team.Color.Blue : Team.Color.Red;
		Team scoringTeam = game.gameState.teams[TeamExtensions.Index(scoringTeamIndex)];

		scoringTeam.queenKills++;
		game.platform.Assert(scoringTeam.queenKills <= MatchGameMode.MaxQueenLives, "scoringTeam.queenKills > MatchGameMode.MaxQueenLives");

		return scoringTeam.queenKills == MatchGameMode.MaxQueenLives ? false : true;
	}

	/// <summary>
	/// Locks an entity inside a gate: it drops any berry flag, leaves all layers, stops colliding
	/// and cannot die. The gate is marked occupied, copies the entity's boosts and preselects the
	/// first upgrade available to it; FinishTransformation applies that upgrade once the transform
	/// time passes.
	/// </summary>
	internal static void TransformEntity(Game game, Entity entity, Entity gateEntity)
	{
		entity.isHoldingBerry = false;
		entity.interactionLayer = Entity.InteractionLayer.None;
		entity.isActivating = false;
		entity.isOccupied = true;
		entity.collides = false;
		entity.canDie = false;
		gateEntity.isActivating = false;
		gateEntity.isOccupied = true;
		gateEntity.hasSpeedBoost = entity.hasSpeedBoost;
		gateEntity.hasShield = entity.hasShield;

        var gate = game.gameState.GetGateByEntityID(gateEntity.id);
        gateEntity.selectedUpgradeIndex = gate.FirstAvailableUpgradeIndex(entity);

	    entity.serverTimeToTransform = game.gameState.serverTime + Game.gameConfiguration.gameParams.timeToTransform;
	}

	/// <summary>
	/// Server only. Applies the gate's preselected upgrade; with consumableGates on, that upgrade
	/// becomes unavailable. Speed and shield are added to the current type, while each weapon
	/// upgrade turns the entity into a warrior with the matching attack. The entity is then
	/// unlocked with a short invincibility, the gate is force-released, and a gate with nothing
	/// left loses its team colour.
	/// </summary>
	public static void FinishTransformation(Game game, Entity entity, InputCommand currenInputCommand, InputCommand lastInputCommand)
	{
		// give entity new weapon (don't need to check for server since animation is server only)
		if (!game.isClient)
		{
			uint gateEntityId = entity.gateEnteredId;
			Entity gateEntity = game.gameState.GetEntityByEntityID(gateEntityId);
			var gateSim = game.gameState.GetGateByEntityID(gateEntity.id);
			Upgrade upgrade = gateSim.upgrades[gateEntity.selectedUpgradeIndex];
		    // The upgrade is marked before the switch so the HasUpgradeAvailable check below
		    // already sees it.
		    upgrade.available = !Game.gameConfiguration.gameParams.consumableGates;
			switch (upgrade.type)
			{
				case Upgrade.Type.Speed:
					entity.hasSpeedBoost = true;
				    entity.AssignPlayerInteractionLayer();
					break;
                case Upgrade.Type.Sword:
                case Upgrade.Type.MorningStar:
                case Upgrade.Type.PhysicalMorningStar:
                case Upgrade.Type.KFP3:
                case Upgrade.Type.Lance:
                case Upgrade.Type.Laser:
                    game.ChangeEntityType(entity, Entity.EntityType.Warrior, Attack.AttackTypeForUpgrade(upgrade.type));
                    game.statTracker.UpdateTransformationStats(entity.actorNr, entity.inputID, game.gameState.serverTime);
                    break;
				case Upgrade.Type.Shield:
					entity.hasShield = true;

					// shield visual effect on
					Entity shield = game.GetAttackVolume(entity, 0);
					shield.tweenBreak += 1;
					shield.animationData[0].Initialize(AnimatorType.Shield, Game.animationStates.idle);
					break;
				default:
					break;
			}

			// unlock player
			entity.collides = true;
			entity.canDie = true;
			entity.MakeInvincibleFor(game, Game.gameConfiguration.gameParams.invincibilityAfterTransformTime);

			// unlock gate
            DeactivateGate(game, entity, gateEntity, true);

			// Warriors get an immediate animator update so the new weapon shows this tick.
			if (entity.isWarrior)
			{
                // update animation to reflect upgrade
                WarriorAnimator.Update(game, entity, 0, currenInputCommand, lastInputCommand);
			}

            // Remove the gate's team color if the gate is now empty
            if (!gateSim.HasUpgradeAvailable())
            {
                gateEntity.teamColor = Team.Color.None;
                Game.splunkLogger.Info(LogEvent.Type.GateEmpty, game, gateEntity, null, null);
            }

            // The entity is grounded at the gate's position rather than its own.
            game.GroundEntity(entity, gateEntity.pos);

		    Game.splunkLogger.InfoTransformationEvent(game, entity, upgrade.type);
		}
	}

	/// <summary>
	/// Returns the snail to neutral: snail layer, no head layer, no team and no boost. The rider
	/// gets a cooldown before it can ride again and a dust timer 0.05 seconds ahead. Stats are
	/// updated with the snail's final position before the disengage mark.
	/// </summary>
	internal static void DisengageSnail(Game game, Entity ridingEntity)
	{
		Entity snail = game.gameState.GetEntityReferenceOfType(ridingEntity, Entity.EntityType.Snail);
		Entity snailHead = game.gameState.GetEntityReferenceOfType(snail, Entity.EntityType.SnailHead);

		snail.interactionLayer = Entity.InteractionLayer.Snail;
		snailHead.interactionLayer = Entity.InteractionLayer.None;
		snail.teamColor = Team.Color.None;
        snail.hasSpeedBoost = false;

		ridingEntity.isRidingSnail = false;
		ridingEntity.AssignPlayerInteractionLayer();
		ridingEntity.RemoveEntityReferenceId(snail.id);
		ridingEntity.serverTimeCanRideSnail = game.gameState.serverTime + Game.gameConfiguration.snail.snailRideCooldown;
	    ridingEntity.serverTimeTillNextDust = game.gameState.serverTime + 0.05f;

	    game.statTracker.UpdateSnailDistance(ridingEntity.actorNr, ridingEntity.inputID, snail.pos);
	    game.statTracker.MarkSnailDisengaged();
	}

	/// <summary>
	/// Marks the victim dead and non-colliding, and returns whether a respawn was scheduled. A
	/// queen's death spends a life; on the last one the killer, when known, and its position become
	/// the game's winning entity, no respawn happens and win conditions are checked. A runner's
	/// death unwinds its interactions first. Warriors keep the default warrior death animation.
	/// </summary>
	static bool KillPlayer(Game game, Entity killer, Entity victim, Vector2 killerPos, bool playDeathAnimation)
	{
		victim.died = true;
		victim.collides = false;

		// check to see if this is the final blow to a queen, we need to know so we don't respawn her
		Entity.EntityType deathAnimationType = Entity.EntityType.DeathAnimationWarrior;
		bool respawnPlayer = true;
		if (victim.isQueen)
		{
			bool lastQueenLife = QueenKilled(game, victim.teamColor);
			deathAnimationType = Entity.EntityType.DeathAnimationQueen;
			respawnPlayer = lastQueenLife;
			if (!lastQueenLife)
			{
				if (killer != null)
				{
					game.gameState.matchState.endGameState.winningEntityId = killer.id;
					game.gameState.matchState.endGameState.killingEntityPos = killerPos;
				}
			}
		}
		else if (victim.isRunner)
		{
			RunnerKilled(game, victim);
			deathAnimationType = Entity.EntityType.DeathAnimationRunner;
		}

		// On the respawn path, boosts and any dash end before RespawnPlayer resets the entity.
		if (respawnPlayer)
		{
			if (playDeathAnimation)
			{
				game.AddDeathAnimationEntity(deathAnimationType, victim.pos, victim.teamColor);
			}

			victim.deathPosition = victim.pos;

			victim.hasSpeedBoost = false;
			victim.hasShield = false;

		    if (victim.isDashing)
		    {
		        BrainHelpers.EndDash(game, victim);
		    }

			// setup respawn timer
			RespawnPlayer(game, victim, Game.gameConfiguration.gameParams.startSpawnTimeDelay, false, true);
		}
		else
		{
			CheckWinConditions(game, 0.0f);
		}

        // Current player stats are reset on both the respawn and final-death paths.
        game.statTracker.ResetCurrentPlayerStats(victim.actorNr, victim.inputID);

		return respawnPlayer;
	}

	/// <summary>
	/// Already-dead victims are ignored, so a second hit in the same window neither counts stats
	/// nor kills twice. Player victims count deaths (runners separately, noting whether a snail
	/// killed them) and go through KillPlayer. Laser shots are removed, with a wall blast at their
	/// leading edge when the killer is not a player. Returns true only when a player died and a
	/// respawn was scheduled.
	/// </summary>
	internal static bool KillEntity(Game game, Entity victim, Entity killer, Vector2 killerPos, bool playDeathAnimation = true)
	{
	    bool playerKilled = false;

		if (!victim.died)
		{
			if (killer != null && killer.isPlayerEntity)
			{
				game.statTracker.IncrementKillCount(killer.actorNr, killer.inputID, killer.mainAttackType, victim.isQueen);
			}

		    if (victim.isPlayerEntity)
		    {
		        if (victim.entityType != Entity.EntityType.Runner)
		        {
		            game.statTracker.IncrementWarriorAndQueenDeathCount(victim.actorNr, victim.inputID, game.gameState.serverTime); 
		        }
		        else
		        {
		            game.statTracker.IncrementWorkerDeathCount(victim.actorNr, victim.inputID, game.gameState.serverTime, killer.isSnail);
		        }

				Game.splunkLogger.Info(LogEvent.Type.Death, game, victim, killer, null);
			    playerKilled = KillPlayer(game, killer, victim, killerPos, playDeathAnimation);
		    }
            else if (victim.isLaserShot)
            {
                if (!killer.isPlayerEntity)
                {
                    // Blast position is the collider centre pushed half the collider width along
                    // the travel direction. Example: centre (5,2), velocity direction (1,0), width
                    // 2 gives (6,2).
                    Vector2 deathPos = victim.colliderRect.center + victim.dP.normalized * victim.colliderRect.width * 0.5f;
                    game.AddDeathAnimationEntity(Entity.EntityType.LaserWallBlast, deathPos, victim.teamColor);
                }
                game.RemoveEntity(victim.id);
            }
		}

	    return playerKilled;
	}

	/// <summary>
	/// Resets a dead entity for its next life. Unless the debug flag keeps weapons, the entity
	/// reverts to the player's base type; warriors get no attack type. Queens respawn visibly in a
	/// fall animation and every other type hidden in idle. Example: serverTime 50, delay 1, type
	/// respawn time 3 give startSpawnTime 51 and respawnTime 54. instantSpawn or skipSpawn bring it
	/// back alive at once with startSpawnTime -1.
	/// </summary>
	internal static void RespawnPlayer(Game game, Entity entity, float startSpawnTimeDelay, bool skipSpawn, bool makeInvincible)
	{
		Player player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);

		Attack.Type attackType = Attack.Type.None;
		if (player.type == Entity.EntityType.Runner)
		{
			attackType = RunnerBrain.attackType;
		}
		else if (player.type == Entity.EntityType.Queen)
		{
			attackType = QueenBrain.attackType;
		}
		else if (player.type == Entity.EntityType.Warrior)
		{
			attackType = Attack.Type.None;
		}

		GameConfigurationSerializer.DebugParams debugParams = Game.gameConfiguration.debugParams;
		if (!debugParams.retainWeaponAfterDeath)
		{
			game.ChangeEntityType(entity, player.type, attackType);
		}

		// clear all player state except for type
		entity.ResetPlayer(game);

		// ClearAllInput
		bool hideSpawn = true;
	    BrainHelpers.ClearFlaps(entity);

		if (entity.isQueen)
		{
			hideSpawn = false;
			entity.animationData[0].animationState = Game.animationStates.fall;
		}
		else
		{
			entity.animationData[0].animationState = Game.animationStates.idle;
		}
		entity.animationData[0].animationCurrentTime = 0.0f;

		// finish setting variables
		float respawnTime = Entity.RespawnTime(entity.entityType);

		// respawn instantly if cheat is set
		if (debugParams.instantSpawn == false && !skipSpawn)
		{
			entity.startSpawnTime = game.gameState.serverTime + startSpawnTimeDelay;
			entity.respawnTime = entity.startSpawnTime + respawnTime;
		}
		else
		{
			entity.died = false;
			entity.collides = true;
			entity.respawnTime = 0.0f;
			entity.startSpawnTime = -1.0f;
		}

		if (makeInvincible)
		{
			// The invincibility length is measured from now, so it covers the respawn time plus
			// the after-spawn grace but not the start delay.
			entity.MakeInvincibleFor(game, respawnTime + Game.gameConfiguration.gameParams.invincibilityAfterSpawnTime);
		}

		game.WarpPlayerToSpawn(entity, hideSpawn, skipSpawn);
	}

	/// <summary>
	/// Only unwinds the entity's interactions; the method itself does not delete the entity, and an
	/// unknown id does nothing.
	/// </summary>
	internal static void RemoveEntity(Game game, uint id)
	{
		Entity entity = game.gameState.GetEntityByEntityID(id);
		if (entity != null)
		{
			EndEntityInteractions(game, entity);
		}
	}

	/// <summary>
	/// Later checks overwrite earlier ones, so Snail beats Military, which beats Economy. Economy
	/// needs at least one deposit and every deposit filled. Example: 4 of 4 deposits filled plus a
	/// snail win yields Snail.
	/// </summary>
	static GameState.WinCondition GetWinConditionForTeam(Team team)
	{
		GameState.WinCondition winCondition = GameState.WinCondition.None;
		if (team.berryDepositIDs.Count > 0)
		{
			if (team.berryCount == team.berryDepositIDs.Count)
			{
				winCondition = GameState.WinCondition.Economy;
			}
		}
		if (team.queenKills >= MatchGameMode.MaxQueenLives)
		{
			winCondition = GameState.WinCondition.Military;
		}
		if (team.snailWin)
		{
			winCondition = GameState.WinCondition.Snail;
		}
		return winCondition;
	}
	
	/// <summary>
	/// While no winner is set, evaluates both teams and records the winner. A winner starts the
	/// end-screen delay, earns a match point and ends the match on reaching MatchPointsLimit. Once
	/// a winner is set, later calls only run the reset delay. When it finishes, a tutorial restarts
	/// at the next level if blue won or repeats the level otherwise, and any other mode starts the
	/// next game while still in the match, or moves to post-match.
	/// </summary>
	internal static void CheckWinConditions(Game game, float dT)
	{
		// only check for a winner if a winner is not already decided
		if (game.gameState.matchState.endGameState.winCondition == GameState.WinCondition.None)
		{
			Team redTeam = game.gameState.redTeam;
			Team blueTeam = game.gameState.blueTeam;

			GameState.WinCondition redTeamCondition = GetWinConditionForTeam(redTeam);
			GameState.WinCondition blueTeamCondition = GetWinConditionForTeam(blueTeam);

			bool teamHasWon = redTeamCondition != GameState.WinCondition.None || 
				blueTeamCondition != GameState.WinCondition.None;

			if (teamHasWon)
			{
				Team winningTeam = null;
				Team losingTeam = null;

				if (redTeamCondition != GameState.WinCondition.None && blueTeamCondition != GameState.WinCondition.None)
				{
					// both teams met a condition at once, pick the winner at random
					winningTeam = game.gameState.teams[game.random.Next(2)];
					losingTeam = game.gameState.teams[TeamExtensions.OtherTeamIndex(winningTeam.color)];

					if (winningTeam.color == Team.Color.Red)
					{
						game.SetEndGameState(redTeamCondition, Team.Color.Red);
					}
					else
					{
						game.SetEndGameState(blueTeamCondition, Team.Color.Blue);
					}
				}
				else 
				{
					if (redTeamCondition != GameState.WinCondition.None)
					{
						winningTeam = redTeam;
						losingTeam = blueTeam;
						game.SetEndGameState(redTeamCondition, Team.Color.Red);
					}
					else
					{
						winningTeam = blueTeam;
						losingTeam = redTeam;
						game.SetEndGameState(blueTeamCondition, Team.Color.Blue);
					}
				}

				// Re-reads the end state to confirm SetEndGameState actually recorded a result
				// before awarding points.
				if (game.gameState.matchState.endGameState.winCondition != GameState.WinCondition.None)
				{
					// indicate to clients that they can end their match
					game.StartResetDelay(Game.gameConfiguration.gameParams.matchEndScreenTime);

					if (winningTeam != null)
					{
						game.platform.Assert(losingTeam != null, "losing team == null");

						// update match score
						++(winningTeam.matchPoints);

                        Game.splunkLogger.Info(LogEvent.Type.GameStop, game, null, null, null);

						// End match
						if (winningTeam.matchPoints == MatchPointsLimit)
						{
                            Game.splunkLogger.Info(LogEvent.Type.MatchStop, game, null, null, null);
						    game.gameState.inMatch = false;
						}
					}
				}
			}
		}
		else
		{
			// let the degredation animation finish before completely finishing the match

			// wait for the delay to finish, only do this once so there is only one delay
			if (game.ResetDelayInProgress())
			{
				if (game.ResetDelayFinished(dT))
				{
					// even if match is over, transition into match if we are in tutorial mode
					if (game.gameState.gameMode == GameState.GameMode.Tutorial)
					{
						// The winner is read before ResetForNewMatch because the reset generates
						// new match state.
						bool blueWon = game.gameState.matchState.endGameState.team == Team.Color.Blue;
						ResetForNewMatch(game);
						game.gameState.inMatch = true;
						game.RemoveAIPlayers();
						if (blueWon) // blue won so move onto the next level
					    {
					        game.StartTutorial(null); // start the next tutorial level
					    }
					    else
					    {
					        game.StartTutorial(game.gameState.tutorialLevel);
                        }
					}
                    else
                    {
                        if (game.gameState.inMatch)
                        {
						    game.StartMatch(false, false, true);
                        }
                        else TransitionToPostMatch(game);
                    }
				}
			}
		}
	}

    /// <summary>
    /// In matchmaker matches, ranked games first punish reserved players with a recorded connection
    /// timeout who qualify, and any random-spectate recording is stopped. When the platform can
    /// update player stats, the mode becomes WaitingForRankedScoreUpdate and the stats are
    /// submitted instead of starting post-match here. Every other case starts post-match directly.
    /// </summary>
    internal static void TransitionToPostMatch(Game game)
    {
        if (game.IsMatchmakerMatch())
        {
            if (game.IsRankedMatch())
            {
                for (int i = 0; i < game.reservedPlayers.Count; i++)
                {
                    ReservedPlayer player = game.reservedPlayers[i];
                    if (player.connectionTimeoutTime > 0 && game.CanApplyTimeoutPunishment(player))
                    {
                        game.platform.ApplyTimeoutPunishment(player.userId);
                    }
                }
            }

            if (game.IsRecordingRandomSpectateMatch() && game.spectateRecorder.isRecording)
            {
                game.spectateRecorder.StopRecording();
            }
            if (game.platform.CanUpdatePlayerStats())
            {
                game.gameState.gameMode = GameState.GameMode.WaitingForRankedScoreUpdate;
                game.platform.UpdatePlayerStats(game.statTracker);
            }
            else
            {
                game.StartPostMatch();
            }
        }
        else
        {
            game.StartPostMatch();
        }
    }

	/// <summary>
	/// Leaves the match, resets both teams for a new match and generates a fresh game-state id.
	/// </summary>
	public static void ResetForNewMatch(Game game)
	{
		game.gameState.inMatch = false;

		game.gameState.redTeam.ResetForNewMatch();
		game.gameState.blueTeam.ResetForNewMatch();
        game.gameState.GenerateID(); // Done at the end so that matchState generates a new id
	}
}
}
