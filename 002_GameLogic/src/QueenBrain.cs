/*
 * Runs the queen's per-frame movement and attacks from player input. UpdateParameters copies
 * configuration into static fields shared by every queen. SharedThink applies each frame's input
 * in a fixed order: facing, attack trigger, jump, dash, flight, horizontal acceleration, then
 * attack update. The movement settings pass by reference through each helper, so every step can
 * adjust them before the single MoveEntity call applies them.
 */
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    public static class QueenBrain
    {
        public static Attack.Type attackType;
        public static float airSpeed;
        public static float diveSpeed;
        public static float groundSpeed;
        public static bool allowDive;
        
        public static int flapAnimationFrames;
        public static MoveSpec moveSpec = new MoveSpec();
        public static Math.Vector2 colliderOffset;
        public static Math.Vector2 dim;
        public static Math.Vector2 hitBoxColliderOffset;
        public static Math.Vector2 hitBoxDim;
        public static Math.Vector2 horizontalColliderOffset;
        public static Math.Vector2 horizontalDim;
        public static Math.Vector2 horizontalHitBoxColliderOffset;
        public static Math.Vector2 horizontalHitBoxDim;
        public static GameConfigurationSerializer.JumpParams jumpParams;

        public static void UpdateParameters(GameConfigurationSerializer.QueenParams queenParams)
        {
            airSpeed = queenParams.horizontalAirAcceleration;
            diveSpeed = queenParams.horizontalDiveAcceleration;
            groundSpeed = queenParams.horizontalGroundAcceleration;
            allowDive = queenParams.allowDive;
            jumpParams = queenParams.jumpParams;
            flapAnimationFrames = queenParams.flapAnimationFrames;
            colliderOffset = queenParams.colliderOffset;
            dim = queenParams.dim;
            hitBoxDim = queenParams.hitBoxDim;
            hitBoxColliderOffset = queenParams.hitBoxColliderOffset;
            horizontalColliderOffset = queenParams.horizontalColliderOffset;
            horizontalDim = queenParams.horizontalDim;
            horizontalHitBoxDim = queenParams.horizontalHitBoxDim;
            horizontalHitBoxColliderOffset = queenParams.horizontalHitBoxColliderOffset;

            moveSpec.UpdateFromGameConfiguration(queenParams.moveSpec);
        }

        public static void SharedThink(Game game, Entity entity, ClientInputFrame inputFrame)
        {
            InputCommand currentInputCommand = inputFrame.currentInputCommand;
            InputCommand lastInputCommand = inputFrame.lastInputCommand;
            // The time step comes from the current input command rather than a fixed tick, and it
            // is what MoveEntity advances by.
            float deltaTime = currentInputCommand.deltaTime;

            MoveSpec retMove = moveSpec;
            // Flight settings are read from the global configuration each frame and passed to
            // HandleFlight by reference.
            GameConfigurationSerializer.FlightParams flight = Game.gameConfiguration.queen.flight;
            BrainHelpers.UpdateFacingDirection(game, entity, currentInputCommand);

            AttackSystem.UpdateAttackTrigger(game, entity);

            BrainHelpers.HandleJump(game, entity, currentInputCommand, lastInputCommand, jumpParams, ref retMove);
            BrainHelpers.HandleDash(game, entity, inputFrame, ref retMove);
            // allowDive decides whether diving is possible, and flapAnimationFrames is passed to
            // the flight helper.
            BrainHelpers.HandleFlight(game, entity, currentInputCommand, lastInputCommand, ref retMove, allowDive,
                flapAnimationFrames, ref flight);
            // GetHorizontalSpeed receives the ground, air and dive accelerations and returns the
            // one applied to horizontal input.
            var hAcceleration = BrainHelpers.GetHorizontalSpeed(entity, groundSpeed, airSpeed, diveSpeed);
            BrainHelpers.HandleHorizontalMovement(game, entity, currentInputCommand, hAcceleration, ref retMove);
            // Attacks update after all movement inputs and before the move, with the attack
            // trigger checked this frame.
            AttackSystem.Update(game, entity, currentInputCommand, lastInputCommand, checkForAttackTrigger: true);

            Simulation.MoveEntity(game, entity, deltaTime, inputFrame.simulateChildren, retMove, game.simulationMemory);
        }
    }
}
