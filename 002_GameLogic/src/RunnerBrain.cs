/*
 * Controls the runner. It covers per-frame movement from input; server-side snail riding, gate
 * transformation, berry throwing and debug berry hotkeys; and placement on a snail.
 * UpdateParameters loads runner settings into static fields shared by every runner, and also
 * copies gravity, velocity limits and drag into SnailBrain's movement settings. SharedThink does
 * not move a runner that rides a snail; MoveRunnerForSnail pins a runner to a snail's position.
 */
using GameLogic.ServerCommands;
using GameLogic.Utility;

namespace GameLogic
{
    public static class RunnerBrain
    {
        public static float horizontalAcceleration;
        public static float wallSlideVelocity;

        public static GameConfigurationSerializer.JumpParams jumpParams = new GameConfigurationSerializer.JumpParams();

        public static MoveSpec moveSpec = new MoveSpec();
        public static Math.Vector2 dim;
        public static Math.Vector2 colliderOffset;
        public static Math.Vector2 hitBoxColliderOffset;
        public static Math.Vector2 hitBoxDim;

        /// <summary>
        /// Static field initializers run in textual order, so jumpQuadratic exists before
        /// jumpQuadraticTranslated is built from it, shifted by its own xInterceptDistance.
        /// </summary>
        public static SimulationUtility.Quadratic jumpQuadratic =
            new SimulationUtility.Quadratic(-0.5345267f, 2.6699042f, -0.14069384f);

        public static SimulationUtility.Quadratic jumpQuadraticTranslated =
            jumpQuadratic.Translate(jumpQuadratic.xInterceptDistance);

        public static Attack.Type attackType;

        public static void UpdateParameters(GameConfigurationSerializer.RunnerParams runnerParams)
        {
            horizontalAcceleration = runnerParams.horizontalAcceleration;
            wallSlideVelocity = runnerParams.wallSlideVelocity;
            dim = runnerParams.dim;
            colliderOffset = runnerParams.colliderOffset;
            hitBoxDim = runnerParams.hitBoxDim;
            hitBoxColliderOffset = runnerParams.hitBoxColliderOffset;
            jumpParams = runnerParams.jumpParams;

            moveSpec.UpdateFromGameConfiguration(runnerParams.moveSpec);

            // These seven snail movement values are overwritten with the runner's values whenever
            // runner parameters load.
            SnailBrain.moveSpec.gravity = moveSpec.gravity;
            SnailBrain.moveSpec.maxGroundedVelocityH = moveSpec.maxGroundedVelocityH;
            SnailBrain.moveSpec.maxGroundedVelocityV = moveSpec.maxGroundedVelocityV;
            SnailBrain.moveSpec.maxAirVelocityH = moveSpec.maxAirVelocityH;
            SnailBrain.moveSpec.maxAirVelocityV = moveSpec.maxAirVelocityV;
            SnailBrain.moveSpec.groundDrag = moveSpec.groundDrag;
            SnailBrain.moveSpec.airDrag = moveSpec.airDrag;
        }

        public static void SharedThink(Game game, Entity entity, ClientInputFrame inputFrame)
        {
            MoveSpec retMove = moveSpec;

            var entityID = entity.id;

            InputCommand currentInputCommand = inputFrame.currentInputCommand;
            InputCommand lastInputCommand = inputFrame.lastInputCommand;

            // A riding runner can only jump, and only while the snail is not eating. Any jump
            // disengages it from the snail. This branch makes no MoveEntity call.
            if (entity.isRidingSnail)
            {
                Entity snail = game.gameState.GetEntityReferenceOfType(entity, Entity.EntityType.Snail, 0);
                if (!snail.isSnailEating)
                {
                    // The runner can jump off the snail nest
                    BrainHelpers.HandleJump(game, entity, currentInputCommand, lastInputCommand, jumpParams, ref retMove);
                    if (entity.didJump)
                    {
                        MatchGameMode.DisengageSnail(game, entity);
                    }
                }
                AttackSystem.Update(game, entity, currentInputCommand, lastInputCommand,
                    checkForAttackTrigger: true);
            }
            else
            {
                // A runner that is occupied, being eaten by a snail, or in a berry deposit
                // interaction returns before any input, attack or movement step this frame.
                bool canDoAction = !entity.isOccupied && !entity.isBeingEatenBySnail;
                canDoAction = canDoAction && entity.berryDepositInteractionType == 0;

                if (!canDoAction)
                {
                    return;
                }

                // Turning around while grounded spawns a large dust effect.
                if (BrainHelpers.UpdateFacingDirection(game, entity, currentInputCommand))
                {
                    if (entity.isGrounded)
                    {
                        game.AddDustEntity(entity, Game.animationStates.large);
                    }
                }

                // The runner has no flight step, so the flapping flag is cleared each frame.
                entity.isFlapping = false;
                BrainHelpers.HandleJump(game, entity, currentInputCommand, lastInputCommand, jumpParams, ref retMove);
                BrainHelpers.HandleDash(game, entity, inputFrame, ref retMove);
                // The same acceleration is used on the ground and in the air, with zero dive
                // acceleration.
                var hAcceleration = BrainHelpers.GetHorizontalSpeed(entity, horizontalAcceleration,
                    horizontalAcceleration, 0.0f);
                BrainHelpers.HandleHorizontalMovement(game, entity, currentInputCommand, hAcceleration, ref retMove);

                // Wall sliding is skipped on any frame where the runner jumped.
                if (!entity.didJump)
                {
                    BrainHelpers.HandleWallSlide(game, entity, wallSlideVelocity, currentInputCommand, ref retMove);
                }

                AttackSystem.Update(game, entity, currentInputCommand, lastInputCommand,
                    checkForAttackTrigger: true);

                // Apply movement and collision
                Simulation.MoveEntity(game, entity, currentInputCommand.deltaTime,
                    inputFrame.simulateChildren, retMove, game.simulationMemory);

                // The move can leave the entity no longer valid for its original id, so ddP is
                // cleared only when it still is valid. Clearing it keeps this frame's acceleration
                // out of the next frame.
                if (entity.IsValid(entityID))
                {
                    entity.ddP = Math.Vector2.zero;
                }
            }
        }

        public static void ServerThink(Game game, Entity entity, InputCommand currentInputCommand,
            InputCommand lastInputCommand)
        {
            // A riding runner is forced grounded. It turns only if configuration lets riders face
            // backwards, and it steers the snail with its input.
            if (entity.isRidingSnail)
            {
                Entity snail = game.gameState.GetEntityReferenceOfType(entity, Entity.EntityType.Snail, 0);
                entity.isGrounded = true;
                if (Game.gameConfiguration.snail.allowRiderToFaceBackwards)
                {
                    BrainHelpers.UpdateFacingDirection(game, entity, currentInputCommand);
                }

                SnailBrain.MoveSnailWithRunner(game, entity, snail, currentInputCommand);
            }
            else if (entity.IsTransforming())
            {
                // Once server time passes the transform time, the transformation finishes. Until
                // then, input moves the gate's selected upgrade index, which is written back only
                // when GetSelectedUpgrade returns true.
                if (game.gameState.serverTime > entity.serverTimeToTransform)
                {
                    MatchGameMode.FinishTransformation(game, entity, currentInputCommand, lastInputCommand);
                }
                else
                {
                    TransformGate gate = game.gameState.GetGateByEntityID(entity.gateEnteredId);
                    Entity gateEntity = game.gameState.GetEntityByEntityID(entity.gateEnteredId);
                    uint index = gateEntity.selectedUpgradeIndex;
                    if (UpgradeSelector.GetSelectedUpgrade(currentInputCommand, lastInputCommand, gateEntity, gate,
                        ref index))
                    {
                        gateEntity.selectedUpgradeIndex = index;
                    }
                }
            }

            // Debug hotkeys work only outside beta and when their own flags are on. One gives an
            // empty-handed runner a berry; the other drops a held berry.
            if (!Game.gameConfiguration.gameParams.beta)
            {
                if (Game.gameConfiguration.debugParams.giveBerryHotkeyEnabled)
                {
                    if (!entity.isHoldingBerry &&
                        InputCommand.ButtonPressed(InputCommand.Action.GiveBerryHotkey, currentInputCommand, lastInputCommand))
                    {
                        entity.isHoldingBerry = true;
                        entity.AssignPlayerInteractionLayer();
                    }
                }

                if (Game.gameConfiguration.debugParams.dropBerryHotkeyEnabled)
                {
                    if (entity.isHoldingBerry &&
                        InputCommand.ButtonPressed(InputCommand.Action.DropBerryHotkey, currentInputCommand, lastInputCommand))
                    {
                        DropBerry(game, entity);
                    }
                }
            }

            GameConfigurationSerializer.BerryThrow berryThrow = Game.gameConfiguration.runner.berryThrow;
            if (berryThrow.enabled)
            {
                // A throw needs the ground throw config enabled, no attack cooldown, no pending
                // transform, no alert or emote on this command, and a ThrowBerry press between the
                // last and current commands. Snail riders then use the separate snail throw
                // settings.
                if (!AttackSystem.InCoolDownPhase(entity) && entity.serverTimeToTransform <= 0f &&
                    !currentInputCommand.alertOrEmote &&
                    InputCommand.ButtonPressed(InputCommand.Action.ThrowBerry, currentInputCommand, lastInputCommand))
                {
                    GameConfigurationSerializer.BerryThrow config =
                        entity.isRidingSnail ? Game.gameConfiguration.runner.berryThrowSnail : berryThrow;
                    HandleBerryThrow(game, entity, config);
                }
            }

            // This check uses >= while the transforming branch above uses >, so at exactly the
            // transform time this check passes and that one does not. Neutral or same-team gates
            // transform the runner; other gates only stop blinking.
            if (entity.serverTimeToTransform > 0.0f && game.gameState.serverTime >= entity.serverTimeToTransform)
            {
                Entity gateEntity = game.gameState.GetEntityByEntityID(entity.gateEnteredId);

                bool sameTeamGate = (gateEntity.teamColor == Team.None || gateEntity.teamColor == entity.teamColor);

                if (sameTeamGate)
                {
                    MatchGameMode.TransformEntity(game, entity, gateEntity);
                }
                else
                {
                    // Stop blinking animation of gate
                    MatchGameMode.DeactivateGate(game, entity);
                }
            }
            else
            {
                // stop blinking animation of gate in order to start transform
                if (entity.gateEnteredId != 0 && !entity.isOccupied && !entity.isHoldingBerry)
                {
                    // This runs on any frame with no transform due, so a free, empty-handed runner
                    // has its entered gate deactivated.
                    MatchGameMode.DeactivateGate(game, entity);
                }
            }
        }

        internal static void DropBerry(Game game, Entity entity)
        {
            // The berry appears one unit behind the runner and half a unit up, and is placed even
            // across a warp traversal.
            Entity berry = game.AddBerryEntity();
            float offsetX = entity.facingRight ? -1f : 1f;
            Simulation.ChangeEntityPosition(game, berry, new Math.Vector2(entity.pos.x + offsetX, entity.pos.y + 0.5f),
                setPositionEvenIfWarpTraversal: true);
            entity.isHoldingBerry = false;
           entity.AssignPlayerInteractionLayer();
        }

        /// <summary>
        /// Does nothing unless the runner holds a berry. The berry spawns at the runner and is
        /// traced along the offset, mirrored for facing. On a wall hit it is discarded and the
        /// runner keeps its berry; otherwise it is launched as a thrown berry that references the
        /// runner.
        /// </summary>
        static void HandleBerryThrow(Game game, Entity entity,
            GameConfigurationSerializer.BerryThrow berryThrow)
        {
            if (entity.isHoldingBerry)
            {
                Math.Vector2 terrainRayCastOffset = berryThrow.offset;
                terrainRayCastOffset.x = entity.facingRight ? terrainRayCastOffset.x : -terrainRayCastOffset.x;

                Entity berry = game.AddBerryEntity();
                Simulation.ChangeEntityPosition(game, berry, entity.pos);

                Simulation.WarpTraversal berrySourceWarp = Simulation.CheckForWarp(game, berry, terrainRayCastOffset);
                var simulationPassiveMemory = game.simulationMemory.passiveCollisionResponses;
                // Passive collision responses are cleared before tracing so that earlier results
                // do not mix into this throw's wall check.
                simulationPassiveMemory.Clear();
                var traceContext = game.world.TraceEntity(game, berry, terrainRayCastOffset);
                var traceContextEntities = traceContext.entities;

                // find first wall hit if exists
                Simulation.PassiveObjectCollisionResponse wall = new Simulation.PassiveObjectCollisionResponse();
                for (int entitiesIter = 0; entitiesIter < traceContextEntities.Count; entitiesIter++)
                {
                    var contextEntity = traceContextEntities[entitiesIter];
                    if (!contextEntity.isWall)
                        continue;

                    var otherWarp = Simulation.GetWarpTraversalForEntity(game, contextEntity);
                    Simulation.TraceCollision(game, berrySourceWarp, otherWarp, berry, contextEntity, terrainRayCastOffset, ref wall, simulationPassiveMemory, game.simulationMemory);

                    // exit loop if there are hits, no need to hit before to hit traversal entities
                    if (wall.hitEntity != null)
                        break;
                }
                // The trace context is released once its entity list has been scanned.
                game.world.ReleaseTraceContext(traceContext);

                if (wall.hitEntity != null)
                {
                    // remove thrown berry and do not launch it since it hit a gate or wall
                    game.RemoveEntity(berry.id, false);
                }
                else
                {
                    entity.triggeredNewAttack = true;
                    BerryBrain.MakeBerryThrown(berry, entity);

                    float degrees = berryThrow.degrees;
                    // Degrees become radians, so 45 degrees gives about 0.785.
                    float theta = degrees * 3.1415927f / 180.0f;
                    float velocity = berryThrow.velocity;

                    // get location of berry (if obstruction)
                    Math.Vector2 traceRay = Simulation.TraceRay(game, entity.pos, terrainRayCastOffset);
                    // The throw speed points along +x, is rotated by theta and mirrored for a
                    // left-facing runner. It is then added to the runner's own velocity scaled by
                    // velocityMultiplier.
                    Math.Vector2 velocityToAdd = Math.Vector2.right * velocity;
                    velocityToAdd = velocityToAdd.Rotate(theta);
                    velocityToAdd.x = entity.facingRight ? velocityToAdd.x : -velocityToAdd.x;
                    Math.Vector2 combinedVelocity = (entity.dP * berryThrow.velocityMultiplier) + velocityToAdd;
                    berry.dP = combinedVelocity;
                    // The berry is placed at the point TraceRay returns for a ray from the runner
                    // along the offset.
                    Simulation.ChangeEntityPosition(game, berry, traceRay);

                    entity.isHoldingBerry = false;
                    entity.AssignPlayerInteractionLayer();
                }
            }
        }
    
        internal static void MoveRunnerForSnail(Game game, Entity entity, Entity snail)
        {
            // Dead runners are not moved. The rider offset is mirrored by facing. After
            // repositioning, the runner takes the snail's horizontal velocity and acceleration
            // with zero vertical parts, and is marked grounded with no jump.
            if (!entity.died)
            {
                uint entityID = entity.id; 

                float xOffset = Game.gameConfiguration.animationParams.runner.snailRiderOffset.x;
                if (!entity.facingRight)
                {
                    xOffset = -xOffset;
                }

                var position = new Math.Vector2(snail.pos.x + xOffset, snail.pos.y + Game.gameConfiguration.animationParams.runner.snailRiderOffset.y);
                Simulation.ChangeEntityPosition(game, entity, position);
                
                // Changing position can leave the entity invalid for its id, so motion state is
                // written only when the entity is still valid.
                if (entity.IsValid(entityID))
                {
                    entity.dP = new Math.Vector2(snail.dP.x, 0.0f);
                    entity.ddP = new Math.Vector2(snail.ddP.x, 0.0f);
                    entity.didJump = false;
                    entity.isGrounded = true;
                }
            }
        }
    }
}
