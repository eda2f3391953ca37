/*
 * Drives a berry each server tick. It switches the berry between loose and thrown by its speed,
 * then moves it with the shared berry movement settings. Thrown berries build up attackTime, which
 * raises their air drag the longer they fly. UpdateParameters loads every value into static fields
 * shared by all berries, so it must run before ServerThink.
 */
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    public static class BerryBrain
    {
        public static MoveSpec moveSpec;
        public static Math.Vector2 kickImpulse;
        public static Math.Vector2 shieldPushImpulse;
        public static bool looseBerryCanBecomeThrown;
        public static float thrownBerryAirDragMultiplier;

        public static void UpdateParameters(GameConfigurationSerializer.BerryParams berryParams)
        {
            moveSpec.UpdateFromGameConfiguration(berryParams.moveSpec);
            kickImpulse = berryParams.kickImpulse;
            shieldPushImpulse = berryParams.shieldPushImpulse;
            looseBerryCanBecomeThrown = berryParams.looseBerryCanBecomeThrown;
            thrownBerryAirDragMultiplier = berryParams.thrownBerryAirDragMultiplier;
        }

        public static void ServerThink(Game game, Entity entity, float dT)
        {
            float minThrownBerryVelocity = Game.gameConfiguration.runner.berryThrow.minThrownBerryVelocity;

            // shift from thrown state if the thrown berry is barely moving
            if (entity.dP.squareMagnitude < minThrownBerryVelocity * minThrownBerryVelocity)
            {
                if (entity.isThrownBerry)
                    MakeBerryRegular(entity);
            }
            else
            {
                // A fast loose berry becomes thrown only when configuration allows it. It then has
                // no thrower reference.
                if (!entity.isThrownBerry && looseBerryCanBecomeThrown)
                    MakeBerryThrown(entity);
            }
    
            MoveSpec retMove = moveSpec;
            if (entity.isThrownBerry)
            {
                // The drag factor is 1 + attackTime x multiplier. After 0.5 s with a multiplier of
                // 2, air drag is doubled.
                entity.attackTime += dT;
                retMove.airDrag *= (1.0f + (entity.attackTime * thrownBerryAirDragMultiplier));
            }

            Simulation.MoveEntity(game, entity, dT, true, retMove, game.simulationMemory);
        }

        public static void MakeBerryRegular(Entity entity)
        {
            entity.isThrownBerry = false;
            // Regular berries get a tiny mass and lose their entity references, which drops any
            // link to a thrower.
            entity.mass = 0.001f;
            entity.entityReferenceCount = 0;
        }
        public static void MakeBerryThrown(Entity entity, Entity thrower = null)
        {
            entity.isThrownBerry = true;
            entity.mass = Game.gameConfiguration.runner.berryThrow.mass;
            // Resetting attackTime restarts the drag growth that ServerThink applies.
            entity.attackTime = 0f;
            if (thrower != null)
            {
                entity.AddEntityReferenceId(thrower.id);                
            }
        }
    }
}
