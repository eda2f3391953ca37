/*
 * Keeps a character's weapon slot in step with its body slot by copying the body's state and
 * elapsed time each frame. The exception is while the weapon plays its own attack clip, which
 * TransitionToAttack starts. Once that clip's duration is reached, the weapon falls back to the
 * body's state. The animator type is chosen from the team and the player's skin on every update.
 */
using GameLogic;
using GameLogic.Interfaces;
using GameLogic.Utility;

namespace GameLogic.Animation
{
	public static class LaserWeaponAnimator
	{
		public static ConfigMap configMap;
		
		public static void Update(Game game, Entity entity, float dT)
		{
			Data bodyData = entity.animationData[Data.MainIndex];
			Data weaponData = entity.animationData[Data.WeaponIndex];

			UpdateAnimatorType(game, entity, weaponData);
			
			if (weaponData.animationState == Game.animationStates.attack)
			{
				// Weapon time advances only during attack; in any other state it is overwritten
				// from the body.
				weaponData.animationCurrentTime += dT;

				// Needs an attack entry in configMap or the lookup throws.
				if (weaponData.animationCurrentTime >= configMap[Game.animationStates.attack].duration) {
					MatchBodyState(weaponData, bodyData);
				}
				else {
					AnimatorHelper.UpdateCurrentTime(weaponData, configMap);
				}
			}
			else
			{
				MatchBodyState(weaponData, bodyData);
			}
		}

		/// <summary>
		/// Copies the state and time but leaves the weapon's own animator type alone.
		/// </summary>
		private static void MatchBodyState(Data weaponData, Data bodyData)
		{
			weaponData.animationState = bodyData.animationState;
			weaponData.animationCurrentTime = bodyData.animationCurrentTime;
		}

		private static void UpdateAnimatorType(Game game, Entity entity, Data weaponData)
		{
			Player player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);
			Team team = game.GetEntityTeam(entity);
			// Black team picks by skin (Skull or any other), red gets gold, and every other team
			// gets blue.
			if (team.blackTeam) {
				if (player.entitySkin == Entity.EntitySkin.Skull) {
					weaponData.animatorType = AnimatorType.BlackSkullLaserWeapon;
				}
				else {
					weaponData.animatorType = AnimatorType.BlackStripesBandolierLaserWeapon;
				}
			}
			else if (team.color == Team.Red) {
				weaponData.animatorType = AnimatorType.GoldLaserWeapon;
			}
			else {
				weaponData.animatorType = AnimatorType.BlueLaserWeapon;
			}
		}

		public static void TransitionToAttack(Game game, Entity entity)
		{
			Data weaponData = entity.animationData[Data.WeaponIndex];

			AnimatorHelper.TransitionToNewState(weaponData, Game.animationStates.attack);
		}
	}
}
