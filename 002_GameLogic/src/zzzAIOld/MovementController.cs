/*
 * Turns each AI-controlled entity's blackboard path into one synthetic input command per tick and
 * feeds it through the game's normal input processing, with the server actor as sender.
 * TickAIPlayer first honours forced jumps and snail-gate overrides, then handles close-range berry
 * fetching and delivery, and otherwise follows the stored path. Paths are lists of PathfinderNode
 * kept with the next step at the end. The controller pops from that end into currentDestinations
 * and asks the Pathfinder for a new path when the entity falls off its route. All per-entity state
 * lives in Blackboard arrays indexed by entity.inputID, so the controller itself holds only its
 * two references.
 */
using GameLogic;
using GameLogic.ServerCommands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GameLogic.Utility;
using GameLogic.Math;

namespace GameLogic.zzzAIOld
{
    /// <summary>
    /// Keeps no per-entity state of its own; each read and write goes through blackboard slots
    /// keyed by inputID.
    /// </summary>
    class MovementController
    {
        /// <summary>
        /// Used only to rebuild paths and to look up ground nodes by index when a jump node needs a
        /// detour.
        /// </summary>
        Pathfinder pathfinder;
        Blackboard blackboard;

        public MovementController(Blackboard blackboard, Pathfinder pathfinder)
        {
            this.blackboard = blackboard;
            this.pathfinder = pathfinder;
        }

        /// <summary>
        /// Runs for one AI entity per simulation tick and sends at most one input command; each
        /// early return ends the tick right after its command is sent. When the path-advance step
        /// yields a null destination, no command is sent at all.
        /// </summary>
        public void TickAIPlayer(Game game, float dT, Entity entity)
        {
            var state = blackboard.CurrentState(entity);
            // A forced jump overrides everything: action plus a step in the facing direction. The
            // flag is only read here; this method does not reset it.
            if(this.blackboard.forcedEntityJumps[entity.inputID])
            {
                InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);
                inputCommand.action = true;
                if (entity.facingRight)
                {
                    inputCommand.right = true;
                }
                else
                {
                    inputCommand.left = true;
                }

                ProcessInputCommand(game, inputCommand);

                this.blackboard.ClearPath(entity.inputID);

                return;
            }

            //never override movement if this is the case
            //see :CheckRemoteSnailAI
            if((state == State.RideSnail || state == State.BlockSnail) &&
                blackboard.CurrentSnailState(entity) != SnailState.None)
            {
                this.HandleSnailOverride(game, dT, entity);
                return;
            }

            PathfinderNode currentDestination = blackboard.currentDestinations[entity.inputID];
            if(currentDestination == null)
            {
                currentDestination = UpdateCurrentDestination(entity);
                // If at least one node remains after the pop, the entity may already be past the
                // new destination. With destination x=5, entity x=6 and next x=8, the entity lies
                // between them, so that destination is skipped and the next node popped. A node
                // remaining after the pop also means the pop itself returned a non-null node.
                if(blackboard.paths[entity.inputID]?.Count >= 1)
                {
                    PathfinderNode next = this.NextAIDestination(entity);
                    if(
                        (currentDestination.pos.x > entity.pos.x && entity.pos.x > next.pos.x) ||
                        (currentDestination.pos.x < entity.pos.x && entity.pos.x < next.pos.x)
                      )
                    {
                        currentDestination = UpdateCurrentDestination(entity);
                    }
                }
            }

            // The goal entity is only used by the two berry states below.
            Entity currentDestinationEntity = game.gameState.GetEntityByEntityID(blackboard.currentGoalEntity[entity.inputID]);
            switch (blackboard.currentState[entity.inputID])
            {
                case State.FetchBerryFromStack:
                    // A stack is approached directly only when its rotation is non-zero and it is
                    // within a squared distance of 10 (about 3.16 units). Then the entity steers
                    // at it. If grounded with the stack at or above its feet, it presses action
                    // only when the traced arc would reach the stack's collider.
                    if(currentDestinationEntity.rotationInRadians != 0)
                    {
                        float distanceSq = (currentDestinationEntity.pos - entity.pos).squareMagnitude;
                        if(distanceSq <= 10f)
                        {
                            InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);
                            if(entity.isGrounded && currentDestinationEntity.pos.y >= entity.pos.y)
                            {
                                Vector2 intersection = Vector2.zero;
                                // The quadratic is chosen by facing: jumpQuadratic when facing
                                // right, its translated form otherwise.
                                SimulationUtility.Quadratic dragonJumpQuad = entity.facingRight ? RunnerBrain.jumpQuadratic : RunnerBrain.jumpQuadraticTranslated;
                                bool canHitCorrectly = SimulationUtility.Trace(entity.colliderCenter, entity.dim,
                                    currentDestinationEntity.colliderCenter, currentDestinationEntity.dim,
                                    dragonJumpQuad, ref intersection, this.blackboard.simulationMemory);
                                if (canHitCorrectly)
                                {
                                    inputCommand.action = true;
                                }
                            }

                            // Equal x steers right here, whereas the path-following steering below
                            // treats a tie as left.
                            if (currentDestinationEntity.pos.x >= entity.pos.x)
                            {
                                inputCommand.right = true;
                            }
                            else
                            {
                                inputCommand.left = true;
                            }
                            
                            ProcessInputCommand(game, inputCommand);

                            return;
                        }
                    }
                    break;

                case State.DeliverBerry:
                    {
                        float distanceSq = (currentDestinationEntity.pos - entity.pos).squareMagnitude;
                        // Delivery takes over only within a squared distance of 15 (about 3.87
                        // units) and only when the target is higher than the entity; otherwise the
                        // path is followed as usual.
                        if (distanceSq <= 15f && currentDestinationEntity.pos.y > entity.pos.y)
                        {
                            InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);
                            if (entity.isGrounded)
                            {
                                var yDif = System.Math.Abs(currentDestinationEntity.pos.y - entity.pos.y);
                                var xDif = System.Math.Abs(currentDestinationEntity.pos.x - entity.pos.x);

                                // Grounded with the target nearly overhead (x within 0.75): press
                                // action if it is at least 0.9 higher, otherwise walk toward it.
                                // For example, xDif 0.5 and yDif 1.2 presses action, while xDif
                                // 0.5 and yDif 0.6 walks.
                                if (xDif < 0.75)
                                {
                                    if (yDif >= 0.9)
                                    {
                                        inputCommand.action = true;
                                    }
                                    else
                                    {
                                        if (currentDestinationEntity.pos.x >= entity.pos.x)
                                        {
                                            inputCommand.right = true;
                                        }
                                        else
                                        {
                                            inputCommand.left = true;
                                        }
                                    }
                                }
                                // have to go towards the target and hope to jump at it
                                else
                                {
                                    if (currentDestinationEntity.pos.x >= entity.pos.x)
                                    {
                                        inputCommand.right = true;
                                    }
                                    else
                                    {
                                        inputCommand.left = true;
                                    }
                                }
                            }
                            else if (entity.dP.y > 0)//we Are going up, but where?
                            {
                                // The outer test already put the target above, so every rising
                                // airborne frame sets action. A falling airborne frame sends a
                                // command with no flags.
                                if (currentDestinationEntity.pos.y > entity.pos.y)
                                {
                                    inputCommand.action = true;
                                }
                            }
                            
                            ProcessInputCommand(game, inputCommand);

                            return;
                        }
                        break;
                    }
                // Snail states reach here only when the snail state is None, so they fall through
                // to ordinary path following.
                case State.RideSnail:
                    break;
                case State.BlockSnail:
                    break;
                // Other states go straight on to the path-following command below.
                default:
                    {
                        break;
                    }
            }

            // Neighbours are taken before advancing so the advance checks can see the node after
            // the current one and the node it was reached from.
            PathfinderNode nextDestination = this.NextAIDestination(entity);
            PathfinderNode prevDestination = this.PreviousAIDestination(currentDestination);


            // With no destination or no graph node, a command carrying only timing fields is still
            // sent and the tick ends.
            if(currentDestination == null || currentDestination.graphNode == null)
            {
                InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);
                ProcessInputCommand(game, inputCommand);
                return;
            }

            // Each check either keeps the destination, pops the next one, swaps in a detour node
            // or rebuilds the path, and writes any change to the blackboard itself. A null result
            // comes from a failed rebuild or a failed warp check.
            switch (currentDestination.type)
            {
                case GraphNode.Type.Ground:
                    currentDestination = this.CheckGroundNodeAdvance(entity, currentDestination);
                    break;

                case GraphNode.Type.Jump:
                    currentDestination = this.CheckJumpNodeAdvance(entity, currentDestination, nextDestination, prevDestination);
                    break;

                case GraphNode.Type.Drop:
                    currentDestination = this.CheckDropNodeAdvance(entity, currentDestination);
                    break;

                case GraphNode.Type.Warp:
                    currentDestination = this.CheckWarpNodeAdvance(entity, currentDestination, nextDestination);
                    break;

            }

            // A null destination here sends no command this tick.
            if(currentDestination != null)
            {
                // Recomputed because the advance may have popped or inserted nodes.
                nextDestination = this.NextAIDestination(entity);
                prevDestination = this.PreviousAIDestination(currentDestination);
                InputCommand inputCommand;
                switch (currentDestination.graphNode.type)
                {
                    case GraphNode.Type.Ground:
                        inputCommand = this.ProcessGroundNode(entity, currentDestination, prevDestination, nextDestination, game, dT);
                        break;

                    case GraphNode.Type.Jump:
                        inputCommand = this.ProcessJumpNode(entity, currentDestination, prevDestination, nextDestination, game, dT);
                        break;

                    case GraphNode.Type.Drop:
                        inputCommand = this.ProcessDropNode(entity, currentDestination, prevDestination, nextDestination, game, dT);
                        break;

                    case GraphNode.Type.Warp:
                        inputCommand = this.ProcessWarpNode(entity, currentDestination, prevDestination, nextDestination, game, dT);
                        break;

                    // Types outside the four handled ones get a command without direction or
                    // action.
                    default:
                        inputCommand = this.CreateInputCommand(game, dT, entity.inputID);
                        break;
                }

                ProcessInputCommand(game, inputCommand);
            }
        }

        /// <summary>
        /// Maps the snail gate state to one horizontal input. The correct side of the left gate and
        /// the wrong side of the right gate push left, the opposite pair push right, and any other
        /// state sends a command without direction.
        /// </summary>
        void HandleSnailOverride(Game game, float dT, Entity entity)
        {
            InputCommand inputCommand = this.CreateInputCommand(game, dT, entity.inputID);
            switch(this.blackboard.CurrentSnailState(entity))
            {
                case SnailState.LeftGateCorrectSide:
                case SnailState.RightGateIncorrectSide:
                    inputCommand.left = true;
                    break;
                case SnailState.LeftGateIncorrectSide:
                case SnailState.RightGateCorrectSide:
                    inputCommand.right = true;
                    break;
            }

            
            ProcessInputCommand(game, inputCommand);
        }

        /// <summary>
        /// The command has no direction or action flags; it carries the given delta time, and both
        /// its client and server ticks are set to the server actor's current simTick.
        /// </summary>
        InputCommand CreateInputCommand(Game game, float dT, int inputID)
        {
            InputCommand inputCommand = new InputCommand();
            inputCommand.deltaTime = dT;
            inputCommand.clientSimTick = game.GetServerActor().simTick;
            inputCommand.serverSimTick = inputCommand.clientSimTick;
            inputCommand.inputID = inputID;
            return inputCommand;
        }

        /// <summary>
        /// Sets the server actor's processingSimTick to the command's tick before the frame is
        /// processed. The command is then wrapped in a ClientInputFrame with simulateChildren on.
        /// </summary>
        void ProcessInputCommand(Game game, InputCommand inputCommand)
        {
            Actor c = game.GetServerActor();
            c.processingSimTick = inputCommand.clientSimTick;

            ClientInputFrame frame = new ClientInputFrame();
            frame.currentInputCommand = inputCommand;
            frame.simulateChildren = true;

            //Emulate fixed update.
            game.ProcessInputCommand(frame, game.GetServerActor());
        }

        /// <summary>
        /// Paths are stored goal-first, so the last element is the nearest step: with path [goal,
        /// B, A] the destination becomes A and the path shrinks to [goal, B]. An empty or null path
        /// clears the destination and returns null.
        /// </summary>
        PathfinderNode UpdateCurrentDestination(Entity entity)
        {
            List<PathfinderNode> currentPath = blackboard.paths[entity.inputID];
            if (currentPath != null && currentPath.Count > 0)
            {
                this.blackboard.currentDestinations[entity.inputID] = currentPath[currentPath.Count - 1];
                currentPath.RemoveAt(currentPath.Count - 1);
            }
            else
            {
                blackboard.paths[entity.inputID]?.Clear();
                blackboard.currentDestinations[entity.inputID] = null;
            }

            return blackboard.currentDestinations[entity.inputID];
        }

        /// <summary>
        /// Peeks at the node UpdateCurrentDestination would pop next, without removing it.
        /// </summary>
        PathfinderNode NextAIDestination(Entity entity)
        {
            List<PathfinderNode> currentPath = blackboard.paths[entity.inputID];
            if(currentPath != null && currentPath.Count > 0)
            {
                return currentPath[currentPath.Count - 1];
            }
            return null;
        }

        /// <summary>
        /// The previous node is the one the search reached this node from, or a detour node set by
        /// ReplaceNode.
        /// </summary>
        PathfinderNode PreviousAIDestination(PathfinderNode currentDestination)
        {
            PathfinderNode previous = null;
            if (currentDestination != null && currentDestination.cameFrom != null)
            {
                previous = currentDestination.cameFrom;
            }
            return previous;
        }

        /// <summary>
        /// Ground nodes advance once the entity has passed them in the direction of travel. Being
        /// below the node's height means the entity fell off, so the path is rebuilt from its
        /// current position.
        /// </summary>
        PathfinderNode CheckGroundNodeAdvance(Entity entity, PathfinderNode currentDestination)
        {
            PathfinderNode nextDestination = this.NextAIDestination(entity);
            PathfinderNode prevDestination = currentDestination.cameFrom;
            if (entity.pos.y < currentDestination.pos.y)
            {
                return this.RegeneratePathForGoal(entity);
            }
            else if (prevDestination != null && nextDestination != null && !prevDestination.graphNode.IsJumpNode)
            {
                // With next at x=14 and the node at x=10, a grounded entity at x=10.2 and not
                // below the node pops it. When this branch is taken but its test fails, the
                // facing-based test below is not tried.
                if (entity.isGrounded && entity.pos.y >= currentDestination.pos.y &&
                    ((nextDestination.pos.x >= currentDestination.pos.x && entity.pos.x > currentDestination.pos.x) ||
                    (nextDestination.pos.x <= currentDestination.pos.x && entity.pos.x < currentDestination.pos.x)))
                {
                    return UpdateCurrentDestination(entity);
                }
            }
            //Instead of using the previous node, just check if the entity is at the same height as the desitnation node.
            //This ends up making transitions more cleanly.
            else if (entity.pos.y > currentDestination.pos.y && ((entity.facingRight && entity.pos.x > currentDestination.pos.x) || (!entity.facingRight && entity.pos.x < currentDestination.pos.x)))
            {
                // Reached when a neighbour is missing or the previous node is a jump node. It
                // needs the entity strictly higher than the node and past it in its facing
                // direction.
                return UpdateCurrentDestination(entity);
            }

            return currentDestination;
        }

        /// <summary>
        /// Acts only when grounded; in the air the jump node is kept. A grounded entity less than 1
        /// unit from the next node's height, but not exactly level with it, counts as arrived and
        /// pops. A gap beyond the arc's maxY rebuilds the path. Otherwise the entity is routed to a
        /// ground node that feeds this jump.
        /// </summary>
        PathfinderNode CheckJumpNodeAdvance(Entity entity, PathfinderNode currentDestination, PathfinderNode nextDestination, PathfinderNode prevDestination)
        {
            if (entity.isGrounded)
            {
                var dy = System.Math.Abs(nextDestination.pos.y - entity.pos.y);
                if (dy < 1f && dy > 0f)
                {
                    return this.UpdateCurrentDestination(entity);
                }

                if (dy > RunnerBrain.jumpQuadratic.maxY)
                {
                    return this.RegeneratePathForGoal(entity);
                }

                GraphNode ground = null;
                // fromConnections index groundNodes. Candidates lie below the entity and at least
                // 0.5 away horizontally; the rightmost wins if the path continues right, else the
                // leftmost. Entity at (5,3) heading right with candidates (2,1), (7,1) and
                // (5.2,1): (5.2,1) is too close, and (7,1) beats (2,1).
                foreach (var index in currentDestination.graphNode.fromConnections)
                {
                    GraphNode current = this.pathfinder.groundNodes[index];
                    //ground node is lower
                    float dX = System.Math.Abs(entity.pos.x - current.pos.x);
                    if (current.pos.y < entity.pos.y && dX >= 0.5f)
                    {
                        if (ground == null)
                        {
                            ground = current;
                        } else if(nextDestination.pos.x > currentDestination.pos.x)
                        {
                            if(current.pos.x > ground.pos.x)
                            {
                                ground = current;
                            }
                        } else
                        {
                            if(current.pos.x < ground.pos.x)
                            {
                                ground = current;
                            }
                        }
                    }
                }

                if(ground != null)
                {
                    PathfinderNode node = this.ReplaceNode(entity, currentDestination, ground);
                    return node;
                }else
                {
                    // With a single feeder, that feeder's first ground connection becomes the
                    // detour without being tested against the entity's position.
                    if(currentDestination.graphNode.fromConnections.Count == 1)
                    {
                        var prev = this.pathfinder.groundNodes[currentDestination.graphNode.fromConnections[0]];
                        ground = this.pathfinder.groundNodes[prev.groundConnections[0]];
                        var node = this.ReplaceNode(entity, currentDestination, ground);
                        return node;
                    }
                    return this.RegeneratePathForGoal(entity);
                }
            }

            return currentDestination;
        }

        /// <summary>
        /// A drop node is done as soon as the entity is below its height.
        /// </summary>
        PathfinderNode CheckDropNodeAdvance(Entity entity, PathfinderNode currentDestination)
        {
            if (entity.pos.y < currentDestination.pos.y)
            {
                return this.UpdateCurrentDestination(entity);
            }
            return currentDestination;
        }

        /// <summary>
        /// Keeps the destination until the next node is at least as close as the current one, then
        /// pops twice. The first popped node must be a warp and the second must not, so the entity
        /// moves on to the first ordinary node after the warp pair. Any failed test rebuilds the
        /// path and returns null, so no command is sent this tick.
        /// </summary>
        PathfinderNode CheckWarpNodeAdvance(Entity entity, PathfinderNode currentDestination, PathfinderNode nextDestination)
        {
            if(currentDestination.IsWarpNode == false && nextDestination.IsWarpNode == false)
            {
                RegeneratePathForGoal(entity);
                return null;
            }
            float distanceToCurrent = (currentDestination.pos - entity.pos).squareMagnitude;
            float distanceToNext = (nextDestination.pos - entity.pos).squareMagnitude;
            if(distanceToNext <= distanceToCurrent)
            {
                currentDestination = UpdateCurrentDestination(entity);
                if(currentDestination.IsWarpNode == false)
                {
                    RegeneratePathForGoal(entity);
                    return null;
                }
                currentDestination = UpdateCurrentDestination(entity);
                if (currentDestination.IsWarpNode == true)
                {
                    RegeneratePathForGoal(entity);
                    return null;
                }
            }

            return currentDestination;
        }

        /// <summary>
        /// Steers toward the ground node, but between two jump nodes and within 1 unit of it steers
        /// toward the next jump instead. A tie in x steers left.
        /// </summary>
        InputCommand ProcessGroundNode(Entity entity, PathfinderNode currentDestination, PathfinderNode prevDestination, PathfinderNode nextDestination, Game game, float dT)
        {
            InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);
            float distance = (entity.pos - currentDestination.pos).magnitude;
            if (nextDestination != null && nextDestination.graphNode.IsJumpNode && prevDestination != null && prevDestination.graphNode.IsJumpNode && distance <= 1f)
            {
                if (nextDestination.pos.x > entity.pos.x)
                {
                    inputCommand.right = true;
                }
                else
                {
                    inputCommand.left = true;
                }
            }
            else
            {
                if (currentDestination.pos.x > entity.pos.x)
                {
                    inputCommand.right = true;
                }
                else
                {
                    inputCommand.left = true;
                }
            }
            return inputCommand;
        }


        /// <summary>
        /// After takeoff and while not falling, action stays pressed as long as the entity is no
        /// more than 1 above the next node or still at least 1 away horizontally. On the ground,
        /// action needs movement toward the next node at a horizontal speed of at least 3, plus
        /// either an arc that clears the height gap or a node within about 2.24 units.
        /// </summary>
        InputCommand ProcessJumpNode(Entity entity, PathfinderNode currentDestination, PathfinderNode prevDestination, PathfinderNode nextDestination, Game game, float dT)
        {
            InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);
            var destX = nextDestination != null ? System.Math.Abs(nextDestination.pos.x - entity.pos.x) : 0f;
            if (nextDestination != null && entity.didJump && entity.dP.y >= 0f)
            {
                if (entity.pos.y <= nextDestination.pos.y + 1f || destX >= 1f)
                {
                    inputCommand.action = true;
                }
            }
            else if (nextDestination != null && entity.isGrounded)
            {
                Vector2 posDif = nextDestination.pos - entity.pos;
                // The arc height at the horizontal gap plus a 0.5 margin must reach the vertical
                // gap: for a node 2 across and 1.2 up, CalcY(2) + 0.5 must be at least 1.2.
                float height = RunnerBrain.jumpQuadratic.CalcY(System.Math.Abs(posDif.x)) + 0.5f;

                bool hasCorrectVelocity = (entity.dP.x > 0f && entity.pos.x < nextDestination.pos.x) || (entity.dP.x < 0f && entity.pos.x > nextDestination.pos.x);


                if (((height >= posDif.y) && System.Math.Abs(entity.dP.x) >= 3f) && hasCorrectVelocity)
                    inputCommand.action = true;
                else if (hasCorrectVelocity && System.Math.Abs(entity.dP.x) >= 3f && (nextDestination.pos - entity.pos).squareMagnitude < 5) //sqrt5 .~ 2.24
                    inputCommand.action = true; // roughly far enough that we should be able to make it to the node, and we are going fast enough. Maybe redundant with a block above?
            }

            // On the ground, steer at the next node. Otherwise follow the direction from the jump
            // node to the next node, with no horizontal input when they share an x.
            if (nextDestination != null && entity.isGrounded)
            {
                if (nextDestination.pos.x > entity.pos.x)
                {
                    inputCommand.right = true;
                }
                else
                {
                    inputCommand.left = true;
                }
            }
            else
            {
                if (nextDestination == null || nextDestination.pos.x > currentDestination.pos.x)
                {
                    inputCommand.right = true;
                }
                else if (nextDestination == null || nextDestination.pos.x < currentDestination.pos.x)
                {
                    inputCommand.left = true;
                }
            }

            return inputCommand;
        }

        /// <summary>
        /// Steers toward the node after the drop, defaulting to left when there is none or on a
        /// tie.
        /// </summary>
        InputCommand ProcessDropNode(Entity entity, PathfinderNode currentDestination, PathfinderNode prevDestination, PathfinderNode nextDestination, Game game, float dT)
        {
            InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);
            if (nextDestination != null && nextDestination.pos.x > entity.pos.x)
            {
                inputCommand.right = true;
            }
            else
            {
                inputCommand.left = true;
            }
            return inputCommand;
        }

        /// <summary>
        /// Steers toward the warp node itself; a tie in x steers left.
        /// </summary>
        InputCommand ProcessWarpNode(Entity entity, PathfinderNode currentDestination, PathfinderNode prevDestination, PathfinderNode nextDestination, Game game, float dT)
        {
            InputCommand inputCommand = CreateInputCommand(game, dT, entity.inputID);

            if(currentDestination.pos.x > entity.pos.x)
            {
                inputCommand.right = true;
            }
            else
            {
                inputCommand.left = true;
            }

            return inputCommand;
        }

        /// <summary>
        /// path[0] is the final goal because paths are stored goal-first. The whole route is
        /// rebuilt from the entity's position to that goal into the same list, and its first step
        /// is popped. An empty or null path returns null and leaves the blackboard destination as
        /// it was.
        /// </summary>
        PathfinderNode RegeneratePathForGoal(Entity entity)
        {
            PathfinderNode current = null;
            var path = this.blackboard.paths[entity.inputID];
            if (path != null && path.Count > 0)
            {
                var destination = path[0];
                pathfinder.Find(entity.pos, destination.graphNode, this.blackboard.paths[entity.inputID]);
                current = UpdateCurrentDestination(entity);
            }
            return current;
        }

        /// <summary>
        /// Inserts a detour: a fresh node for the chosen ground node becomes the destination, and
        /// the jump node is pushed back onto the path end so it is popped again right after. Its
        /// cameFrom now points at the detour, which PreviousAIDestination then returns.
        /// </summary>
        PathfinderNode ReplaceNode(Entity entity, PathfinderNode currentDestination, GraphNode newDestination)
        {
            var path = this.blackboard.paths[entity.inputID];
            // The detour keeps the jump node's endNode and starts at cost 0.
            PathfinderNode node = new PathfinderNode(newDestination, currentDestination.endNode, 0f);
            currentDestination.cameFrom = node;
            path.Add(currentDestination);
            this.blackboard.currentDestinations[entity.inputID] = node;
            return node;
        }
    }
}
