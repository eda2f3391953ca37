/*
 * Advances the laser shot slot's time each frame and sets its animator type to the blue laser
 * shot, then passes the slot to AnimatorHelper with the shot clip map.
 */
using GameLogic;

namespace GameLogic.Animation
{
	public static class LaserShotAnimator
	{
		public static ConfigMap configMap;
		
		public static void Update(Game game, Entity entity, float dT)
		{
			Data laserShotData = entity.animationData[0];

			laserShotData.animationCurrentTime += dT;
			
			UpdateAnimatorType(game, entity, laserShotData);
			AnimatorHelper.UpdateCurrentTime(laserShotData, configMap);
		}

		private static void UpdateAnimatorType(Game game, Entity entity, Data data)
		{
			data.animatorType = AnimatorType.BlueLaserShot;
		}
	}
}
