/*
 * Animates a queen's body and wing slots each frame. It sets team-based animator types, runs the
 * shared flyer body logic with queen movement and animation parameters, then updates the wings.
 * The wing step reads the body slot after its update, so the wings react to a body transition in
 * the same frame. ConfigImporter fills both config maps.
 */
using GameLogic;
using GameLogic.Utility;
using GameLogic.ServerCommands;

namespace GameLogic.Animation
{
	public static class QueenAnimator
	{
		public static ConfigMap bodyConfigMap;
		public static ConfigMap wingsConfigMap;
		
		public static void Update(Game game, Entity entity, float dT, InputCommand currentInputCommand, InputCommand lastInputCommand)
		{
			Data queenData = entity.animationData[Data.MainIndex];
			UpdateAnimatorType(game, entity, queenData);
			FlyerAnimator.UpdateBody(game, entity, currentInputCommand, lastInputCommand, queenData, dT, bodyConfigMap, QueenBrain.moveSpec, Game.gameConfiguration.animationParams.queen);

			Data wingData = entity.animationData[Data.WingIndex];
			UpdateWingsAnimatorType(game, entity, wingData);
			FlyerAnimator.UpdateWings(game, entity, queenData, wingData, dT, wingsConfigMap);
		}
		
		public static void UpdateAnimatorType(Game game, Entity entity, Data data)
		{
			Team team = game.GetEntityTeam(entity);
			// Black team is checked before colour; blue is checked next, and every other colour
			// falls through to gold.
			if (team.blackTeam) {
				data.animatorType = AnimatorType.BlackQueen;

			}
			else if (team.color == Team.Blue) {
				data.animatorType = AnimatorType.BlueQueen;

			}
			else {
				data.animatorType = AnimatorType.GoldQueen;
			}	}

		private static void UpdateWingsAnimatorType(Game game, Entity entity, Data data)
		{
			Team team = game.GetEntityTeam(entity);
			if (team.blackTeam) {
				data.animatorType = AnimatorType.BlackQueenWings;
			}
			else if (team.color == Team.Blue) {
				data.animatorType = AnimatorType.BlueQueenWings;
			}
			else {
				data.animatorType = AnimatorType.GoldQueenWings;
			}
		}
	}
}
