/*
 * Movement helpers for player entities: jumping and wall jumping, dashing, wall sliding, flapping
 * flight and diving, glance and push collision responses, horizontal steering and facing. The
 * class keeps no state of its own. Every call reads and changes fields on the Entity passed in,
 * and many also tighten or widen the MoveSpec passed by ref for the current step. HandleJump and
 * HandleDash each run in two phases: they check whether an action can start (DidPressJump,
 * WasGrounded and CheckWallJump, or CanDash), start it (StartJump or StartDash), then apply it on
 * every later call until it finishes or EndDash succeeds. Elapsed time comes from actor sim-tick
 * differences scaled by a fixed factor (jumps) or from summed deltaTime values (dashes and flaps).
 */
using GameLogic.Math;
using GameLogic.Utility;
using System;
using System.Linq;

namespace GameLogic {
    /// <summary>
    /// Static helpers with no fields. All persistent movement state (jump ticks, dash timers, flap
    /// timers, glance state) lives on Entity, so call order within a tick matters only through
    /// those fields.
    /// </summary>
    internal static class BrainHelpers {
        /// <summary>
        /// Returns true and a jump direction when a wall lies within 0.13 units to the left or
        /// right of the collider. The right side is traced only when the left trace returned no
        /// entity, so a non-wall hit on the left blocks the wall jump.
        /// </summary>
        public static bool CheckWallJump(Game game, Entity entity, float wallJumpRadians, out Vector2 jumpNormal) {
            var result = false;
            jumpNormal = Vector2.zero;
            var time = 1f;
            var endTime = 1f;
            var normal = Vector2.zero;
            Entity collEntity;
            var offset = 0.13f;
            collEntity = Simulation.TraceRect(game, entity.colliderRect, new Vector2(-offset, 0), ref time, ref endTime, ref normal, game.simulationMemory);
            if (collEntity == null)
                collEntity = Simulation.TraceRect(game, entity.colliderRect, new Vector2(offset, 0), ref time, ref endTime, ref normal, game.simulationMemory);
            if (collEntity != null && collEntity.isWall) {
                result = true;
                // Only the horizontal part of the trace normal is used. x keeps its sign and is
                // scaled by cos, while y takes its absolute value so the jump climbs off either
                // wall. Example: normal (1,0) and wallJumpRadians 0.785 give roughly (0.707,
                // 0.707); normal (-1,0) gives (-0.707, 0.707).
                jumpNormal.x = normal.x * (float)System.Math.Cos(wallJumpRadians);
                jumpNormal.y = System.Math.Abs(normal.x) * (float)System.Math.Sin(wallJumpRadians);
            }
            return result;
        }

        /// <summary>
        /// Asks the player for a press of input 1 within jumpWindowSeconds and accepts it only
        /// under the checks below.
        /// </summary>
        public static bool DidPressJump(Game game, Entity entity) {
            var result = false;
            var player = game.gameState.GetPlayer(entity.actorNr, entity.inputID);

            var commandResult = player.GetInputDown(game, 1, Game.gameConfiguration.gameParams.jumpWindowSeconds);
            if (commandResult.HasValue) {
                var input = commandResult.Value;
                // Alert or emote inputs never jump. clientSimTick must be newer than the tick
                // stored by the last StartJump, so one buffered press cannot start two jumps.
                // serverSimTick must be after the spawn tick, so a press from before spawning is
                // ignored.
                if (!input.alertOrEmote && input.clientSimTick > entity.jumpSimTick && input.serverSimTick > entity.simTickSpawned)
                    result = true;
            }

            return result;
        }

        /// <summary>
        /// Resets flap state so flight force does not stack onto the jump. It then stores the
        /// direction and the start tick that GetJumpTime measures elapsed time from.
        /// </summary>
        public static void StartJump(Entity entity, GameConfigurationSerializer.JumpParams jumpParams, Vector2 jumpNormal, uint jumpSimTick) {
            ClearFlaps(entity);
            entity.flapForce = 0;
            entity.didJump = true;
            entity.jumpReleased = false;
            entity.inJumpCutoff = false;
            entity.jumpNormal = jumpNormal;
            entity.jumpSimTick = jumpSimTick;

            // Removes only the part of dP that opposes the jump and keeps motion that already goes
            // along it. Example: dP (3,-4) with normal up (0,1) gives dot -4, so dP becomes (3,0).
            // A dP of (3,2) has a positive dot and stays as it is.
            var dot = Vector2.Dot(entity.jumpNormal, entity.dP);
            if (dot <= 0) {
                entity.dP -= dot * jumpNormal;
            }
        }

        /// <summary>
        /// The first block may start a jump. The second block applies eased vertical acceleration
        /// on every call while didJump is set, including the call that started the jump.
        /// </summary>
        public static void HandleJump(Game game, Entity entity, GameLogic.ServerCommands.InputCommand currentInputCommand, GameLogic.ServerCommands.InputCommand lastInputCommand, GameConfigurationSerializer.JumpParams jumpParams, ref MoveSpec moveSpec) {
            // A new jump cannot start while a jump is in progress or while glancing.
            if (!entity.didJump && entity.glanceType == Entity.GlanceType.None) {
                var didPressJump = DidPressJump(game, entity);
                if (didPressJump) {
                    // Only runners get a grace period after leaving the ground. With tolerance 0,
                    // WasGrounded passes only when the entity is grounded now or
                    // lastGroundedSimTick equals the actor's current tick.
                    var jumpTolerance = 0.0f;
                    if (entity.isRunner) {
                        jumpTolerance = Game.gameConfiguration.gameParams.jumpWindowSeconds;
                    }

                    var wasGrounded = WasGrounded(game, entity, jumpTolerance);
                    if (wasGrounded) {
                        StartJump(entity, jumpParams, Vector2.up, currentInputCommand.clientSimTick);
                    } else {
                        if (jumpParams.canWallJump) {
                            if (CheckWallJump(game, entity, jumpParams.wallJumpRadians, out var jumpNormal)) {
                                // dP is cleared first, so the projection in StartJump starts from
                                // rest and the wall jump speed depends only on the eased force.
                                // Facing follows the side the jump pushes toward.
                                entity.dP = Vector2.zero;
                                entity.facingRight = jumpNormal.x > 0;
                                StartJump(entity, jumpParams, jumpNormal, currentInputCommand.clientSimTick);
                            }
                        }
                    }
                }
            }
            if (entity.didJump) {
                float accelY, jumpTime;
                // Normal phase: elapsed seconds are normalized over maxJumpTime and fed to
                // EaseOutSine with initialJumpForce as its start argument.
                if (!entity.inJumpCutoff) {
                    var elapsedTime = GetJumpTime(game, entity);
                    jumpTime = Mathf.Normalize(elapsedTime, 0.0f, jumpParams.maxJumpTime);
                    var t = Mathf.EaseOutSine(jumpTime, jumpParams.initialJumpForce, 0, 1.0f);

                    // Once the action is seen released, jumpReleased stays set for the rest of the
                    // jump. After minJumpTime, if the eased value is still above initialJumpForce
                    // * cutoff, the jump switches to the cutoff phase. That phase restarts the
                    // clock at this command's tick and caps t at the cutoff level. Example: force
                    // 40 and cutoff 0.5 give threshold 20; a t of 30 at release becomes 20. A t
                    // already at or below 20 keeps the normal curve.
                    if (!currentInputCommand.action || entity.jumpReleased) {
                        entity.jumpReleased = true;
                        if (elapsedTime >= jumpParams.minJumpTime) {
                            if (t > jumpParams.initialJumpForce * jumpParams.cutoff) {
                                entity.jumpSimTick = currentInputCommand.clientSimTick;
                                jumpTime = 0.0f;
                                t = jumpParams.initialJumpForce * jumpParams.cutoff;
                                entity.inJumpCutoff = true;
                            }
                        }
                    }
                    accelY = t;
                } else {
                    // Cutoff phase: time counts from the tick stored at cutoff and is normalized
                    // over the shortened span maxJumpTime * cutoff. Example: maxJumpTime 0.4 and
                    // cutoff 0.5 normalize over 0.2 seconds.
                    jumpTime = GetJumpTime(game, entity);
                    jumpTime = Mathf.Normalize(jumpTime, 0.0f, jumpParams.maxJumpTime * jumpParams.cutoff);
                    accelY = Mathf.EaseOutSine(jumpTime, jumpParams.initialJumpForce * jumpParams.cutoff, 0, 1.0f);
                }

                // Added to ddP rather than assigned, so any vertical acceleration set earlier in
                // the step is kept.
                entity.ddP += new Vector2(0, accelY);

                // The jump stays active until the normalized time equals exactly 1.
                if (jumpTime == 1)
                    entity.didJump = false;
            }
        }

        /// <summary>
        /// Coyote check: true when grounded now, or when the ticks since lastGroundedSimTick,
        /// scaled by 0.016666668, are within secondsAgo. Example: grounded at tick 100 with the
        /// actor at tick 105 gives 5 * 0.016666668 ≈ 0.083, which passes a tolerance of 0.1.
        /// </summary>
        public static bool WasGrounded(Game game, Entity entity, float secondsAgo) {
            if (entity.isGrounded)
                return true;
            var actor = game.gameState.GetActor(entity.actorNr);

            // The tick count comes from the owning actor's simTick, not from a global clock.
            var simTicksSinceGrounded = (actor.simTick - entity.lastGroundedSimTick);
            var secondsSinceGrounded = (float)simTicksSinceGrounded * 0.016666668f;

            if (secondsSinceGrounded <= secondsAgo)
                return true;

            return false;
        }

        /// <summary>
        /// Converts ticks since entity.jumpSimTick into seconds with the same factor as
        /// WasGrounded. Example: 12 ticks give about 0.2. The assert requires the actor's tick to
        /// be at or past the jump tick.
        /// </summary>
        private static float GetJumpTime(Game game, Entity entity) {
            var jumpTime = 0.0f;
            var actor = game.gameState.GetActor(entity.actorNr);
            game.platform.Assert(actor.simTick >= entity.jumpSimTick, "Jump occured in the future");
            var ticksSinceJump = actor.simTick - entity.jumpSimTick;
            jumpTime = (float)ticksSinceJump * 0.016666668f;
            return jumpTime;
        }

        /// <summary>
        /// Picks the ease-out curve by polynomial degree 2 to 5; any other degree uses the quintic
        /// curve. A duration of zero or less returns speed 0 without evaluating a curve.
        /// </summary>
        private static float GetDashSpeed(int curveDegree, float time, float startSpeed, float endSpeed, float duration) {
            if (duration <= 0)
                return 0;
            switch (curveDegree) {
                case 2:
                return Mathf.QuadraticEaseOutCurve(time, startSpeed, endSpeed, duration);
                case 3:
                return Mathf.CubicEaseOutCurve(time, startSpeed, endSpeed, duration);
                case 4:
                return Mathf.QuarticEaseOutCurve(time, startSpeed, endSpeed, duration);
                case 5:
                return Mathf.QuinticEaseOutCurve(time, startSpeed, endSpeed, duration);
                default:
                return Mathf.QuinticEaseOutCurve(time, startSpeed, endSpeed, duration);
            }
        }

        /// <summary>
        /// dashTime == 0 means the cooldown that EndDash leaves in dashTime has been fully drained
        /// by HandleDash while not dashing.
        /// </summary>
        private static bool CanDash(Game game, Entity entity, GameConfigurationSerializer.DashParams dashParams) {
            var canDash = false;
            var canInitiateAttack = AttackSystem.CanInitiateAttack(entity);
            if (canInitiateAttack) {
                // Player is able to initiate attack
                if (entity.attack.dashAttack && !entity.isDashing && entity.dashTime == 0) {
                    // Dash attack & player is not currently dashing & dash is completely our of cooldown
                    canDash = true;
                }
            }

            return canDash;
        }

        /// <summary>
        /// Marks the entity as dashing and clears any glance. For directional dashes it works out a
        /// unit direction and stores it in jumpNormal, which RunDash uses as the dash heading. It
        /// leaves a dive if one is active and orients the queen's collider. The result is read back
        /// from isDashing because OrientateQueenForDash can cancel the dash.
        /// </summary>
        public static bool StartDash(Game game, Entity entity, ClientInputFrame inputFrame, GameConfigurationSerializer.DashParams dashParams, MoveSpec moveSpec) {
            var currentInputCommand = inputFrame.currentInputCommand;
            var lastInputCommand = inputFrame.lastInputCommand;
            entity.isDashing = true;
            entity.glanceType = Entity.GlanceType.None;
            entity.glanceTime = 0;

            var dashX = 0.0f;
            var dashY = 0.0f;

            if (dashParams.directional) {
                // Any nonzero analog value takes this path. A centred stick falls through to the
                // digital buttons, and upward analog input is zeroed so the dash never aims up.
                if (currentInputCommand.leftAnalogX != 0.0 || currentInputCommand.leftAnalogY != 0.0) {
                    dashX = currentInputCommand.leftAnalogX;
                    dashY = currentInputCommand.leftAnalogY;
                    if (dashY > 0) dashY = 0.0f;
                } else {
                    // Q: a 4-way binary joystick
                    if (currentInputCommand.left) {
                        dashX = -1.0f;
                    } else if (currentInputCommand.right) {
                        dashX = 1.0f;
                    }
                }

                // Analog or digital input is merged into one vector. The dead zone test compares
                // squared lengths, so no square root is needed.
                var inputVector = new Vector2(dashX, dashY);

                var JOYSTICK_DEAD_ZONE = 0.01f;
                var deadZoneSquared = Mathf.Square(JOYSTICK_DEAD_ZONE);
                // Example: input (0.005, 0) has squared length 0.000025, below 0.01² = 0.0001, so
                // it counts as no input.
                var isInputDeadZone = inputVector.squareMagnitude < deadZoneSquared;
                // snapAngle is π, so directional snapping can only land on 0, π or 2π.
                var snapAngle = (float)System.Math.PI;
                var angle = snapAngle;

                // On the ground the dash is always horizontal along facing, whatever the stick
                // says.
                if (entity.isGrounded) {
                    angle = (entity.facingRight ? 0 : (float)System.Math.PI);
                } else {
                    if (isInputDeadZone) {
                        // With no stick input in the air, dashControls value 0 dashes straight
                        // down at 1.5π. Any other value dashes along facing.
                        if (Game.gameConfiguration.dashControls == 0) {
                            angle = (float)(1.5 * System.Math.PI);
                        } else {
                            angle = (entity.facingRight ? 0 : (float)System.Math.PI);
                        }
                    } else {
                        angle = (float)System.Math.Atan2(dashY, dashX);
                    }
                }

                // Atan2 returns values in (-π, π]; shifting negatives into [0, 2π) lets the snap
                // and the half-circle test below use one range. Example: input (0,-1) gives -π/2,
                // which becomes 3π/2.
                if (angle < 0) {
                    angle += 2 * (float)System.Math.PI;
                }

                if (dashParams.directionalSnap) {
                    // Rounds to the nearest multiple of π. Example: 1.2 / π ≈ 0.38, plus 0.5
                    // truncates to 0, giving angle 0. For 4.0: 1.27 + 0.5 truncates to 1, giving
                    // π. For 5.9: the result is 2π, which points the same way as 0.
                    angle = ((int)(angle / snapAngle + 0.5f)) * snapAngle;
                }

                if (dashParams.bottomDirectionalOnly) {
                    // Q: 90/180 dash only
                    if (angle < (float)System.Math.PI) {
                        // Angles in the upper half (below π) are forced to 0 or π, while
                        // lower-half angles keep their value. Example: 0.4 becomes 0 and 2.0
                        // becomes π.
                        angle = ((int)(angle / ((float)System.Math.PI) + 0.5f)) * ((float)System.Math.PI);
                    }
                }

                var x = (float)System.Math.Cos(angle);
                var y = (float)System.Math.Sin(angle);

                // This first call acts only for a queen whose computed x has magnitude exactly 1,
                // as with angle 0.
                OrientateQueenForDash(game, entity, inputFrame, x, y, moveSpec);

                // Re-checked because the orientation step may have cleared isDashing when the
                // queen hit a vertical wall.
                if (entity.isDashing) {
                    entity.jumpNormal = new Vector2(x, y);
                }
            }

            if (entity.isDiving) {
                // No longer a dive
                entity.isDiving = false;
                // Leaving a dive moves the entity up or down by diveDashOffset through
                // ChangeEntityPosition before the dash continues.
                Simulation.ChangeEntityPosition(game, entity, new Vector2(entity.pos.x, entity.pos.y + Game.gameConfiguration.queen.diveDashOffset), true);
            }

            // Runs for every dash, directional or not, this time using the facing vector as the
            // dash direction.
            OrientateQueenForDash(game, entity, inputFrame, entity.facingVector.x, entity.facingVector.y, moveSpec);

            return entity.isDashing;
        }

        /// <summary>
        /// Applies the dimension and collider offset stored on the matching brain. horizontal
        /// matters only for the queen. Entity types with no case keep their current collider.
        /// </summary>
        public static void UpdatePlayerCollider(Game game, Entity entity, bool horizontal = false) {
            switch (entity.entityType) {
                case Entity.EntityType.Runner:
                {
                    Simulation.SetEntityDim(game, entity, RunnerBrain.dim);
                    Simulation.SetEntityColliderOffset(game, entity, RunnerBrain.colliderOffset);
                    break;
                }
                case Entity.EntityType.Warrior:
                {
                    Simulation.SetEntityDim(game, entity, WarriorBrain.dim);
                    Simulation.SetEntityColliderOffset(game, entity, WarriorBrain.colliderOffset);
                    break;
                }
                case Entity.EntityType.Queen:
                {
                    if (horizontal) {
                        var offset = QueenBrain.horizontalColliderOffset;
                        // The horizontal offset is stored for facing right, so its x is negated
                        // for a left-facing queen.
                        if (!entity.facingRight)
                            offset.x = -offset.x;
                        Simulation.SetEntityDim(game, entity, QueenBrain.horizontalDim);
                        Simulation.SetEntityColliderOffset(game, entity, offset);
                    } else {
                        Simulation.SetEntityDim(game, entity, QueenBrain.dim);
                        Simulation.SetEntityColliderOffset(game, entity, QueenBrain.colliderOffset);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// For a queen dashing horizontally, switches to the horizontal collider and then handles
        /// walls it now overlaps. A horizontal wall pushes it out along x. A vertical wall either
        /// moves it to the wall's edge or cancels the dash and restores the upright collider. The
        /// loop stops after the first wall that moves or cancels.
        /// </summary>
        private static void OrientateQueenForDash(Game game, Entity entity, ClientInputFrame inputFrame, float dashX, float dashY, MoveSpec moveSpec) {
            if (entity.isQueen && System.Math.Abs(dashX) == 1) {
                var currentInputCommand = inputFrame.currentInputCommand;
                var lastInputCommand = inputFrame.lastInputCommand;
                UpdatePlayerCollider(game, entity, true);

                var warpTraversal = Simulation.WarpTraversal.None;

                // A zero-length trace only gathers overlap candidates. Each exit from the loop
                // reaches ReleaseTraceContext below.
                var traceContext = game.world.TraceRect(game, entity.colliderRect, Vector2.zero);

                for (int j = 0; j < traceContext.entities.Count(); j++) {
                    var intEntity = traceContext.entities[j];
                    if (intEntity.id != entity.id && intEntity.inUse && intEntity.isWall) {
                        if (Simulation.IntersectEntityEntity(game, entity, intEntity, ref warpTraversal, game.simulationMemory)) {
                            var collider = intEntity.colliderRect;
                            // The wall's center is mapped back through the warp traversal so its
                            // bounds are compared in the entity's frame.
                            collider.center = Simulation.ReverseTransformPointThroughWarpTraversal(collider.center, warpTraversal);

                            var EPSILON = 0.01f;

                            var newPos = entity.pos;
                            // A wall wider than it is tall is treated as horizontal.
                            if (collider.dim.x > collider.dim.y) {
                                // Horizontal Wall - attempts to teleport to elevated or depressed positions
                                if (entity.colliderRect.min.x < collider.min.x) {
                                    newPos.x -= entity.colliderRect.max.x - collider.min.x + EPSILON;
                                } else if (entity.colliderRect.max.x > collider.max.x) {
                                    newPos.x += collider.max.x - entity.colliderRect.min.x + EPSILON;
                                }

                                // Called even when neither branch changed newPos, in which case
                                // the position stays the same.
                                Simulation.ChangeEntityPosition(game, entity, newPos, true);

                                break;
                            } else {
                                // The sign of diff.x tells which side of the entity the wall's
                                // center lies on.
                                var diff = collider.center - entity.pos;

                                if (entity.attack.dashParams.allowDashIntoVerticalCollider) {
                                    // Let Queen remain teleported in wall colliders
                                    if (diff.x > 0) {
                                        newPos.x -= entity.colliderRect.max.x - collider.min.x + EPSILON;
                                    } else if (diff.x < 0) {
                                        newPos.x += collider.max.x - entity.colliderRect.min.x + EPSILON;
                                    }

                                    AttackSystem.Update(game, entity, currentInputCommand, lastInputCommand, true);

                                    var time = 1.0f;
                                    Entity lastCollisionEntity = null;
                                    var oldPos = entity.pos;
                                    // The move is applied without a passive collision pass when it
                                    // does not go in the facing direction.
                                    var wallResult = true; // Assume worse case

                                    var posDiff = newPos - oldPos;

                                    if ((posDiff.x > 0.0f && entity.facingRight) || (posDiff.x < 0.0f && !entity.facingRight)) {
                                        // Responses are cleared so the list holds only those from
                                        // this move.
                                        game.simulationMemory.passiveCollisionResponses.Clear();
                                        if (inputFrame.simulateChildren) {
                                            Simulation.UpdateChildren(game, entity, newPos, posDiff, time, currentInputCommand.deltaTime, game.simulationMemory);
                                        }
                                        wallResult = Simulation.HandlePassiveObjectCollisions(game, entity, posDiff, ref lastCollisionEntity, ref time, currentInputCommand.deltaTime, game.simulationMemory.passiveCollisionResponses, moveSpec);
                                    }

                                    // The new position is applied only when the collision pass
                                    // returned true, or when it was skipped.
                                    if (wallResult) {
                                        Simulation.ChangeEntityPosition(game, entity, newPos, true);
                                    }

                                    break;
                                } else {
                                    // Queen ejects from wall when overlapping
                                    if ((dashX < 0 && diff.x < 0) || (dashX > 0 && diff.x > 0)) {
                                        entity.isDashing = false;
                                        UpdatePlayerCollider(game, entity, false);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                game.world.ReleaseTraceContext(traceContext);
            }
        }

        /// <summary>
        /// Decides whether a dash may end. A queen can end it only if there is room for the upright
        /// collider above or below. A flat rect with the upright width, placed at the upright
        /// collider offset, is traced half the upright height up, then down. Ending is allowed when
        /// either trace hits no wall.
        /// </summary>
        private static bool CheckIfDashCanEnd(Game game, Entity entity) {
            var canEndDash = false;

            if (entity.isQueen) {
                // Queen was retraced during horizontal dash

                var halfHeight = QueenBrain.dim.y * 0.5f;
                // Height 0 makes the rect a horizontal line at the collider center.
                var top = Rect.RectDimCenter(new Vector2(QueenBrain.dim.x, 0), QueenBrain.colliderOffset);
                top.center += entity.pos;

                var time = 1.0f;
                var normal = Vector2.zero;
                var entity1 = Simulation.TraceRectAgainstAllEntities(game, top, new Vector2(0, halfHeight), Entity.EntityType.Wall, ref time, ref normal, game.simulationMemory, false);

                if (entity1 == null) {
                    canEndDash = true;
                } else {
                    // time is reset because the first trace took it by ref.
                    time = 1.0f;
                    var entity2 = Simulation.TraceRectAgainstAllEntities(game, top, new Vector2(0, -halfHeight), Entity.EntityType.Wall, ref time, ref normal, game.simulationMemory, false);
                    if (entity2 == null) {
                        canEndDash = true;
                    }
                }
            } else {
                // Dash can always end if not queen
                canEndDash = true;
            }

            return canEndDash;
        }

        /// <summary>
        /// Advances a running dash by one step and returns false once EndDash has been called for
        /// it.
        /// </summary>
        private static bool RunDash(Game game, Entity entity, GameLogic.ServerCommands.InputCommand currentInputCommand, ref MoveSpec moveSpec, GameConfigurationSerializer.DashParams dashParams) {
            // Is entity still dashing - or has it finished attack
            var isDashing = true;

            var deltaTime = currentInputCommand.deltaTime;
            var startSpeed = dashParams.startSpeed;
            var endSpeed = dashParams.endSpeed;
            var duration = dashParams.duration;
            var curvePolynomialOrder = dashParams.curvePolynomialOrder;

            // Caps use the larger of start and end speed, boosted. Example: start 30, end 10 and
            // boost 1.5 give caps of ±45, so the curve speed is never clipped.
            var moveSpeed = System.Math.Max(startSpeed, endSpeed);
            moveSpeed = CalculateSpeed(entity, moveSpeed);
            entity.dashTime += deltaTime;

            moveSpec.maxAirVelocityH = new Vector2(-moveSpeed, moveSpeed);
            moveSpec.maxGroundedVelocityH = moveSpec.maxAirVelocityH;
            moveSpec.speedBoostMaxGroundedVelocityH = moveSpec.maxGroundedVelocityH;
            moveSpec.speedBoostMaxAirVelocityH = moveSpec.maxGroundedVelocityH;
            // Ground drag is cleared so friction does not slow the dash.
            moveSpec.groundDrag = Vector2.zero;

            var speed = GetDashSpeed(curvePolynomialOrder, entity.dashTime, startSpeed, endSpeed, duration);

            if (dashParams.directional && !dashParams.allowDiveDash) {
                // Directional
                moveSpec.maxAirVelocityV = new Vector2(-moveSpeed, moveSpeed);

                // Directional dashes ignore gravity and set dP outright each step from the curve
                // speed and the stored direction.
                moveSpec.gravity = Vector2.zero;
                entity.dP = speed * entity.jumpNormal;

                // For a dash pointing within 0.1 of straight down (dot with down near 1), stick
                // input that partly agrees with the dash (dot between 0 and 0.866) rotates dP by
                // the fixed 0.2617994 radians. The sign follows leftAnalogX.
                if (System.Math.Abs(Vector2.Dot(entity.jumpNormal, Vector2.down) - 1) < 0.1) {
                    var dot = Vector2.Dot(entity.jumpNormal, currentInputCommand.leftAnalogVector);
                    if (dot > 0 && dot < 0.866f) {
                        if (currentInputCommand.leftAnalogX > 0) {
                            entity.dP = entity.dP.Rotate(0.2617994f);
                        } else {
                            entity.dP = entity.dP.Rotate(-0.2617994f);
                        }
                    }
                }
            } else {
                var dashVector = entity.attack.DashVector(entity);
                // A zero DashVector means a horizontal dash that the player steers. Holding right
                // applies only when not already moving left, and holding left only when not moving
                // right. Otherwise the dash follows facing. Example: dP.x -5 with right held falls
                // through to speed * facingVector.x.
                if (dashVector == Vector2.zero) {
                    // Left/Right - up to player to control direction
                    if (currentInputCommand.right && entity.dP.x >= 0) {
                        entity.dP.x = speed;
                    } else if (currentInputCommand.left && entity.dP.x <= 0) {
                        entity.dP.x = -speed;
                    } else {
                        entity.dP.x = speed * entity.facingVector.x;
                    }
                } else {
                    // Custom directional (no control)
                    moveSpec.maxAirVelocityV = new Vector2(-moveSpeed, moveSpeed);
                    entity.dP = speed * entity.attack.DashVector(entity);
                }

            }

            // Clearing horizontal acceleration keeps other steering from changing the dash speed.
            entity.ddP.x = 0;

            var checkIfDashComplete = false;

            // Dash complete?
            if (entity.dashTime >= dashParams.duration) {
                // End dash - always the case when dash duration has expired
                checkIfDashComplete = true;
            } else if (Game.gameConfiguration.dashControls == GameConfigurationSerializer.GameConfiguration.eDashControls.AutomaticDash) {
                // Dash ends if speed button is released or down is pressed
                checkIfDashComplete = !currentInputCommand.secondaryAction && !currentInputCommand.down && entity.attack.canCancel;
            } else {
                // Dash ends when speed button is released
                checkIfDashComplete = !currentInputCommand.secondaryAction && entity.attack.canCancel;
            }

            // Returns false after EndDash even if a queen's EndDash kept entity.isDashing set. In
            // that case HandleDash runs RunDash again on its next call.
            if (checkIfDashComplete) {
                EndDash(game, entity);
                isDashing = false;
            }

            return isDashing;
        }

        /// <summary>
        /// Sets attackType to mainAttackType for this call, so entity.attack is read with the main
        /// type set, then restores the caller's type before returning.
        /// </summary>
        public static bool HandleDash(Game game, Entity entity, ClientInputFrame inputFrame, ref MoveSpec moveSpec) {
            var currentInputCommand = inputFrame.currentInputCommand;
            var lastInputCommand = inputFrame.lastInputCommand;

            var startingAttackType = entity.attackType;
            entity.attackType = entity.mainAttackType;

            var didDash = false;

            var dashParams = entity.attack.dashParams;
            var deltaTime = currentInputCommand.deltaTime;

            // Start dash
            if (!entity.isDashing) {
                // Drains leftover cooldown while not dashing, clamped at 0. Example: dashTime 0.3
                // and deltaTime 0.1 leave 0.2; CanDash waits for exactly 0.
                if (entity.dashTime > 0) {
                    entity.dashTime = System.Math.Max(entity.dashTime - deltaTime, 0);
                }

                if (entity.attack.dashAttack && entity.triggeredNewAttack) {
                    var canDash = CanDash(game, entity, dashParams);
                    if (canDash) {
                        // With downAndAttackDive enabled, holding down suppresses the dash so the
                        // same press can start a dive in HandleFlight.
                        if (!(Game.gameConfiguration.downAndAttackDive && currentInputCommand.down)) {
                            didDash = StartDash(game, entity, inputFrame, dashParams, moveSpec);
                        }
                    }
                }
            }
            // Run dash (if in progress)
            if (entity.isDashing) {
                didDash = RunDash(game, entity, currentInputCommand, ref moveSpec, dashParams);
            }

            entity.attackType = startingAttackType;

            return didDash;
        }

        /// <summary>
        /// Ends a dash if CheckIfDashCanEnd allows it and turns the dash's overrun into reduced
        /// cooldown stored in dashTime.
        /// </summary>
        public static void EndDash(Game game, Entity entity) {
            if (entity.isDashing) {
                if (CheckIfDashCanEnd(game, entity)) {
                    entity.isDashing = false;

                    // Transfer excess dash cooldown to attack dash cooldown (expire dash)
                    var excessCooldown = System.Math.Max(entity.dashTime - entity.attack.dashParams.duration, 0);
                    var cooldown = entity.attack.dashParams.cooldown;
                    // Ensure we never have more cooldown than attack cooldown
                    cooldown = System.Math.Min(cooldown, entity.attackCooldown);
                    entity.dashTime = System.Math.Max(cooldown - excessCooldown, 0);
                    entity.jumpNormal = Vector2.zero;

                    if (!entity.died && entity.isQueen) {
                        // Retrace Queen - might be outside of collider bounds
                        var oldY = entity.colliderCenter.y;

                        UpdatePlayerCollider(game, entity);

                        var traceContext = game.world.TraceRect(game, entity.colliderRect, Vector2.zero);
                        var warpTraversal = Simulation.WarpTraversal.None;

                        var maxDeltaY = 0.0f;

                        for (int j = 0; j < traceContext.entities.Count(); j++) {
                            var intEntity = traceContext.entities[j];
                            // Unlike OrientateQueenForDash, walls must also pass EntitiesInteract
                            // to count here.
                            if (intEntity.id != entity.id && intEntity.inUse && intEntity.isWall && Simulation.EntitiesInteract(game, entity, intEntity)) {
                                if (Simulation.IntersectEntityEntity(game, entity, intEntity, ref warpTraversal, game.simulationMemory)) {
                                    var intCenter = Simulation.ReverseTransformPointThroughWarpTraversal(intEntity.pos, warpTraversal);
                                    var collider = intEntity.colliderRect;
                                    collider.center = Simulation.ReverseTransformPointThroughWarpTraversal(collider.center, warpTraversal);
                                    var EPSILON = 0.01f;

                                    // A wall centered above pushes the entity down, and one below
                                    // pushes it up; the largest push in each direction is kept.
                                    // Example: oldY 5, wall center y 8, entity top 7 and wall
                                    // bottom 6.5 give deltaY -(0.5 + 0.01) = -0.51.
                                    if (oldY < intCenter.y) {
                                        var deltaY = -(entity.colliderRect.max.y - collider.min.y + EPSILON);
                                        maxDeltaY = System.Math.Min(maxDeltaY, deltaY);
                                    } else if (oldY >= intCenter.y) {
                                        var deltaY = collider.max.y - entity.colliderRect.min.y + EPSILON;
                                        maxDeltaY = System.Math.Max(maxDeltaY, deltaY);
                                    }
                                }
                            }
                        }

                        game.world.ReleaseTraceContext(traceContext);
                        AttackSystem.EndAttack(game, entity);

                        // One vertical displacement is applied after the trace context is released
                        // and the attack has ended.
                        Simulation.ChangeEntityPosition(game, entity, entity.pos + new Vector2(0, maxDeltaY), true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true while the entity is falling or still and holding toward a wall found by a
        /// 0.01 side trace. Left input is checked before right. It sets vertical air drag from
        /// gravity and the slide speed and clears horizontal acceleration. Example: gravity.y -30
        /// and wallSlideVelocity 5 give airDrag.y 6.
        /// </summary>
        public static bool HandleWallSlide(Game game, Entity entity, float wallSlideVelocity, GameLogic.ServerCommands.InputCommand currentInputCommand, ref MoveSpec moveSpec) {
            var result = false;
            if (Game.gameConfiguration.gameParams.wallSlideEnabled) {
                if (entity.dP.y <= 0) {
                    var time = 1.0f;
                    var endTime = 1.0f;
                    var normal = Vector2.zero;
                    Entity collEntity;
                    var offset = 0.01f;
                    var xDiff = 0.0f;
                    if (currentInputCommand.left) {
                        xDiff = -offset;
                    } else if (currentInputCommand.right) {
                        xDiff = offset;
                    }
                    if (xDiff != 0) {
                        collEntity = Simulation.TraceRect(game, entity.colliderRect, new Vector2(xDiff, 0), ref time, ref endTime, ref normal, game.simulationMemory);

                        if (collEntity != null && collEntity.isWall) {
                            result = true;
                            moveSpec.airDrag.y = moveSpec.gravity.y / -wallSlideVelocity;
                            entity.ddP.x = 0;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sets timeSinceLastFlap to 100 and zeroes every flap timer, so ClassicFlight finds no
        /// active flap. flapCount is left as it is.
        /// </summary>
        public static void ClearFlaps(Entity entity) {
            entity.timeSinceLastFlap = 100;

            for (int i = 0; i < entity.flaps.Length; i++) {
                entity.flaps[i] = 0;
            }
        }

        /// <summary>
        /// Does nothing on the ground. In the air it advances the flap animation counter, decides
        /// whether a dive starts, continues or stops, and then runs the flap physics.
        /// </summary>
        public static void HandleFlight(Game game, Entity entity, GameLogic.ServerCommands.InputCommand currentInputCommand, GameLogic.ServerCommands.InputCommand lastInputCommand, ref MoveSpec moveSpec, bool canDive, int flapAnimationFrames, ref GameConfigurationSerializer.FlightParams flightParams) {
            if (!entity.isGrounded) {
                var deltaTime = currentInputCommand.deltaTime;

                // The animation counter increments once per airborne call and clears isFlapping on
                // the call where it reaches flapAnimationFrames. Example: 6 frames clear it on the
                // sixth call.
                if (GameLogic.ServerCommands.InputCommand.ButtonPressed(1, currentInputCommand, lastInputCommand))
                    entity.isFlapping = true;

                if (entity.isFlapping) {
                    if (++entity.flapFrames >= flapAnimationFrames) {
                        entity.isFlapping = false;
                        entity.flapFrames = 0;
                    }
                }

                #region dive checks
                // Starting a dive needs a fresh press. While already diving, holding down, or
                // holding the quaternary action when square dive is allowed, keeps divePressed
                // true.
                var divePressed = false;
                if (Game.gameConfiguration.allowSquareDive && GameLogic.ServerCommands.InputCommand.ButtonPressed(262144, currentInputCommand, lastInputCommand)) {
                    divePressed = true;
                } else if (entity.isDiving) {
                    if ((Game.gameConfiguration.allowSquareDive && currentInputCommand.quaternaryAction) || currentInputCommand.down) {
                        divePressed = true;
                    }
                } else // not diving
                  {
                    if (Game.gameConfiguration.downAndAttackDive) {
                        divePressed = currentInputCommand.down && GameLogic.ServerCommands.InputCommand.ButtonPressed(1024, currentInputCommand, lastInputCommand);
                    } else {
                        divePressed = GameLogic.ServerCommands.InputCommand.ButtonPressed(32, currentInputCommand, lastInputCommand);
                    }
                }

                #endregion

                if (!entity.isGrounded && divePressed && canDive) {
                    var dashAllowsDiveDash = entity.attack.dashParams.allowDashDive;
                    // Can't dive dash (and not having a glance)
                    if ((!entity.isDashing || dashAllowsDiveDash) && (entity.glanceType == Entity.GlanceType.None || entity.glanceType == Entity.GlanceType.Bump)) {
                        if (entity.isDashing) {
                            EndDash(game, entity);
                            AttackSystem.FinishAttack(game, entity);
                        }

                        entity.isDiving = true;

                        game.UpdatePlayerAnimation(entity, 0, currentInputCommand, lastInputCommand);
                    }
                } else if (entity.isDiving && (!divePressed || !canDive)) {
                    AttackSystem.EndAttack(game, entity);
                    entity.isDiving = false;
                    game.UpdatePlayerAnimation(entity, 0, currentInputCommand, lastInputCommand);
                }

                // Flap physics run on every airborne call, whether or not the entity is diving.
                ClassicFlight(game, entity, currentInputCommand, lastInputCommand, ref moveSpec, ref flightParams);
            }
        }

        /// <summary>
        /// Berry and Shield have their own glance parameters. Every other type, including None and
        /// Bump, uses the default glanceParams.
        /// </summary>
        public static GameConfigurationSerializer.GlanceParams GlanceParamsForType(Entity.GlanceType glanceType) {
            switch (glanceType) {
                case Entity.GlanceType.Berry:
                return Game.gameConfiguration.runner.berryThrow.glanceParams;
                case Entity.GlanceType.Shield:
                return Game.gameConfiguration.shieldGlanceParams;
                default:
                return Game.gameConfiguration.glanceParams;
            }
        }

        /// <summary>
        /// Checks the active glances and does nothing if this pair, in either order, already has
        /// one. Otherwise it records the glance, either queued or processed now depending on the
        /// debug flag. It then bumps both entities, emits a glance event at the contact point and
        /// counts the glance for both players.
        /// </summary>
        public static void InitiateGlance(Game game, Entity entityA, Entity entityB, Vector2 collisionPoint, Vector2 edgeNormal, Entity.GlanceType glanceType, float dT) {
            var newGlance = true;
            for (int i = 0; i < game.gameState.matchState.glances.Count; i++) {
                var glance = game.gameState.matchState.glances.ElementAt(i);
                if ((glance.entityAID == entityA.id && glance.entityBID == entityB.id) ||
                      (glance.entityAID == entityB.id && glance.entityBID == entityA.id)) {
                    newGlance = false;
                    break;
                }
            }

            if (newGlance) {
                var glanceInfo = default(GlanceInfo);
                glanceInfo.glanceType = glanceType;
                glanceInfo.entityAID = entityA.id;
                glanceInfo.entityBID = entityB.id;

                if (Game.gameConfiguration.debugParams.endAttackOnGlanceAtEndOfFrame) {
                    game.AddGlance(glanceInfo);
                } else {
                    game.ProcessGlance(glanceInfo);
                }

                InitiateBump(game, entityA, entityB, edgeNormal, glanceType, dT);
                game.AddGlanceEvent(collisionPoint, 0, glanceType);

                game.statTracker.IncrementGlanceCount(entityA.actorNr, entityA.inputID);
                game.statTracker.IncrementGlanceCount(entityB.actorNr, entityB.inputID);
            }
        }

        /// <summary>
        /// Gives each player entity the glance timer and type, pushes the two in opposite
        /// directions along edgeNormal and ends their dashes. entityB may be null. Example:
        /// baseImpulse 8 and edgeNormal (1,0) add -8 to A's dP.x and +8 to B's. The shared
        /// collision response then runs with the glance restitution.
        /// </summary>
        private static void InitiateBump(Game game, Entity entityA, Entity entityB, Vector2 edgeNormal, Entity.GlanceType glanceType, float dT) {
            game.platform.Assert(glanceType != Entity.GlanceType.None, "Glance type == entity.glancetype.none");
            var glanceParams = GlanceParamsForType(glanceType);

            if (entityA.isPlayerEntity) {
                entityA.glanceTime = glanceParams.glanceTime;
                entityA.glanceType = glanceType;

                entityA.dP += -edgeNormal * glanceParams.baseImpulse;
                EndDash(game, entityA);
            }

            if (entityB != null && entityB.isPlayerEntity) {
                entityB.glanceTime = glanceParams.glanceTime;
                entityB.glanceType = glanceType;

                entityB.dP += edgeNormal * glanceParams.baseImpulse;
                EndDash(game, entityB);
            }

            Simulation.HandleCollisionResponse(game, entityA, entityB, glanceParams.restitution, 0f, dT, edgeNormal);
        }

        /// <summary>
        /// Only entityB gets the glance state and impulse. A's mass is set to ten times B's for the
        /// collision response and restored afterwards, so A's stored mass is unchanged.
        /// </summary>
        public static void InitiatePush(Game game, Entity entityA, Entity entityB, 
            Vector2 edgeNormal, Entity.GlanceType glanceType, float dT) {
            game.platform.Assert(glanceType != Entity.GlanceType.None, "Glance type == entity.glancetype.none");
            var glanceParams = GlanceParamsForType(glanceType);

            var oldMass = entityA.mass;
            entityA.mass = entityB.mass * 10f;

            if (entityB != null && entityB.isPlayerEntity) {
                entityB.glanceTime = glanceParams.glanceTime;
                entityB.glanceType = glanceType;
                entityB.dP += edgeNormal * glanceParams.baseImpulse;
                EndDash(game, entityB);
            }

            Simulation.HandleCollisionResponse(game, entityA, entityB, glanceParams.restitution, 0f, dT, edgeNormal);

            entityA.mass = oldMass;
        }

        /// <summary>
        /// With no glance and no dash, scales velocity caps by the current attack's multipliers and
        /// sets horizontal acceleration from input. While glancing, caps and drag come from the
        /// glance parameters and input is ignored. A dash with no glance leaves everything
        /// unchanged here.
        /// </summary>
        public static void HandleHorizontalMovement(Game game, Entity entity, GameLogic.ServerCommands.InputCommand currentInputCommand, float speed, ref MoveSpec moveSpec) {
            var deltaTime = currentInputCommand.deltaTime;
            var glanceParams = GlanceParamsForType(entity.glanceType);

            if (entity.glanceType == Entity.GlanceType.None) {
                // Let dash logic handle velocity
                if (!entity.isDashing) {
                    // Attack may decrease movespeed, modify velocity based on current attack time
                    var attack = entity.attack;
                    if (AttackSystem.InAttackPhase(entity) || (attack.moveSpeedMultiplierLastsThroughCooldown && AttackSystem.InCoolDownPhase(entity))) {
                        var percentCompleted = attack.SpeedMultiplierPercentage(game, entity);

                        // Lerp from one toward the attack multiplier by attack progress, applied
                        // per component. Example: multiplier (0.5, 0.5) at 50% progress gives
                        // (0.75, 0.75), which scales each cap bound.
                        var attackMoveMultiplier = Vector2.Lerp(Vector2.one, attack.moveSpeedMultiplierH, percentCompleted);
                        moveSpec.maxAirVelocityH = Vector2.Hadamard(attackMoveMultiplier, moveSpec.maxAirVelocityH);
                        moveSpec.maxGroundedVelocityH = Vector2.Hadamard(attackMoveMultiplier, moveSpec.maxGroundedVelocityH);
                        moveSpec.speedBoostMaxGroundedVelocityH = Vector2.Hadamard(attackMoveMultiplier, moveSpec.speedBoostMaxGroundedVelocityH);
                        moveSpec.speedBoostMaxAirVelocityH = Vector2.Hadamard(attackMoveMultiplier, moveSpec.speedBoostMaxAirVelocityH);

                        var attackMoveMultiplierV = Vector2.Lerp(Vector2.one, attack.moveSpeedMultiplierV, percentCompleted);
                        moveSpec.maxAirVelocityV = Vector2.Hadamard(attackMoveMultiplierV, moveSpec.maxAirVelocityV);
                        moveSpec.maxGroundedVelocityV = Vector2.Hadamard(attackMoveMultiplierV, moveSpec.maxGroundedVelocityV);
                        moveSpec.speedBoostMaxAirVelocityV = Vector2.Hadamard(attackMoveMultiplierV, moveSpec.speedBoostMaxAirVelocityV);
                    }

                    var appliedSpeed = speed;

                    if (currentInputCommand.right) {
                        // During a jump, input against the jump's horizontal direction is ignored
                        // until dP.y drops below 0 for right input or below -5 for left input. A
                        // ground jump has jumpNormal.x 0, so both directions work.
                        if (!entity.didJump || (entity.jumpNormal.x >= 0 || entity.dP.y < 0)) {
                            entity.ddP.x = appliedSpeed;
                        }
                    } else if (currentInputCommand.left) {
                        if (!entity.didJump || (entity.jumpNormal.x <= 0 || entity.dP.y < -5)) {
                            entity.ddP.x = -appliedSpeed;
                        }
                    } else {
                        entity.ddP.x = 0;
                    }
                }
            } else {
                // Glancing, don't let player change x
                moveSpec.groundDrag = new Vector2(glanceParams.groundDrag, 0);
                moveSpec.maxAirVelocityH = new Vector2(-glanceParams.maxAirVelocity, glanceParams.maxAirVelocity);
                moveSpec.maxGroundedVelocityH = new Vector2(-glanceParams.maxGroundedVelocity, glanceParams.maxGroundedVelocity);

                entity.ddP.x = 0;
            }
        }

        /// <summary>
        /// Right input wins over left. Facing is frozen while dashing or glancing. Returns true
        /// only when facing changed in this call.
        /// </summary>
        public static bool UpdateFacingDirection(Game game, Entity entity, GameLogic.ServerCommands.InputCommand currentInputCommand) {
            var oldFacingRight = entity.facingRight;

            if (!entity.isDashing && entity.glanceType == Entity.GlanceType.None) {
                if (currentInputCommand.right) {
                    entity.facingRight = true;
                } else if (currentInputCommand.left) {
                    entity.facingRight = false;
                }
            }

            var result = oldFacingRight != entity.facingRight;

            return result;
        }

        /// <summary>
        /// While dashing, flight depends on the dash's allowFlight. After a dash, time since it
        /// ended is measured as cooldown - dashTime. Example: cooldown 0.5 and dashTime 0.4 mean
        /// 0.1 elapsed, which fails a recovery time of 0.2. Diving or any glance always blocks
        /// flapping.
        /// </summary>
        private static bool CanFlap(Game game, Entity entity) {
            var result = true;

            if (entity.attack.dashAttack) {
                if (entity.isDashing) {
                    var dashAllowsFlight = entity.attack.dashParams.allowFlight;
                    result = dashAllowsFlight;
                } else {
                    var minimum = entity.attack.dashParams.flightRecoveryTime;
                    var maximum = entity.attack.dashParams.cooldown;
                    var timeSince = System.Math.Max(maximum - entity.dashTime, 0);
                    result = minimum <= timeSince;
                }
            }

            return !entity.isDiving && result && entity.glanceType == Entity.GlanceType.None;
        }

        /// <summary>
        /// A flap is the press edge of the action input; longFlap means it is still held. Both need
        /// a valid previous command, and alert or emote inputs never flap.
        /// </summary>
        private static void ShouldFlap(Game game, Entity entity, GameLogic.ServerCommands.InputCommand currentInputCommand, GameLogic.ServerCommands.InputCommand lastInputCommand, out bool flap, out bool longFlap) {
            flap = false;
            longFlap = false;

            if (CanFlap(game, entity)) {
                if (currentInputCommand.action && !(currentInputCommand.alertOrEmote)) {
                    if (lastInputCommand.IsValid()) {
                        if (!lastInputCommand.action) {
                            flap = true;
                        } else {
                            longFlap = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each active flap adds flightParams.flapForce to flapForce, which goes back down by the
        /// same amount when that flap's timer runs out. flaps works as a ring of timers indexed by
        /// flapCount. Gravity is overridden by flight gravity unless a jump is active or a
        /// directional dash that does not allow flight is running.
        /// </summary>
        private static void ClassicFlight(Game game, Entity entity, float dT, bool flap, ref MoveSpec moveSpec, ref GameConfigurationSerializer.FlightParams flightParams) {
            if (!entity.didJump && (!(entity.isDashing && entity.attack.dashParams.directional) || entity.attack.dashParams.allowFlight)) {
                moveSpec.gravity = flightParams.gravity;
            }

            var handledFlaps = false;
            // Timers tick down before any new flap is added, so a flap added in this call lasts
            // its full duration from the next call. Example: flapDuration 0.2 and dT 0.1 keep it
            // active for one call, and it expires on the second.
            for (int i = 0; i < entity.flaps.Length; i++) {
                var currentFlap = entity.flaps[i];
                if (currentFlap > 0) {
                    var remaining = currentFlap - dT;

                    if (remaining <= 0.0f) {
                        entity.flapForce -= flightParams.flapForce;
                        remaining = 0;
                    } else {
                        handledFlaps = true;
                    }

                    entity.flaps[i] = remaining;
                }
            }

            // With no timer still running, flapForce is reset to 0 outright.
            if (!handledFlaps) {
                entity.flapForce = 0;
            }

            entity.timeSinceLastFlap += dT;

            if (flap) {
                entity.isFlapping = true;
                entity.timeSinceLastFlap = 0;
                // The new timer goes into the next ring slot, replacing whatever value that slot
                // held.
                entity.flaps[entity.flapCount] = flightParams.flapDuration;
                entity.flapCount = (entity.flapCount + 1) % entity.flaps.Length;
                entity.flapForce += flightParams.flapForce;
            }

            // Diving applies diveAcceleration instead of flap force. Flap force applies only if
            // CanFlap still passes.
            if (entity.isDiving) {
                entity.ddP.y += flightParams.diveAcceleration;
            } else if (CanFlap(game, entity)) {
                entity.ddP.y += entity.flapForce;
            }
        }

        private static void ClassicFlight(Game game, Entity entity, GameLogic.ServerCommands.InputCommand currentInputCommand, 
            GameLogic.ServerCommands.InputCommand lastInputCommand, 
            ref MoveSpec moveSpec, ref GameConfigurationSerializer.FlightParams flightParams) {
            var deltaTime = currentInputCommand.deltaTime;

            // longFlap is discarded, so only press edges start flaps.
            ShouldFlap(game, entity, currentInputCommand, lastInputCommand, out var flap, out _);

            ClassicFlight(game, entity, deltaTime, flap, ref moveSpec, ref flightParams);
        }

        /// <summary>
        /// Grounded entities use groundSpeed. Airborne ones use diveSpeed while diving, otherwise
        /// airSpeed. Each is passed through the speed boost.
        /// </summary>
        internal static float GetHorizontalSpeed(Entity entity, float groundSpeed, float airSpeed, float diveSpeed) {
            float speed;
            if (entity.isGrounded) {
                speed = BrainHelpers.CalculateSpeed(entity, groundSpeed);
            } else {
                if (entity.isDiving) {
                    speed = BrainHelpers.CalculateSpeed(entity, diveSpeed);
                } else {
                    speed = BrainHelpers.CalculateSpeed(entity, airSpeed);
                }
            }
            return speed;
        }

        /// <summary>
        /// Example: base 10 with the boost active and speedBoostMultiplier 1.5 gives 15. Without
        /// the boost the base speed is returned unchanged.
        /// </summary>
        internal static float CalculateSpeed(Entity entity, float baseSpeed) {
            var multiplier = entity.hasSpeedBoost ? GameLogic.Game.gameConfiguration.speedBoostMultiplier : 1;
            return baseSpeed * multiplier;
        }
    }
}
