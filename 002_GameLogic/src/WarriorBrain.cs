/*
 * Runs the warrior's per-frame movement and attacks from player input, with settings copied from
 * configuration into static fields shared by every warrior. SharedThink updates facing and the
 * attack trigger, then applies jump, dash, flight and horizontal movement to the movement
 * settings. That step is skipped while an attack that pauses on cooldown is cooling down. The
 * frame always ends with the attack update and MoveEntity.
 */
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    public static class WarriorBrain
    {
        public static float airSpeed;
        public static float groundSpeed;
        public static int flapAnimationFrames;
        public static MoveSpec moveSpec = new MoveSpec();
        public static Math.Vector2 colliderOffset;
        public static Math.Vector2 dim;
        public static Math.Vector2 hitBoxColliderOffset;
        public static Math.Vector2 hitBoxDim;
        public static GameConfigurationSerializer.JumpParams jumpParams;

        public static void UpdateParameters(GameConfigurationSerializer.WarriorParams warriorParams)
        {
            airSpeed = warriorParams.horizontalAirAcceleration;
            groundSpeed = warriorParams.horizontalGroundAcceleration;
            flapAnimationFrames = warriorParams.flapAnimationFrames;
            colliderOffset = warriorParams.colliderOffset;
            dim = warriorParams.dim;
            hitBoxDim = warriorParams.hitBoxDim;
            hitBoxColliderOffset = warriorParams.hitBoxColliderOffset;
            jumpParams = warriorParams.jumpParams;
            
            moveSpec.UpdateFromGameConfiguration(warriorParams.moveSpec);
        }

        public static void SharedThink(Game game, Entity entity, ClientInputFrame inputFrame)
        {
            InputCommand currentInputCommand = inputFrame.currentInputCommand;
            InputCommand lastInputCommand = inputFrame.lastInputCommand;
            float deltaTime = currentInputCommand.deltaTime;

            MoveSpec retMove = moveSpec;
            BrainHelpers.UpdateFacingDirection(game, entity, currentInputCommand);

            AttackSystem.UpdateAttackTrigger(game, entity);

            GameConfigurationSerializer.FlightParams flight = Game.gameConfiguration.warrior.flight;
            bool canFly = true;
            // During such a cooldown the warrior gets no jump, dash, flight or horizontal input,
            // but still moves under the base movement settings.
            if (entity.attack.pauseOnCooldown && AttackSystem.InCoolDownPhase(entity))
            {
                canFly = false;
            }

            if (canFly)
            {
                BrainHelpers.HandleJump(game, entity, currentInputCommand, lastInputCommand, jumpParams, ref retMove);
                BrainHelpers.HandleDash(game, entity, inputFrame, ref retMove);
                // Diving is disabled for warriors, and the dive acceleration below is zero.
                BrainHelpers.HandleFlight(game, entity, currentInputCommand, lastInputCommand, ref retMove, false,
                    flapAnimationFrames, ref flight);
                var hAcceleration = BrainHelpers.GetHorizontalSpeed(entity, groundSpeed, airSpeed, 0.0f);
                BrainHelpers.HandleHorizontalMovement(game, entity, currentInputCommand, hAcceleration, ref retMove);
            }

            // The attack update and the move run whether or not movement input was applied, so
            // attacks and physics keep running during the pause.
            AttackSystem.Update(game, entity, currentInputCommand, lastInputCommand, checkForAttackTrigger: true);

            Simulation.MoveEntity(game, entity, deltaTime, inputFrame.simulateChildren, retMove, game.simulationMemory);
        }
    }
}
