/*
 * Moves a KFP3 shot each server tick using one shared movement setting that UpdateParameters loads
 * from configuration, with no other behavior.
 */
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    public static class KFP3ShotBrain
    {
        public static MoveSpec moveSpec;

        public static void UpdateParameters(GameConfigurationSerializer.KFP3ShotParams kfp3ShotParams)
        {
            moveSpec.UpdateFromGameConfiguration(kfp3ShotParams.moveSpec);
        }

        public static void ServerThink(Game game, Entity entity, float dT)
        {
            Simulation.MoveEntity(game, entity, dT, true, moveSpec, game.simulationMemory);
        }
    }
}
