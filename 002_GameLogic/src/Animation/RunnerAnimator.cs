/*
 * Drives a runner's animation each frame as a state machine over integer state IDs from
 * Game.animationStates, writing to two layers: the body in animationData[0] and a berry-offering
 * overlay in animationData[1]. Update and UpdateBerryDepositAnimations divide the work by
 * entity.berryDepositInteractionType. Update returns at once while an interaction is active, and
 * UpdateBerryDepositAnimations returns at once while none is, so in any frame only one of them
 * changes the body. Each one advances the body clock, refreshes the skin-specific animator type,
 * picks a transition through the Check helpers and then passes the clock to
 * AnimatorHelper.UpdateCurrentTime with the static configMap.
 */
using System;

namespace GameLogic.Animation
{
	public static class RunnerAnimator
	{
        /// <summary>
        /// Config map for the body layer, indexed by state ID. Update reads durations from it
        /// (configMap[state].duration) and passes it to UpdateCurrentTime, so it must be assigned
        /// before any runner is updated.
        /// </summary>
        public static ConfigMap configMap;
        /// <summary>
        /// Config map for the berry-offering overlay layer (animationData[1]), used only by
        /// UpdateBerryOfferingAnimation.
        /// </summary>
        public static ConfigMap berryOfferingConfigMap;

        /// <summary>
        /// Per-frame body update for frames with no berry deposit interaction. The state is chosen
        /// in priority order: riding a snail, then being eaten, then activating or occupied, then
        /// the regular state chain. After that, the overlay layer is updated with the same dT.
        /// lastInputCommand is accepted but not read here.
        /// </summary>
        public static void Update(Game game, Entity entity, float dT, ServerCommands.InputCommand currentInputCommand, ServerCommands.InputCommand lastInputCommand, MoveSpec moveSpec,
            Utility.GameConfigurationSerializer.AnimationParams animationParams)
        {
            if (entity.berryDepositInteractionType != Entity.BerryDepositInteractionType.None)
            {
                // Berry deposit or exit animation taking priority over all other animation states.
                // This is done because players were getting interupted/interrupting other animations while they were doing their animations.
                return;
            }

            // Layer 0 is the body animation. Every state change below is made on this object in
            // place.
            var bodyData = entity.animationData [0];

            // Update dT based on move spec at time of execution.
            // Prevents animation from starting and stopping abruptly to fill missing time due to sprite count mismatch (60 to 15).
            if (bodyData.animationState == Game.animationStates.run)
                dT *= AnimatorHelper.GetRunMultiplier(entity, moveSpec, animationParams);

            // The clock is advanced before any transition is checked, so time-based exits such as
            // exitBerry see this frame's time. Because the run scaling happens first, a run frame
            // with dT 0.016 and multiplier 2 adds 0.032.
            bodyData.animationCurrentTime += dT;

            // The animator type is refreshed before the state logic, so a berry being picked up or
            // dropped switches to the matching sprite set in the same frame. If no player is found
            // for the entity, the type is left unchanged.
            UpdateAnimatorType(game, entity, bodyData);

            // The state is read once here, so every branch below tests the state from the start of
            // this frame, even after an earlier branch has transitioned. Each high-priority branch
            // skips entering a state it is already in, so an ongoing animation is not restarted
            // every frame.
            int animationStateType = bodyData.animationState;
			States states = Game.animationStates;

            bool checkAssert = false;

            // Check for exceptions from higher priority status conditions
            if (entity.isRidingSnail && animationStateType != states.rideSnail)
            {
                AnimatorHelper.TransitionToNewState(bodyData, states.rideSnail);
            }
            else if (entity.isBeingEatenBySnail
                && animationStateType != states.eat
                && animationStateType != states.eatSpeed)
            {
                // The snail that is eating this runner is looked up each frame. Its speed boost
                // picks eatSpeed over eat; both variants exit only through the eat branch of the
                // regular chain below.
                Entity snailEntity = game.gameState.GetEntityReferenceOfType(entity, Entity.EntityType.Snail);

                if (snailEntity.hasSpeedBoost)
                {
                    AnimatorHelper.TransitionToNewState(bodyData, states.eatSpeed);
                }
                else
                {
                    AnimatorHelper.TransitionToNewState(bodyData, states.eat);
                }
            }
            else if (entity.isActivating || entity.isOccupied)
            {
                // Occupied and activating both lead to offerBerry. Once in it, the else chain
                // below is skipped for as long as either flag stays set, so the body holds
                // offerBerry until both clear.
                if (animationStateType != states.offerBerry)
                {
                    // Offer Berry animation is special as we don't need to worry about care exit status conditions.
                    // So just reset that animation and play it if other conditions are satisfied.
                    AnimatorHelper.TransitionToNewState(bodyData, states.offerBerry);
                }
            }
            else
            {
                // Check for exit states
                if (animationStateType == states.initial)
                {
                    // initial always moves to idle on the first regular frame, without checking
                    // movement.
                    AnimatorHelper.TransitionToNewState(bodyData, states.idle);
                }
                else if (animationStateType == states.exitBerry
                    && bodyData.animationCurrentTime >= configMap[bodyData.animationState].duration)
                {
                    // exitBerry moves to exitJump only after its full configured duration. For
                    // example, with a duration of 0.5, the move happens on the first frame where
                    // the clock reaches 0.5.
                    AnimatorHelper.TransitionToNewState(bodyData, states.exitJump);
                }
                else if (animationStateType == states.exitJump)
                {
                    // At the end of exitJump, a runner still holding a berry goes straight to
                    // fall. Otherwise it goes to idle or run, and it stays in exitJump when
                    // neither applies.
                    if (entity.isHoldingBerry)
                    {
                        AnimatorHelper.TransitionToNewState(bodyData, states.fall);
                    }
                    else
                    {
                        checkAssert = CheckIdle(entity, bodyData, currentInputCommand) || CheckRun(entity, bodyData, game);
                    }
                }
                else if (animationStateType == states.deposit)
                {
                    // The deposit state is left here once the interaction has cleared. Fall is
                    // tested first, so an airborne runner falls even when it has no input.
                    checkAssert = CheckFall(entity, bodyData)
                        || CheckIdle(entity, bodyData, currentInputCommand)
                        || CheckRun(entity, bodyData, game);
                }
                else if (animationStateType == states.idle)
                {
                    // Each chain relies on || short-circuiting: the first Check that transitions
                    // stops the rest, so the order is the priority. Here a jump beats a fall
                    // because CheckJump is tested before CheckFall.
                    checkAssert = CheckRun(entity, bodyData, game)
                        || CheckJump(entity, bodyData, game)
                        || CheckFall(entity, bodyData);
                }
                else if (animationStateType == states.run)
                {
                    checkAssert = CheckIdle(entity, bodyData, currentInputCommand)
                        || CheckJump(entity, bodyData, game)
                        || CheckFall(entity, bodyData);
                }
                else if (animationStateType == states.jump)
                {
                    checkAssert = CheckIdle(entity, bodyData, currentInputCommand)
                        || CheckRun(entity, bodyData, game);
                }
                else if (animationStateType == states.fall)
                {
                    checkAssert = CheckIdle(entity, bodyData, currentInputCommand)
                        || CheckJump(entity, bodyData, game)
                        || CheckRun(entity, bodyData, game);
                }
                else if (animationStateType == states.offerBerry)
                {
                    checkAssert = CheckIdle(entity, bodyData, currentInputCommand)
                        || CheckRun(entity, bodyData, game)
                        || CheckJump(entity, bodyData, game)
                        || CheckFall(entity, bodyData);
                }
                else if (animationStateType == states.rideSnail)
                {
                    // CheckIdle refuses while isRidingSnail is set, so while still riding, only
                    // CheckJump can switch away from rideSnail here.
                    checkAssert = CheckIdle(entity, bodyData, currentInputCommand)
                        || CheckJump(entity, bodyData, game);
                }
                else if ((animationStateType == states.eat
                    || animationStateType == states.eatSpeed)
                    && !entity.isBeingEatenBySnail)
                {
                    // The eat states are left only after isBeingEatenBySnail has cleared; until
                    // then the body stays in eat or eatSpeed.
                    checkAssert = CheckIdle(entity, bodyData, currentInputCommand)
                        || CheckRun(entity, bodyData, game)
                        || CheckJump(entity, bodyData, game)
                        || CheckFall(entity, bodyData);
                }
            }

			// The time update runs after any transition made this frame, so the helper works on
			// the final state for the frame.
			AnimatorHelper.UpdateCurrentTime(bodyData, configMap);
            // The overlay receives dT after the run scaling above, so it advances faster whenever
            // the body is in run.
            UpdateBerryOfferingAnimation(game, entity, bodyData, dT);
        }

        /// <summary>
        /// Updates the berry-offering overlay on layer 1, separately from the body state. It
        /// follows only isActivating, whereas the body's offerBerry also follows isOccupied.
        /// </summary>
        private static void UpdateBerryOfferingAnimation(Game game, Entity entity, Data bodyData, float dT)
        {
            var berryOfferingData = entity.animationData[1];

            // The overlay's animator type is reread from the global configuration on every call,
            // so changing alternateBerryOffering takes effect on the next frame.
            if (Game.gameConfiguration.animationParams.alternateBerryOffering)
            {
                berryOfferingData.animatorType = AnimatorType.BerryOfferingAlternate;
            }
            else
            {
                berryOfferingData.animatorType = AnimatorType.BerryOffering;
            }

            berryOfferingData.animationCurrentTime += dT;

            // While activating, offerBerry is entered only once, so it plays on without
            // restarting. When not activating, the layer is sent to none on every call, even if it
            // is already in none.
            if (entity.isActivating)
            {
                if (berryOfferingData.animationState != Game.animationStates.offerBerry)
                {
                    // Offer Berry animation should play entirely independent of run state,
                    // But still reset time when invoked.
                    AnimatorHelper.TransitionToNewState(berryOfferingData, Game.animationStates.offerBerry);
                }
            }
            else
            {
                // Stop playing berry offering animation.
                AnimatorHelper.TransitionToNewState(berryOfferingData, Game.animationStates.none);
            }

            AnimatorHelper.UpdateCurrentTime(berryOfferingData, berryOfferingConfigMap);
        }

        /// <summary>
        /// Body update for frames with an active berry deposit interaction. It is the counterpart
        /// of Update and enters deposit or exitBerry. Leaving deposit after the interaction clears
        /// is handled by Update's deposit branch.
        /// </summary>
        public static void UpdateBerryDepositAnimations(Game game, Entity entity, float dT, MoveSpec moveSpec, Utility.GameConfigurationSerializer.AnimationParams animationParams)
        {
            if (entity.berryDepositInteractionType == Entity.BerryDepositInteractionType.None)
            {
                return;
            }

            // This is the same body layer and run-scaled clock step as in Update, so the body
            // clock keeps advancing across the switch between the two methods.
            var bodyData = entity.animationData[0];

            // Update dT based on move spec at time of execution.
            // Prevents animation from starting and stopping abruptly to fill missing time due to sprite count mismatch (60 to 15).
            if (bodyData.animationState == Game.animationStates.run)
                dT *= AnimatorHelper.GetRunMultiplier(entity, moveSpec, animationParams);

            bodyData.animationCurrentTime += dT;

            UpdateAnimatorType(game, entity, bodyData);

            int animationStateType = bodyData.animationState;
            States states = Game.animationStates;

            bool checkAssert = false;

            // Deposit is entered once when the interaction starts and then held for as long as the
            // interaction stays Deposit.
            if (entity.berryDepositInteractionType == Entity.BerryDepositInteractionType.Deposit
                && animationStateType != states.deposit)
            {
                // Reset animation time.
                AnimatorHelper.TransitionToNewState(bodyData, states.deposit);
            }
            else if (entity.berryDepositInteractionType == Entity.BerryDepositInteractionType.Exit
                && animationStateType != states.exitBerry)
            {
                // Reset animation time.
                // Said logic is extracted to AnimatorHelper.TransitionToNewState
                float cycleStartTime = 0F;

                // The team is found by indexing gameState.teams with the runner's team color. When
                // its deposit count equals team.berryCount, exitBerry starts partway through its
                // cycle instead of at 0.
                Team team = game.gameState.teams[entity.teamColor.Index()];

                // Check if berry deposits are equal to the number of berries spawned
                // (a.k.a. the game is over and the winner has been chosen).
                if (team.berryCount == team.berryDepositIDs.Count)
                    cycleStartTime = Game.gameConfiguration.animationParams.runner.berryExitWinFrameNormalizedTime *
                        configMap[states.exitBerry].duration;

                // Worked example: with berryExitWinFrameNormalizedTime 0.5 and an exitBerry
                // duration of 2.0, the animation starts at 1.0 seconds. Otherwise it starts at 0.
                AnimatorHelper.TransitionToNewState(bodyData, states.exitBerry, cycleStartTime);
            }
            else
            {
                // Exit status conditions.
                if(animationStateType == states.deposit
                    && entity.berryDepositInteractionType == Entity.BerryDepositInteractionType.None)
                {
                    checkAssert = CheckFall(entity, bodyData) || CheckIdle(entity, bodyData) ||
                        CheckRun(entity, bodyData, game);
                }
            }

            AnimatorHelper.UpdateCurrentTime(bodyData, configMap);
        }

        /// <summary>
        /// Moves to idle when AnimatorHelper.IsIdle reports the entity idle for the given input
        /// command and the entity is not riding a snail. Returns whether it transitioned. The input
        /// command defaults to null when a caller has none, as in UpdateBerryDepositAnimations.
        /// </summary>
        private static bool CheckIdle(Entity entity, Data data, ServerCommands.InputCommand? currentInputCommand = null)
        {
            bool didTransition = false;

            if (AnimatorHelper.IsIdle(entity, currentInputCommand) && !entity.isRidingSnail)
            {
                AnimatorHelper.TransitionToNewState(data, Game.animationStates.idle);
				didTransition = true;
			}

			return didTransition;
		}

		/// <summary>
		/// Moves to run when AnimatorHelper.IsRunning reports running and returns whether it
		/// transitioned. It also re-enters run when the state is already run, since no caller
		/// checks for that first.
		/// </summary>
		private static bool CheckRun(Entity entity, Data data, Game game)
		{
			bool didTransition = false;

			if (AnimatorHelper.IsRunning(entity))
			{
                // Dust spawns only when the run starts from idle, not when a run comes out of a
                // jump, fall or other state. The small state ID is passed as the dust size.
                if (data.animationState == Game.animationStates.idle)
                {
                    game.AddDustEntity(entity, Game.animationStates.small);
                }

                AnimatorHelper.TransitionToNewState(data, Game.animationStates.run);
                didTransition = true;
			}

			return didTransition;
		}

		/// <summary>
		/// Requires the entity to be airborne and its didJump flag to be set. A small dust effect
		/// is spawned every time this transitions.
		/// </summary>
		private static bool CheckJump(Entity entity, Data data, Game game)
		{
			bool didTransition = false;

			if (!entity.isGrounded && entity.didJump)
			{
                game.AddDustEntity(entity, Game.animationStates.small);
                AnimatorHelper.TransitionToNewState(data, Game.animationStates.jump);
				didTransition = true;
			}

			return didTransition;
		}

		/// <summary>
		/// Any airborne entity moves to fall. In chains where CheckJump comes earlier, a fresh jump
		/// is caught before this check.
		/// </summary>
		private static bool CheckFall(Entity entity, Data data)
		{
			bool didTransition = false;

			if (!entity.isGrounded)
			{
                AnimatorHelper.TransitionToNewState(data, Game.animationStates.fall);
				didTransition = true;
			}

			return didTransition;
		}

		/// <summary>
		/// Moves to land when the entity is grounded and returns whether it transitioned.
		/// </summary>
		private static bool CheckLand(Entity entity, Data data)
		{
			bool didTransition = false;

			if (entity.isGrounded)
			{
				AnimatorHelper.TransitionToNewState(data, Game.animationStates.land);
				didTransition = true;
			}

			return didTransition;
		}

        /// <summary>
        /// Picks the body animator type from the player's skin, whether the runner holds a berry
        /// and its team. blackTeam is checked before the team color. Blue gets its own set, and any
        /// other team uses the Gold set. The method is public and also called from both body
        /// updates above.
        /// </summary>
        public static void UpdateAnimatorType(Game game, Entity entity, Data data)
        {
            // The player is found by actor number and input ID. With no player, the animator type
            // is left untouched.
            var player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);

            if(player == null)
            {
                return;
            }

            var team = game.GetEntityTeam(entity);

            if (entity.isHoldingBerry)
            {
                if (team.blackTeam)
                {
                    // The black team has no Checkers case. A skin without a matching case leaves
                    // the animator type as it was.
                    switch (player.entitySkin)
                    {
                        case Entity.EntitySkin.Stripes:
                            data.animatorType = AnimatorType.BlackRunnerStripesBerry;
                            break;

                        case Entity.EntitySkin.Skull:
                            data.animatorType = AnimatorType.BlackRunnerSkullBerry;
                            break;

                        case Entity.EntitySkin.Bandolier:
                            data.animatorType = AnimatorType.BlackRunnerBandolierBerry;
                            break;
                    }
                }
                else if (entity.teamColor == Team.Blue)
                {
                    switch (player.entitySkin)
                    {
                        case Entity.EntitySkin.Stripes:
                            data.animatorType = AnimatorType.BlueRunnerStripesBerry;
                            break;

                        case Entity.EntitySkin.Skull:
                            data.animatorType = AnimatorType.BlueRunnerSkullBerry;
                            break;

                        case Entity.EntitySkin.Checkers:
                            data.animatorType = AnimatorType.BlueRunnerCheckersBerry;
                            break;

                        case Entity.EntitySkin.Bandolier:
                            data.animatorType = AnimatorType.BlueRunnerBandolierBerry;
                            break;
                    }
                }
                else
                {
                    switch (player.entitySkin)
                    {
                        case Entity.EntitySkin.Stripes:
                            data.animatorType = AnimatorType.GoldRunnerStripesBerry;
                            break;

                        case Entity.EntitySkin.Skull:
                            data.animatorType = AnimatorType.GoldRunnerSkullBerry;
                            break;

                        case Entity.EntitySkin.Checkers:
                            data.animatorType = AnimatorType.GoldRunnerCheckersBerry;
                            break;

                        case Entity.EntitySkin.Bandolier:
                            data.animatorType = AnimatorType.GoldRunnerBandolierBerry;
                            break;
                    }
                }
            }
            else
            {
                // Without a berry, the same team and skin split is used, this time with the
                // no-berry animator types.
                if (team.blackTeam)
                {
                    switch (player.entitySkin)
                    {
                        case Entity.EntitySkin.Stripes:
                            data.animatorType = AnimatorType.BlackRunnerStripes;
                            break;

                        case Entity.EntitySkin.Skull:
                            data.animatorType = AnimatorType.BlackRunnerSkull;
                            break;

                        case Entity.EntitySkin.Bandolier:
                            data.animatorType = AnimatorType.BlackRunnerBandolier;
                            break;
                    }
                }
                else if (entity.teamColor == Team.Blue)
                {
                    switch (player.entitySkin)
                    {
                        case Entity.EntitySkin.Stripes:
                            data.animatorType = AnimatorType.BlueRunnerStripes;
                            break;

                        case Entity.EntitySkin.Skull:
                            data.animatorType = AnimatorType.BlueRunnerSkull;
                            break;

                        case Entity.EntitySkin.Checkers:
                            data.animatorType = AnimatorType.BlueRunnerCheckers;
                            break;

                        case Entity.EntitySkin.Bandolier:
                            data.animatorType = AnimatorType.BlueRunnerBandolier;
                            break;
                    }
                }
                else
                {
                    switch (player.entitySkin)
                    {
                        case Entity.EntitySkin.Stripes:
                            data.animatorType = AnimatorType.GoldRunnerStripes;
                            break;

                        case Entity.EntitySkin.Skull:
                            data.animatorType = AnimatorType.GoldRunnerSkull;
                            break;

                        case Entity.EntitySkin.Checkers:
                            data.animatorType = AnimatorType.GoldRunnerCheckers;
                            break;

                        case Entity.EntitySkin.Bandolier:
                            data.animatorType = AnimatorType.GoldRunnerBandolier;
                            break;
                    }
                }
            }
        }
	}
}
