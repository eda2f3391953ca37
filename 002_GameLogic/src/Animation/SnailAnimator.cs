/*
 * Animates a snail entity's body layer in one of two modes, chosen by team color. An unclaimed
 * snail (Team.None) alternates between idle and a look animation on a randomly spaced timer kept
 * in game.gameState.serverTimeForSnailLook. A claimed snail clears that timer and moves among
 * idle, move and the two eat states based on its eating flag, speed boost and horizontal velocity.
 */
namespace GameLogic.Animation
{
	using System;

	public static class SnailAnimator
	{
        /// <summary>
        /// Config map for the snail layer. It supplies the look duration and is passed to
        /// UpdateCurrentTime.
        /// </summary>
        public static ConfigMap configMap;

		public static void Update(Game game, Entity entity, float dT)
		{
			var data = entity.animationData[0];

			data.animationCurrentTime += dT;

			States states = Game.animationStates;

            // serverTimeForSnailLook is a single field on gameState, so every snail updated here
            // reads and writes the same timer. A value of 0 or less means no look is scheduled.
            if (entity.teamColor == Team.None)
            {
                // Unclaimed snail

                if (data.animationState == states.idle)
                {
                    // A look fires only once the scheduled time has passed; it then clears the
                    // schedule. Between scheduling and firing, idle frames change nothing.
                    if (game.gameState.serverTimeForSnailLook > 0F && game.gameState.serverTime > game.gameState.serverTimeForSnailLook)
                    {
                        AnimatorHelper.TransitionToNewState(data, states.look);
                        game.gameState.serverTimeForSnailLook = 0F;
                    }
                    else if (game.gameState.serverTimeForSnailLook <= 0F)
                    {
                        // The first idle frame with no schedule sets the next look at a random
                        // interval from now. For example, at serverTime 100 with an interval of 7,
                        // the look is due after 107.
                        var lookInterval = game.random.Next(Game.gameConfiguration.animationParams.snailLookMinInterval, Game.gameConfiguration.animationParams.snailLookMaxInterval);
                        game.gameState.serverTimeForSnailLook = game.gameState.serverTime + lookInterval;
                    }
                }
                else
                {
                    // Any non-idle state of an unclaimed snail returns to idle: look does so after
                    // its duration, and every other state does so at once, such as eating after
                    // the snail becomes unclaimed. A new look is then scheduled.
                    if ((data.animationState == states.look && data.animationCurrentTime > configMap[data.animationState].duration)
                        || data.animationState != states.look)
                    {
                        AnimatorHelper.TransitionToNewState(data, states.idle);
                        var lookInterval = game.random.Next(Game.gameConfiguration.animationParams.snailLookMinInterval, Game.gameConfiguration.animationParams.snailLookMaxInterval);
                        game.gameState.serverTimeForSnailLook = game.gameState.serverTime + lookInterval;
                    }
                }
            }
            else
            {
                // Claimed snail
                game.gameState.serverTimeForSnailLook = 0F;

                bool checkAssert = false;

                if (data.animationState == states.idle)
                {
                    // Eating is tested first in every chain, so it overrides moving. Each || chain
                    // stops at the first check that transitions.
                    checkAssert = CheckEat(entity, data, game)
                        || CheckMove(entity, data, game);
                }
                else if (data.animationState == states.move)
                {
                    checkAssert = CheckEat(entity, data, game)
                        || CheckIdle(entity, data, game);
                }
                else if (data.animationState == states.look)
                {
                    checkAssert = CheckEat(entity, data, game)
                        || CheckMove(entity, data, game)
                        || CheckIdle(entity, data, game);
                }
                else if ((data.animationState == states.eat
                    || data.animationState == states.eatSpeed)
                    && !entity.isSnailEating)
                {
                    // The eat states exit only after isSnailEating clears, to move or idle
                    // depending on horizontal speed.
                    checkAssert = CheckMove(entity, data, game)
                        || CheckIdle(entity, data, game);
                }
            }

            AnimatorHelper.UpdateCurrentTime(data, configMap);
		}

        private static bool CheckEat(Entity entity, Data data, Game game)
        {
            var didTransition = false;

            if (entity.isSnailEating)
            {
                if (entity.hasSpeedBoost)
                {
                    AnimatorHelper.TransitionToNewState(data, Game.animationStates.eatSpeed);
                }
                else
                {
                    AnimatorHelper.TransitionToNewState(data, Game.animationStates.eat);
                }

                didTransition = true;
            }

            return didTransition;
        }

        private static bool CheckMove(Entity entity, Data data, Game game)
        {
            bool didTransition = false;

            if (IsMoving(entity))
            {
                AnimatorHelper.TransitionToNewState(data, Game.animationStates.move);
                didTransition = true;
            }

            return didTransition;
        }

        private static bool CheckIdle(Entity entity, Data data, Game game)
        {
            bool didTransition = false;

            if (!IsMoving(entity))
            {
                AnimatorHelper.TransitionToNewState(data, Game.animationStates.idle);
                didTransition = true;
            }

            return didTransition;
        }

        /// <summary>
        /// Moving depends only on horizontal velocity: any nonzero dP.x counts, while vertical
        /// motion alone counts as not moving.
        /// </summary>
        private static bool IsMoving(Entity entity)
        {
            return System.Math.Abs(entity.dP.x) > 0.0F;
        }
	}
}
