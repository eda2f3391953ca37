/*
 * Drives a berry-stack entity's single animation slot. The slot waits in the initial state until
 * the entity starts spawning, then plays the spawning clip, then follows the entity's berry count
 * every frame. Clip durations come from the static configMap, which ConfigImporter fills before
 * any Update can look them up.
 */
using GameLogic;

namespace GameLogic.Animation
{
	public static class BerryStackAnimator
	{
		public static ConfigMap configMap;

		public static void Update(Entity entity, float dT)
		{
			Data data = entity.animationData[0];
			data.animationCurrentTime += dT;

			if (data.animationState == Game.animationStates.initial)
			{
				if (entity.isSpawning)
				{
					AnimatorHelper.TransitionToNewState(data, Game.animationStates.spawning);
				}
			}
			else if (data.animationState == Game.animationStates.spawning)
			{
				// Needs a spawning entry in configMap or the dictionary lookup throws; the switch
				// waits until elapsed time is strictly greater than the duration.
				if (data.animationCurrentTime > configMap[data.animationState].duration)
				{
					float normalizedTime = 0.0f;
					// A full stack of 6 passes 0.0 as the normalized time of its new clip and any
					// smaller count passes 1.0, e.g. 4 berries gives fourBerries at 1.0.
					if (entity.berryCount < 6)
					{
						normalizedTime = 1.0f;
					}

					AnimatorHelper.TransitionToNewState(data, StateForBerryCount(entity), normalizedTime);
				}
			}
			else
			{
				int newState = StateForBerryCount(entity);
				if (newState != data.animationState)
				{
					AnimatorHelper.TransitionToNewState(data, newState);
				}
			}

			AnimatorHelper.UpdateCurrentTime(data, configMap);
		}

		/// <summary>
		/// Counts 0 to 6 map to their own states; any other count matches no case and returns 0.
		/// </summary>
		private static int StateForBerryCount(Entity entity)
		{
			int newState = 0;

			switch (entity.berryCount)
			{
				case 6: newState = Game.animationStates.sixBerries; break;
				case 5: newState = Game.animationStates.fiveBerries; break;
				case 4: newState = Game.animationStates.fourBerries; break;
				case 3: newState = Game.animationStates.threeBerries; break;
				case 2: newState = Game.animationStates.twoBerries; break;
				case 1: newState = Game.animationStates.oneBerry; break;
				case 0: newState = Game.animationStates.empty; break;
			}

			return newState;
		}
	}
}
