/*
 * Animates a shield entity on its layer animationData[0] by following the body animation of its
 * parent entity, the owner. The shield is hidden (state none) while the owner is in a berry
 * deposit interaction, being eaten by a snail or transforming. Otherwise it mirrors the owner as
 * idle or run. It switches to broken while the shield entity does not collide, and recovers once
 * collides is true again.
 */
namespace GameLogic.Animation
{
	public static class ShieldAnimator
	{
        /// <summary>
        /// Config map for the shield layer; it is passed to UpdateCurrentTime at the end of each
        /// Update.
        /// </summary>
        public static ConfigMap configMap;

		public static void Update(Game game, Entity entity, float dT)
		{
			var data = entity.animationData[0];

			data.animationCurrentTime += dT;

			States states = Game.animationStates;

			// The owner's body state is read as it stands when this runs, so the shield reflects
			// whatever the owner's animator has already written.
			Entity owner = game.GetParent(entity);

            if (ShouldHideShield(owner))
            {
                AnimatorHelper.TransitionToNewState(data, states.none);
            }
            else if (data.animationState == states.none)
            {
                if (!ShouldHideShield(owner))
                {
                    // Check for state changes
                    if (CheckRun(entity, owner, data) ||
                        CheckIdle(entity, owner, data) ||
                        CheckBreaking(entity, data)) { }
                }
            }
            else if (data.animationState == states.idle)
            {
                // Breaking is checked before mirroring, so a shield that stops colliding breaks
                // even while the owner is moving.
                if (!CheckBreaking(entity, data))
                    CheckRun(entity, owner, data);
            }
            else if (data.animationState == states.run)
            {
                if (!CheckBreaking(entity, data))
                    CheckIdle(entity, owner, data);
            }
            else if (data.animationState == states.broken)
            {
                // Broken is held until the shield collides again. It then resumes as run or idle
                // depending on the owner.
                if (entity.collides)
                {
                    if (!CheckRun(entity, owner, data))
                        CheckIdle(entity, owner, data);
                }
            }

            AnimatorHelper.UpdateCurrentTime(data, configMap);
		}

        private static bool ShouldHideShield(Entity owner)
        {
            return
                owner.berryDepositInteractionType != Entity.BerryDepositInteractionType.None ||
                owner.isBeingEatenBySnail ||
                owner.IsTransforming();
        }

        private static bool CheckBreaking(Entity entity, Data data)
        {
            bool didTransition = false;

            if (!entity.collides)
            {
                AnimatorHelper.TransitionToNewState(data, Game.animationStates.broken);
                didTransition = true;
            }

            return didTransition;
        }

        private static bool CheckRun(Entity entity, Entity owner, Data data)
        {
            bool didTransition = false;
            var states = Game.animationStates;

            if (!IsIdle(owner))
            {
                AnimatorHelper.TransitionToNewState(data, states.run);
                didTransition = true;
            }

            return didTransition;
        }

		private static bool CheckIdle(Entity entity, Entity owner, Data data)
		{
            bool didTransition = false;
            var states = Game.animationStates;

            if (IsIdle(owner))
            {
                AnimatorHelper.TransitionToNewState(data, states.idle);
                didTransition = true;
            }

            return didTransition;
		}

        /// <summary>
        /// Treats the owner as idle when its body is idle, or when it is in flyIdle and not moving
        /// upward (dP.y at or below 0). For example, a flyIdle owner with dP.y of 0.3 counts as
        /// moving, so the shield runs.
        /// </summary>
        private static bool IsIdle(Entity owner)
        {
            var data = owner.animationData[0];

            return data.animationState == Game.animationStates.idle ||
                (data.animationState == Game.animationStates.flyIdle && owner.dP.y <= 0.0F);
        }
	}
}
