/*
 * Advances the dust slot's elapsed time each frame and passes it to AnimatorHelper with the dust
 * clip map; the state never changes here.
 */
using GameLogic;

namespace GameLogic.Animation
{
	public static class DustAnimator
	{
		public static ConfigMap configMap;
		
		public static void Update(Game game, Entity entity, float dT)
		{
			Data dustData = entity.animationData[0];

			dustData.animationCurrentTime += dT;
			
			AnimatorHelper.UpdateCurrentTime(dustData, configMap);
		}
	}
}
