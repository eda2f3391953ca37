/*
 * Runs a shared state machine for winged characters. UpdateBody moves a body slot between idle,
 * run, jump, fall, flight, dash, dive and attack states based on the entity's physics and input
 * flags, and UpdateWings sets the wing slot from the body's resulting state. For each body state
 * the Check helpers are joined with || in priority order, so evaluation stops at the first one
 * that returns true; the if bodies are empty because the checks make the transitions themselves.
 * Callers pass in the clip map and movement parameters, and the wing update should run after the
 * body update in the same frame.
 */
using GameLogic;
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic.Animation
{
	public static class FlyerAnimator
	{
		public static void UpdateBody(Game game, Entity entity, InputCommand currentInputCommand, InputCommand lastInputCommand, Data data, float dT, ConfigMap config, MoveSpec moveSpec, GameConfigurationSerializer.AnimationParams animationParams)
		{
			// While running, dT is scaled by AnimatorHelper's run multiplier before it is added,
			// so the run clip's pace follows movement.
			if (data.animationState == Game.animationStates.run)
			{
				dT *= AnimatorHelper.GetRunMultiplier(entity, moveSpec, animationParams);
			}

			data.animationCurrentTime += dT;

			if (data.animationState == Game.animationStates.attack)
			{
				// The attack state holds until the attack phase ends; after that, the first
				// matching check picks the next state.
				if (!AttackSystem.InAttackPhase(entity)) {
					if (CheckIdle(entity, data, currentInputCommand) || CheckRun(entity, data) || CheckJump(entity, data) || CheckFall(entity, data, config) || CheckFlying(game, entity, data, currentInputCommand, lastInputCommand)) {
					}
				}
			}
			else if (data.animationState == Game.animationStates.initial)
			{
				AnimatorHelper.TransitionToNewState(data, Game.animationStates.idle);
			}
			else if (data.animationState == Game.animationStates.idle)
			{
				if (CheckAttack(entity, data) || CheckDash(entity, data) || CheckRun(entity, data) || CheckJump(entity, data) || CheckFall(entity, data, config)) {
				}
			}
			else if (data.animationState == Game.animationStates.run)
			{
				if (CheckAttack(entity, data) || CheckIdle(entity, data, currentInputCommand) || CheckDash(entity, data) || CheckJump(entity, data) || CheckFall(entity, data, config) || CheckFlying(game, entity, data, currentInputCommand, lastInputCommand)) {
				}
			}
			else if (data.animationState == Game.animationStates.jump)
			{
				if (CheckAttack(entity, data) || CheckIdle(entity, data, currentInputCommand) || CheckDash(entity, data) || CheckDive(entity, data) || CheckRun(entity, data) || CheckFall(entity, data, config) || CheckFlying(game, entity, data, currentInputCommand, lastInputCommand)) {
				}
			}
			else if (data.animationState == Game.animationStates.flyIdle || data.animationState == Game.animationStates.flyDirectional)
			{
				if (CheckAttack(entity, data) || CheckIdle(entity, data, currentInputCommand) || CheckDash(entity, data) || CheckDive(entity, data) || CheckRun(entity, data) || CheckFall(entity, data, config) || CheckFlying(game, entity, data, currentInputCommand, lastInputCommand)) {
				}
			}
			else if (data.animationState == Game.animationStates.dive)
			{
				// Dive and dash are left only after the entity's matching flag clears.
				if (!entity.isDiving) {
					if (CheckIdle(entity, data, currentInputCommand) || CheckRun(entity, data) || CheckDash(entity, data) || CheckFall(entity, data, config) || CheckFlying(game, entity, data, currentInputCommand, lastInputCommand) || CheckJump(entity, data)) {
					}
				}
			}
			else if (data.animationState == Game.animationStates.dash)
			{
				if (!entity.isDashing) {
					if (CheckIdle(entity, data, currentInputCommand) || CheckDive(entity, data) || CheckFall(entity, data, config) || CheckFlying(game, entity, data, currentInputCommand, lastInputCommand) || CheckRun(entity, data)) {
					}
				}
			}
			else if (data.animationState == Game.animationStates.fall || data.animationState == Game.animationStates.fallLong)
			{
				// CheckFall comes before CheckFlying and returns true while the fall conditions
				// hold, so falling outranks flight.
				if (CheckAttack(entity, data) || CheckIdle(entity, data, currentInputCommand) || CheckDash(entity, data) || CheckDive(entity, data) || CheckRun(entity, data) || CheckFall(entity, data, config) || CheckFlying(game, entity, data, currentInputCommand, lastInputCommand)) {
				}
			}

			AnimatorHelper.UpdateCurrentTime(data, config);
		}

		public static void UpdateWings(Game game, Entity entity, Data bodyData, Data wingData, float dT, ConfigMap configMap)
		{
			wingData.animationCurrentTime += dT;

			// Lance warriors keep their wings active while falling as well as while jumping.
			if (bodyData.animationState == Game.animationStates.jump || (entity.isWarrior && entity.mainAttackType == Attack.Type.Lance && (bodyData.animationState == Game.animationStates.fall || bodyData.animationState == Game.animationStates.fallLong))) {
				// Flapping starts a flap. Otherwise the wings go idle, except that a flap already
				// playing during a jump is left to run.
				if (!CheckWingFlap(entity, wingData) && !(bodyData.animationState == Game.animationStates.jump && wingData.animationState == Game.animationStates.flap)) {
					AnimatorHelper.TransitionToNewState(wingData, Game.animationStates.idle);
				}
			}
			else if (bodyData.animationState == Game.animationStates.flyIdle || bodyData.animationState == Game.animationStates.flyDirectional) {
				if (!CheckWingFlap(entity, wingData))
				{
					if (wingData.animationState == Game.animationStates.none) {
						AnimatorHelper.TransitionToNewState(wingData, Game.animationStates.idle);
					}
					else if (wingData.animationState == Game.animationStates.flap)
					{
						// Needs a flap entry in configMap. With a flap duration of 0.3, the wings
						// return to idle once elapsed time reaches 0.3.
						if (wingData.animationCurrentTime >= configMap[wingData.animationState].duration) {
							AnimatorHelper.TransitionToNewState(wingData, Game.animationStates.idle);
						}
					}
				}
			}
			else
			{
				// Any other body state, grounded ones included, sets the wing slot to none.
				AnimatorHelper.TransitionToNewState(wingData, Game.animationStates.none);
			}

			AnimatorHelper.UpdateCurrentTime(wingData, configMap);
		}

		private static bool CheckDive(Entity entity, Data data)
		{
			bool transitioned = false;
			
			// Only queens dive or dash here. The state guard keeps dive from being re-entered
			// every frame while isDiving stays set.
			if (entity.isQueen && entity.isDiving && data.animationState != Game.animationStates.dive) {
				AnimatorHelper.TransitionToNewState(data, Game.animationStates.dive);
				transitioned = true;
			}

			return transitioned;
		}

		private static bool CheckDash(Entity entity, Data data)
		{
			bool transitioned = false;
			
			if (entity.isQueen && entity.isDashing && data.animationState != Game.animationStates.dash) {
				// Passes entity.dashTime as the third argument, as CheckAttack does with
				// attackTime.
				AnimatorHelper.TransitionToNewState(data, Game.animationStates.dash, entity.dashTime);
				transitioned = true;
			}

			return transitioned;
		}

		private static bool CheckWingFlap(Entity entity, Data wingData)
		{
			bool transitioned = false;
			
			// Returns false when the wings are already flapping, so callers decide what happens to
			// a flap in progress.
			if (entity.isFlapping && wingData.animationState != Game.animationStates.flap) {
				AnimatorHelper.TransitionToNewState(wingData, Game.animationStates.flap);
				transitioned = true;
			}

			return transitioned;
		}

		private static bool CheckIdle(Entity entity, Data data, InputCommand currentInputCommand)
		{
			bool transitioned = false;
			
			if (AnimatorHelper.IsIdle(entity, currentInputCommand)) {
				AnimatorHelper.TransitionToNewState(data, Game.animationStates.idle);
				transitioned = true;
			}

			return transitioned;
		}

		private static bool CheckAttack(Entity entity, Data data)
		{
			bool transitioned = false;
			
			// Only sword and lance attacks move the body to attack; any other attack type returns
			// false, so later checks still run.
			if (AttackSystem.InAttackPhase(entity)) {
				switch(entity.attackType) {
					case Attack.Type.Sword:
					case Attack.Type.Lance:
						AnimatorHelper.TransitionToNewState(data, Game.animationStates.attack, entity.attackTime);
						transitioned = true;
						break;
				}
			}

			return transitioned;
		}

		private static bool CheckRun(Entity entity, Data data)
		{
			bool transitioned = false;
			
			if (AnimatorHelper.IsRunning(entity)) {
				AnimatorHelper.TransitionToNewState(data, Game.animationStates.run);
				transitioned = true;
			}

			return transitioned;
		}

		private static bool CheckJump(Entity entity, Data data)
		{
			bool transitioned = false;
			
			if (!entity.isGrounded && entity.didJump) {
				AnimatorHelper.TransitionToNewState(data, Game.animationStates.jump);
				transitioned = true;
			}

			return transitioned;
		}

		private static bool CheckFall(Entity entity, Data data, ConfigMap config)
		{
			bool transitioned = false;
			
			// Falling needs the entity airborne, timeSinceLastFlap of at least 0.27 and
			// non-positive vertical velocity. The check returns true even when no transition
			// happens (already in fallLong, or fall not yet finished), which stops the checks
			// after it.
			if (!entity.isGrounded && entity.timeSinceLastFlap >= 0.27f && entity.dP.y <= 0) {
				transitioned = true;
				if (data.animationState == Game.animationStates.fall) {
					// fall becomes fallLong once its clip duration has elapsed. With a duration of
					// 0.4 the switch happens when elapsed time reaches 0.4, and fallLong then
					// stays.
					if (data.animationCurrentTime >= config[data.animationState].duration)
					{
						AnimatorHelper.TransitionToNewState(data, Game.animationStates.fallLong);
					}
				}
				else if (data.animationState != Game.animationStates.fallLong) {
					AnimatorHelper.TransitionToNewState(data, Game.animationStates.fall);
				}
			}

			return transitioned;
		}

		private static bool CheckFlying(Game game, Entity entity, Data data, InputCommand currentInputCommand, InputCommand lastInputCommand)
		{
			bool transitioned = false;
			
			// Returns true for any airborne entity even when the state does not change, so no
			// check after this one runs while in the air.
			if (!entity.isGrounded) {
				// Leaving a finished dash in the air picks directional flight if left or right is
				// held, otherwise idle flight.
				if (!entity.isDashing && data.animationState == Game.animationStates.dash) {
					if (currentInputCommand.right || currentInputCommand.left) {
						AnimatorHelper.TransitionToNewState(data, Game.animationStates.flyDirectional);
					}
					else {
						AnimatorHelper.TransitionToNewState(data, Game.animationStates.flyIdle);
					}
				}
				else if (data.animationState == Game.animationStates.flyIdle) {
					if (currentInputCommand.left || currentInputCommand.right) {
						AnimatorHelper.TransitionToNewState(data, Game.animationStates.flyDirectional);
					}
				}
				else if (data.animationState == Game.animationStates.flyDirectional) {
					// Uses the release edge between the last and current input rather than the
					// held state, so flyDirectional lasts until a direction button is let go.
					if (InputCommand.ButtonReleased(InputCommand.Flag.Left, currentInputCommand, lastInputCommand) || InputCommand.ButtonReleased(InputCommand.Flag.Right, currentInputCommand, lastInputCommand)) {
						AnimatorHelper.TransitionToNewState(data, Game.animationStates.flyIdle);
					}
				}
				else {
					// Any other airborne state that gets here, such as jump, becomes flyIdle.
					AnimatorHelper.TransitionToNewState(data, Game.animationStates.flyIdle);
				}

				transitioned = true;
			}

			return transitioned;
		}
	}
}
