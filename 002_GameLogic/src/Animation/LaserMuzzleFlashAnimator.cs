/*
 * Advances the muzzle flash slot's time each frame and sets its animator type to the blue muzzle
 * flash, whatever the team, before AnimatorHelper handles it with configMap.
 */
using GameLogic;
using GameLogic.ServerCommands;

namespace GameLogic.Animation
{
	public static class LaserMuzzleFlashAnimator
	{
		public static ConfigMap configMap;
		
		public static void Update(Game game, Entity entity, float dT)
		{
			Data laserMuzzleFlashData = entity.animationData[0];

			laserMuzzleFlashData.animationCurrentTime += dT;
			
			UpdateAnimatorType(game, entity, laserMuzzleFlashData);
			AnimatorHelper.UpdateCurrentTime(laserMuzzleFlashData, configMap);
		}

		private static void UpdateAnimatorType(Game game, Entity entity, Data data)
		{
			data.animatorType = AnimatorType.BlueMuzzleFlash;
		}
	}
}
