/*
 * Moves a laser shot each server tick. It grows the shot's collision width, and the width of its
 * first LaserShotViz reference, by the distance travelled until each reaches its own maximum. That
 * visual reference must exist before ServerThink runs.
 */
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    public static class LaserShotBrain
    {
        public static MoveSpec moveSpec;

        public static Math.Vector2 visualDim;

        public static void UpdateParameters(GameConfigurationSerializer.LaserShotParams laserShotParams)
        {
            moveSpec.UpdateFromGameConfiguration(laserShotParams.moveSpec);
            visualDim = laserShotParams.visualDim;
        }

        public static void ServerThink(Game game, Entity entity, float dT)
        {
            Entity vizEntity = game.gameState.GetEntityReferenceOfType(entity, Entity.EntityType.LaserShotViz, 0);

            var entityMaxDim = Attack.GetAttack(Attack.Type.Laser).attackDim;
            var vizMaxDim = visualDim;

            // Position and both widths are captured before MoveEntity so growth can be measured
            // against them.
            var pos = entity.pos;

            float width = entity.dim.x;
            float visualWidth = vizEntity.dim.x;

            Simulation.MoveEntity(game, entity, dT, true, moveSpec, game.simulationMemory);

            // Grow toward the full width, unaffected by warp traversals.
            if (width < vizMaxDim.x)
            {
                var startScaledPos = entity.pos;
                var warpTraversals = game.simulationMemory.warpTraversalsCrossed;
                // Warp traversals are undone from last to first, which carries the post-move
                // position back into the pre-move frame. A shot that passed through a warp
                // therefore grows by its real travel, not by the jump across the warp.
                for (int warpIter = warpTraversals.Count; --warpIter >= 0;)
                {
                    var warp = warpTraversals[warpIter];
                    startScaledPos = Simulation.ReverseTransformPointThroughWarpTraversal(startScaledPos, warp);
                }
                Math.Vector2 deltaPos = startScaledPos - pos;

                var prevPos = entity.pos;
                var newWidth = width + System.Math.Abs(deltaPos.x);
                var newVisualWidth = visualWidth + System.Math.Abs(deltaPos.x);

                // Collision width is capped by the laser attack's dimension and visual width by
                // visualDim, so the two can stop growing at different sizes.
                if (newWidth > entityMaxDim.x)
                {
                    newWidth = entityMaxDim.x;
                }
                if (newVisualWidth > vizMaxDim.x)
                {
                    newVisualWidth = vizMaxDim.x;
                }

                // Zero horizontal speed counts as leftward. Shifting the center back by half the
                // growth keeps the front edge fixed: moving right at x 5 with width 1 grown to 3
                // gives center 4, front edge still 5.5, back edge 2.5.
                var velocityXScalar = entity.dP.x > 0 ? 1 : -1;
                var newPosX = prevPos.x + (0.5f * velocityXScalar * (width - newWidth));
                Simulation.SetEntityDim(game, entity, new Math.Vector2(newWidth, entity.dim.y));

                var newPos = entity.pos;
                newPos.x = newPosX;
                Simulation.ChangeEntityPosition(game, entity, newPos, false);

                Simulation.SetEntityDim(game, vizEntity, new Math.Vector2(newVisualWidth, vizEntity.dim.y));
            }

        }
    }
}
