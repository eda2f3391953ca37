/*
 * Moves snail entities, either pushed by a runner's input or idling with no runner.
 * UpdateParameters copies configuration into the static moveSpec and snailHorizontalAcceleration,
 * which every snail shares, and resizes the colliders of existing snails; it has to run before the
 * move methods for those values to be set. MoveSnailWithRunner sets the snail's acceleration from
 * the runner's team and input, moves snail and runner, then hands off to RunnerBrain to place the
 * runner against the snail.
 */
using GameLogic.Math;
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    public static class SnailBrain
    {
        public static MoveSpec moveSpec = new MoveSpec();
        public static float snailHorizontalAcceleration;

        public static void UpdateParameters(Game game, GameConfigurationSerializer.SnailParams snailParams)
        {
            snailHorizontalAcceleration = snailParams.horizontalAcceleration;

            // Limits are stored as (negative, positive) pairs; a maxGroundVelocityH of 5 gives
            // (-5, 5).
            moveSpec.maxGroundedVelocityH = new Vector2(-snailParams.maxGroundVelocityH, snailParams.maxGroundVelocityH);
            moveSpec.maxGroundedVelocityV = new Vector2(-snailParams.maxGroundVelocityH, snailParams.maxGroundVelocityH);
            // With 5 and a speedBoostMultiplier of 1.5 this gives (-7.5, 7.5).
            moveSpec.speedBoostMaxGroundedVelocityH = new Vector2(-snailParams.maxGroundVelocityH * Game.gameConfiguration.speedBoostMultiplier, snailParams.maxGroundVelocityH * Game.gameConfiguration.speedBoostMultiplier);

            // Scans all 500 entity slots and resizes and offsets the collider of every snail.
            for (int entityIndex = 0; entityIndex < 500; ++entityIndex)
            {
                Entity entity = game.gameState.entities[entityIndex];
                if (entity.isSnail)
                {
                    Simulation.SetEntityDim(game, entity, snailParams.rideDim);
                    Simulation.SetEntityColliderOffset(game, entity, snailParams.rideOffset);
                }
            }
        }

        public static void MoveSnailWithRunner(Game game, Entity runner, Entity snail, InputCommand currentInputCommand)
        {
            float dX = 0;

            // Blue pushes while holding left and Red while holding right, giving negative and
            // positive x acceleration; an eating snail gets none.
            if ((runner.teamColor == Team.Blue && currentInputCommand.left || runner.teamColor == Team.Red && currentInputCommand.right)
                && !snail.isSnailEating)
            {
                dX = runner.teamColor == Team.Blue ? -snailHorizontalAcceleration : snailHorizontalAcceleration;
                dX = BrainHelpers.CalculateSpeed(runner, dX);
            }

            snail.ddP.x = dX;
            // The snail moves under the same speed boost state as its runner.
            snail.hasSpeedBoost = runner.hasSpeedBoost;

            // Snail first, then runner, then RunnerBrain places the runner relative to where the
            // snail ended up.
            Simulation.MoveEntity(game, snail, currentInputCommand.deltaTime, true, moveSpec, game.simulationMemory);
            Simulation.MoveEntity(game, runner, currentInputCommand.deltaTime, true, moveSpec, game.simulationMemory);

            RunnerBrain.MoveRunnerForSnail(game, runner, snail);
        }

        public static void MoveSnailNoRunner(Game game, Entity snail, float dT)
        {
            // Clearing ddP.x drops any push left over from a previous runner before the move.
            snail.ddP.x = 0f;

            Simulation.MoveEntity(game, snail, dT, true, moveSpec, game.simulationMemory);
        }
    }
}
