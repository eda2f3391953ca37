/*
 * Runs the queen spawn effect through initial, spawning, burst and empty. Spawning starts when the
 * entity begins spawning, and each later state follows once the current clip's duration from
 * configMap has passed. empty has no branch, so the slot stays there.
 */
using GameLogic;

namespace GameLogic.Animation
{
	public static class QueenSpawnAnimator
	{
		public static ConfigMap configMap;
		
		public static void Update(Game game, Entity entity, float dT)
		{
			Data data = entity.animationData[0];
			data.animationCurrentTime += dT;

			if (data.animationState == Game.animationStates.initial)
			{
				if (entity.isSpawning)
				{
					AnimatorHelper.TransitionToNewState(data, Game.animationStates.spawning);
					entity.startSpawnTime = -1.0f;
				}
			}
			else if (data.animationState == Game.animationStates.spawning)
			{
				if (data.animationCurrentTime >= configMap[Game.animationStates.spawning].duration)
				{
					AnimatorHelper.TransitionToNewState(data, Game.animationStates.burst);
				}
			}
			else if (data.animationState == Game.animationStates.burst)
			{
				// Burst ends only when elapsed time exceeds its duration, while spawning ends as
				// soon as its duration is reached.
				if (data.animationCurrentTime > configMap[data.animationState].duration)
				{
					AnimatorHelper.TransitionToNewState(data, Game.animationStates.empty);
				}
			}

			AnimatorHelper.UpdateCurrentTime(data, configMap);
		}
	}
}
