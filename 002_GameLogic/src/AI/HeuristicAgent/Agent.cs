/*
 * Drives one AI-controlled entity by turning the target location recorded for it in
 * manager.targetLocations into a packed input integer each time GetAction is called. Real
 * decisions happen only once every maxActionUpdateTime calls, and the calls in between repeat the
 * previous direction, attack and dive. On a decision, UpdateNextTarget refreshes statistics, runs
 * the conditions for the entity's role and picks the run or fly graph. UpdatePath then follows or
 * rebuilds a waypoint list on that graph, and UpdateAttack tests opponents against per-weapon
 * ranges. Movement rules steer toward the first waypoint, with separate jump logic for grounded
 * and airborne cases, and the prev* fields carry the result into the next decision.
 */
using GameLogic.Math;
using System;
using GameLogic.Utility;

namespace GameLogic.AI.HeuristicAgent
{
    using Color = Team.Color;
    using Math = System.Math;

    /// <summary>
    /// Holds state across calls in three nested counters. The action counter ticks on every call,
    /// while the target and plan counters tick only on decision calls, so maxTargetUpdateTime and
    /// maxPlanUpdateTime count decisions, not calls.
    /// </summary>
    public class Agent : AgentInterface
    {
        /// <summary>
        /// When true, GetAction returns 0 at once without touching any other field, so timers and
        /// previous inputs stay frozen until it is cleared.
        /// </summary>
        public bool idle = false;
        /// <summary>
        /// Tolerance in world units. An offset smaller than this on an axis produces no input on
        /// that axis, and a waypoint closer than this counts as reached.
        /// </summary>
        public float epsilon = 0.2f;

        // previous direction
        public Vector2 nextPos;
        /// <summary>
        /// Direction chosen at the last decision. It is re-encoded unchanged on every call between
        /// decisions and is compared against to turn held inputs into separate presses.
        /// </summary>
        public Vector2 prevDirection;
        /// <summary>
        /// A change from false to true in attack, compared against this, starts the attackTimer
        /// hold.
        /// </summary>
        public bool prevAttack;
        /// <summary>
        /// A change from false to true in dive, compared against this, starts the diveTimer hold.
        /// </summary>
        public bool prevDive;
        /// <summary>
        /// Reference position at the last decision. A move of more than 5 units away from it forces
        /// a rebuild, and UpdatePath uses it to detect waypoints crossed since then.
        /// </summary>
        public Vector2 prevLoc;
        /// <summary>
        /// Value of entity.gateEnteredId stored at the end of each decision.
        /// </summary>
        public uint prevGate;

        /// <summary>
        /// Replaced by the entity argument on every GetAction call, so the helper methods always
        /// read the entity being controlled now.
        /// </summary>
        public Entity entity;
        /// <summary>
        /// Set by UpdateAttack on each decision. A runner turns it into an up press and clears it
        /// before the attack timer logic runs.
        /// </summary>
        public bool attack;

        /// <summary>
        /// Grounded state stored at the end of each decision.
        /// </summary>
        public bool wasGrounded;
        /// <summary>
        /// Set for a grounded runner whose raised next waypoint is more than 3.4 units away
        /// horizontally. It is cleared on every grounded decision, so only the airborne decisions
        /// that follow keep it, and there it turns off the special steering for uint.MaxValue
        /// nodes.
        /// </summary>
        public bool longJump;
        /// <summary>
        /// Number of airborne decisions with up held before up is released, cutting the jump short;
        /// the gap rules set it to 2.
        /// </summary>
        public int shortHopTimer;

        /// <summary>
        /// Decisions left during which attack is forced on; a rising edge of attack sets it to 10.
        /// </summary>
        public int attackTimer;
        /// <summary>
        /// Decisions left before a warrior or queen may press up again while airborne; it is
        /// reloaded from algorithmParam.flightTimer on each flap.
        /// </summary>
        public int flightTimer;
        /// <summary>
        /// Fixed per agent at construction and added to the attack ranges, so agents differ in how
        /// far away they start an attack.
        /// </summary>
        public double currentAttackDistanceNoise;

        /// <summary>
        /// Set by UpdateAttack or by the airborne queen descent rule, and held on by diveTimer.
        /// </summary>
        public bool dive;
        public int diveTimer;

        /// <summary>
        /// Horizontal input used while riding the snail: +1 for a red entity, -1 for any other
        /// color.
        /// </summary>
        public int correctSnailDirection;

        /// <summary>
        /// One condition set per role. Only the set for the entity's current role runs in
        /// UpdateNextTarget, so a role change switches which set plans.
        /// </summary>
        public RunnerConditions runnerConditions;
        public WarriorConditions warriorConditions;
        public QueenConditions queenConditions;

        /// <summary>
        /// Set in UpdateNextTarget: runGraph for runners, flyGraph for warriors and queens. It
        /// stays null until the first target update, and the zero starting target counter makes
        /// that update run before the first UpdatePath.
        /// </summary>
        public NavigationalGraph usedGraph;
        /// <summary>
        /// Distances and flags about the game, recomputed only when the target counter expires;
        /// FilterStatistics prunes them for runners.
        /// </summary>
        public Statistics stats;

        // path planning stuff
        public Plan currentPlan;
        /// <summary>
        /// Decisions left before the path is rebuilt; ForceNewPlan sets it to 0.
        /// </summary>
        public double currentPlanUpdateTime = 0;
        public double maxPlanUpdateTime = 0;

        /// <summary>
        /// Decisions between statistics refreshes. The current counter starts at 0, so the first
        /// decision refreshes at once.
        /// </summary>
        public double maxTargetUpdateTime = 0;
        public double currentTargetUpdateTime = 0;

        // action planning stuff
        public double currentActionUpdateTime = 0;
        /// <summary>
        /// Length of the decision interval in GetAction calls, read from
        /// algorithmParam.maxMacroActions.
        /// </summary>
        public double maxActionUpdateTime = 0;

        // cache graph node
        public GraphNode lastEdgeNode;

        /// <summary>
        /// Reused waypoint list: GetPath fills it on a rebuild and UpdatePath pops reached nodes
        /// from its front, so nodes[0] is always the current waypoint.
        /// </summary>
        public Path path = new Path();

        /// <summary>
        /// Reads the counter lengths from the global configuration and draws all per-agent
        /// randomness from manager.random: a first-decision delay of 5 to 24 calls, the three
        /// condition sets and the attack distance noise.
        /// </summary>
        public Agent(Game game, Entity entity, AIManager manager)
        {
            this.prevDirection = Vector2.zero;
            this.prevAttack = false;
            this.prevDive = false;
            this.prevLoc = Vector2.zero;

            this.entity = entity;
            maxTargetUpdateTime = Game.gameConfiguration.ai.algorithmParam.maxTargetUpdate;
            maxPlanUpdateTime = Game.gameConfiguration.ai.algorithmParam.maxPlanUpdate;
            maxActionUpdateTime = Game.gameConfiguration.ai.algorithmParam.maxMacroActions;

            // This way they roll the dice of moving one way or another, as the gate spawn offset can yield unfair starts
            currentActionUpdateTime = 5 + manager.random.Next(20);

            runnerConditions = new RunnerConditions(manager.random);
            warriorConditions = new WarriorConditions(manager.random);
            queenConditions = new QueenConditions(manager.random);

            this.stats = new Statistics();
            this.correctSnailDirection = this.entity.teamColor == Color.Red ? 1 : -1;

            this.attackTimer = 0;
            this.diveTimer = 0;

            var distanceNoise = game.gameState.inTutorial ? Game.gameConfiguration.ai.algorithmParam.tutorialAttackDistanceNoise : Game.gameConfiguration.ai.algorithmParam.defaultAttackDistanceNoise;
            // The noise is a random fraction in [0.5, 1) of the configured value. Example: a
            // configured 0.4 with NextDouble 0.5 gives 0.75 * 0.4 = 0.3 extra range.
            this.currentAttackDistanceNoise = (0.5 + 0.5 * manager.random.NextDouble()) * distanceNoise;
        }

        /// <summary>
        /// Swaps Red and Blue; any other color yields Color.None. The result indexes the opponent
        /// lists in UpdateAttack.
        /// </summary>
        internal Color GetOppositeTeamColor()
        {
            if (entity.teamColor == Color.Red)
                return Color.Blue;
            else if (entity.teamColor == Color.Blue)
                return Color.Red;
            else
                return Color.None;
        }

        /// <summary>
        /// Builds a "[Team: … - Type: … - ID: …]" label, naming anything that is neither a warrior
        /// nor a queen a Runner.
        /// </summary>
        private string GetIdentifier(Entity e)
        {
            return "[Team: " + e.teamColor + " - Type: " + (e.isWarrior ? "Warrior" : e.isQueen ? "Queen" : "Runner") +
                   " - ID: " + e.inputID + "]";
        }

        /// <summary>
        /// Called once per tick. It returns manager.DirectionToInteger of a direction whose x is
        /// -1, 0 or 1 and whose y is 0 or 1, together with the attack and dive flags, or 0 when
        /// idle.
        /// </summary>
        public Int32 GetAction(Game game, Entity entity, AIManager manager)
        {
            if (idle)
                return 0;
            var action = 0;

            var dir = Vector2.zero;

            this.entity = entity;

            // The reference point is the bottom centre of the collider: min.y, with x moved by
            // half the width. All waypoint offsets are measured from it.
            var pos = entity.colliderRect.min;
            pos.x += entity.colliderRect.width / 2.0f;

            Entity targetEntity;
            // Read before UpdateNextTarget runs below, so path planning on this call uses the
            // target entry as it stood at the start of the call.
            var target = this.GetTargetLocationPosition(manager, entity, pos, out targetEntity);

            // Distance the entity would cover at its current velocity over one decision interval
            // (dT per call times calls per decision). The airborne overshoot check uses it.
            var update = entity.dP * (float) (manager.dT * maxActionUpdateTime);

            // The counter does not tick while spawning, so the initial random delay only starts
            // once spawning ends.
            if (!entity.isSpawning)
                if (currentActionUpdateTime > 0)
                    currentActionUpdateTime--;
            // Between decisions the previous inputs are re-encoded unchanged, so each decision
            // holds for maxActionUpdateTime calls.
            if (entity.isSpawning || currentActionUpdateTime > 0)
            {
                dir = prevDirection;
                action = manager.DirectionToInteger(prevDirection, prevAttack, prevDive);
            }
            else
            {
                currentActionUpdateTime = maxActionUpdateTime;
                // A move of more than 5 units since the last decision means the stored path no
                // longer starts near the entity, so it is rebuilt.
                if ((prevLoc - pos).magnitude > 5)
                    ForceNewPlan();
                // Order matters: UpdateNextTarget sets usedGraph and refreshes stats, and both are
                // read by UpdatePath and UpdateAttack.
                UpdateNextTarget(manager, game);
                UpdatePath(usedGraph, pos, target, update, targetEntity);
                // Velocity is passed as the facing direction for the attack checks.
                UpdateAttack(game, pos, entity.dP);

                var nodes = path.nodes;

                // Counts decisions, not calls, because this branch runs only on decisions.
                if (flightTimer > 0)
                    // diff for warrior
                    flightTimer--;
                // contains target node as last node
                var tempDir = nextPos - pos;

                // The grounded branch resets dive and longJump first, so neither survives past a
                // landing.
                if (this.entity.isGrounded)
                {
                    dive = false;
                    longJump = false;
                    if (entity.isRunner)
                    {
                        // Gap rules for a runner whose next uint.MaxValue waypoint is above it.
                        // More than 4 across means a long jump; 3.4 to 4 across with a rise under
                        // 2.65 means a long jump plus a short hop; under 3 across with a rise
                        // under 2.65 means a short hop only. Example: an offset of (3.5, 2) gives
                        // longJump with shortHopTimer 2, while (3.2, 2) and (1, 3) set neither.
                        if (tempDir.y > epsilon && nodes.Count > 0 && nodes[0].entityID == uint.MaxValue)
                        {
                            if (Math.Abs(tempDir.x) > 4f)
                            {
                                longJump = true;
                            }
                            else if (Math.Abs(tempDir.x) > 3.4f && tempDir.y < 2.65f)
                            {
                                longJump = true;
                                shortHopTimer = 2;
                            }
                            else if (Math.Abs(tempDir.x) < 3f && tempDir.y < 2.65f)
                            {
                                shortHopTimer = 2;
                            }
                        }
                    }
                    // On the ground a long jump only runs toward the gap; dir.y stays 0 on this
                    // decision.
                    if (longJump)
                    {
                        dir.x = Math.Sign(tempDir.x);
                    }
                    else
                    {
                        if (entity.isRunner)
                        {
                            // Toward uint.MaxValue nodes the runner walks only when it is more
                            // than 1 unit off horizontally; other nodes use the epsilon deadband.
                            if (nodes.Count > 0 && nodes[0].entityID == uint.MaxValue)
                            {
                                if (Math.Abs(tempDir.x) > 1)
                                {
                                    dir.x = Math.Sign(tempDir.x);
                                }
                            }
                            else
                            {
                                if (Math.Abs(tempDir.x) > epsilon)
                                {
                                    dir.x = Math.Sign(tempDir.x);
                                }
                                    
                            }
                            // For a waypoint above with more waypoints after it, the runner jumps
                            // only when its velocity does not point away from the waypoint and it
                            // is either moving faster than 1 horizontally or within 1 unit of
                            // being beneath it. The final waypoint is jumped for unconditionally.
                            if (tempDir.y > epsilon)
                            {
                                if (nodes.Count > 1)
                                {
                                    var stuckInPlace = Math.Abs(tempDir.x) < 1.0f;
                                    if (Vector2.Dot(entity.dP, tempDir) >= 0 && (Math.Abs(entity.dP.x) > 1 || stuckInPlace))
                                    {
                                        dir.y = 1;
                                    }
                                }
                                else
                                {
                                    dir.y = 1;
                                }
                            }
                            else if (tempDir.y < -epsilon)
                            {
                                // A waypoint below also presses up, but only when it is a
                                // uint.MaxValue node.
                                if (nodes.Count > 0 && nodes[0].entityID == uint.MaxValue)
                                {
                                    dir.y = 1;
                                }
                            }
                            else if (Math.Abs(tempDir.x) > 3)
                            {
                                // A level waypoint more than 3 units away is jumped toward only
                                // when it is an edge node.
                                if (nodes.Count > 0 && nodes[0].edgeNode)
                                {
                                    dir.y = 1;
                                }
                            }
                            else if (targetEntity != null && targetEntity.entityType == Entity.EntityType.Snail)
                            {
                                // A snail target level with the runner and more than 2 units away
                                // also presses up.
                                if (Math.Abs(tempDir.x) > 2)
                                    dir.y = 1;
                            }
                        }
                        else
                        {
                            // Warriors and queens use plain deadband steering and press up
                            // whenever the waypoint is higher.
                            if (Math.Abs(tempDir.x) > epsilon)
                                dir.x = Math.Sign(tempDir.x);
                            if (tempDir.y > epsilon)
                            {
                                dir.y = 1;
                            }
                        }
                    }
                }
                else
                {
                    // Airborne steering toward uint.MaxValue nodes when no long jump is under way.
                    if (!longJump && nodes.Count > 0 && nodes[0].entityID == uint.MaxValue)
                    {
                        // && binds tighter than ||, so the entity steers when more than 0.75 off
                        // horizontally, or when it is falling and within 0.5 vertically.
                        if (Math.Abs(tempDir.x) > 0.75f || entity.dP.y < 0 && Math.Abs(tempDir.y) < 0.5f)
                        {
                            dir.x = Math.Sign(tempDir.x);
                        }
                        else
                        {
                            // Close to its final waypoint a runner brakes. Moving toward it faster
                            // than 4, it presses away; moving away, it presses toward it;
                            // otherwise it gives no horizontal input.
                            if (entity.isRunner && nodes.Count == 1)
                            {
                                if (Math.Sign(entity.dP.x) == Math.Sign(tempDir.x))
                                {
                                    if (Math.Abs(entity.dP.x) > 4)
                                    {
                                        dir.x = -Math.Sign(tempDir.x);
                                    }
                                }
                                else
                                {
                                    dir.x = Math.Sign(tempDir.x);
                                }
                            }
                        }
                    }
                    else if (Math.Abs(tempDir.x) > epsilon)
                    {
                        dir.x = Math.Sign(tempDir.x);
                    }
                    // While a waypoint is above, an airborne runner keeps holding up, and warriors
                    // and queens flap.
                    if (tempDir.y > epsilon)
                    {
                        if (entity.isRunner)
                        {
                            dir.y = 1;
                        }
                        else
                        {
                            // A flap needs flightTimer at 0 and no up press on the previous
                            // decision, and each flap reloads the timer, so flaps are separate
                            // presses spaced by the configured timer.
                            if (flightTimer == 0)
                            {
                                if (!(prevDirection.y == 1))
                                {
                                    dir.y = 1;
                                    flightTimer = Game.gameConfiguration.ai.algorithmParam.flightTimer;
                                }
                            }
                            // If the predicted move would carry the entity past nextPos.x,
                            // horizontal input is dropped. Example: pos.x 10, nextPos.x 11 and
                            // update.x 1.5 give signs 1 and -1, so dir.x becomes 0.
                            if (Math.Sign(nextPos.x - pos.x) != Math.Sign(nextPos.x - pos.x - update.x))
                            {
                                dir.x = 0;
                            }
                        }
                    }
                    else if (entity.isQueen && tempDir.y < -2 && Math.Abs(tempDir.x) < 1)
                    {
                        // A queen within 1 unit horizontally of a waypoint more than 2 below dives
                        // toward it.
                        dive = true;
                    }
                }

                // These runner rules run last and override the movement choices above.
                if (entity.isRunner)
                {
                    // A runner attacks by pressing up, and the flag is cleared so the attack timer
                    // below is not started by it.
                    if (attack)
                    {
                        attack = false;
                        dir.y = 1;
                    }
                    // On the ground, up chosen on two decisions in a row is dropped on the second,
                    // so each jump starts from a fresh press.
                    if (entity.isGrounded)
                    {
                        // so the dude is not stuck whenever he is on a platform
                        if (prevDirection.y == 1 && dir.y == 1)
                        {
                            dir.y = 0;
                        }
                    }
                    else
                    {
                        // keeps him in the air
                        if (prevDirection.y == 1)
                        {
                            dir.y = 1;
                        }
                        // Each airborne decision with up held counts shortHopTimer down, and when
                        // it reaches 0 up is released. With the timer at 2, up is released on the
                        // second such decision.
                        if (dir.y == 1)
                        {
                            if (shortHopTimer > 0)
                            {
                                shortHopTimer--;
                                if (shortHopTimer == 0)
                                {
                                    dir.y = 0;
                                }
                            }
                        }
                    }
                    // While riding the snail the runner never jumps and pushes in its team's snail
                    // direction.
                    if (entity.isRidingSnail)
                    {
                        dir.y = 0;
                        // let him ride in the direction of the snail
                        dir.x = correctSnailDirection;
                    }
                    // While transforming, horizontal input alternates between -1 and 0 on each
                    // decision, with no jump and no attack.
                    if (entity.IsTransforming())
                    {
                        dir.y = 0;
                        if (prevDirection.x == -1)
                        {
                            dir.x = 0;
                        }
                        else
                        {
                            dir.x = -1;
                        }
                        attack = false;
                    }
                }

                // A rising edge sets the timer to 10, and the decrement below lowers it to 9 at
                // once, so attack stays on for 10 decisions.
                if (attack && !prevAttack)
                {
                    attackTimer = 10;
                }
                if (attackTimer > 0)
                {
                    attackTimer--;
                    attack = true;
                }

                // The dive flag is held on for 10 decisions the same way.
                if (dive && !prevDive)
                {
                    diveTimer = 10;
                }
                if (diveTimer > 0)
                {
                    diveTimer--;
                    dive = true;
                }
                // Encodes the final inputs; the lines that follow store them for repetition and
                // edge detection.
                action = manager.DirectionToInteger(dir, attack, dive);

                prevDirection = dir;
                prevDive = dive;
                prevAttack = attack;
                prevLoc = pos;
                prevGate = entity.gateEnteredId;
                wasGrounded = entity.isGrounded;
            }
            return action;
        }

        /// <summary>
        /// For each teammate's target entry other than this entity's own, removes the targeted
        /// entity from this team's warrior-transform, cherry and base distance lists, leaving only
        /// entities no teammate targets. The i-- after each RemoveAt makes the loop recheck the
        /// shifted element instead of skipping it.
        /// </summary>
        private void FilterStatistics(AIManager manager, Entity entity, Statistics stats)
        {
            foreach (var kv in manager.targetLocations[this.entity.teamColor])
            {
                if (entity.inputID == kv.Key)
                    continue;
                for (var i = 0; i < stats.distanceToWarriorTransform[this.entity.teamColor].Count; i++)
                {
                    var e = stats.distanceToWarriorTransform[this.entity.teamColor][i].entity;
                    if (kv.Value.EqualToEntity(e.id))
                    {
                        stats.distanceToWarriorTransform[this.entity.teamColor].RemoveAt(i);
                        i--;
                    }
                }
                // If nobody rides the snail yet and a teammate targets it, this team is marked as
                // riding in these statistics.
                if (!stats.isRidingSnail[Color.Red] && !stats.isRidingSnail[Color.Blue])
                {
                    var e = stats.distanceToSnail[this.entity.teamColor];
                    if (e.entity != null && kv.Value.EqualToEntity(e.entity.id))
                    {
                        stats.isRidingSnail[this.entity.teamColor] = true;
                    }
                }
                for (var i = 0; i < stats.distanceToCherry[this.entity.teamColor].Count; i++)
                {
                    var e = stats.distanceToCherry[this.entity.teamColor][i].entity;
                    if (kv.Value.EqualToEntity(e.id))
                    {
                        stats.distanceToCherry[this.entity.teamColor].RemoveAt(i);
                        i--;
                    }
                }
                for (var i = 0; i < stats.distanceToBase[this.entity.teamColor].Count; i++)
                {
                    var e = stats.distanceToBase[this.entity.teamColor][i].entity;
                    if (kv.Value.EqualToEntity(e.id))
                    {
                        stats.distanceToBase[this.entity.teamColor].RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored position and entity when the team map has a valid entry for this
        /// inputID. Otherwise it returns the current location with a null entity, so the agent
        /// plans a path to where it already stands.
        /// </summary>
        private Vector2 GetTargetLocationPosition(AIManager manager, Entity entity, Vector2 currentLocation,
            out Entity targetEntity)
        {
            NumberEntity targetLocation;
            var target = currentLocation;
            targetEntity = null;
            if (manager.targetLocations[entity.teamColor].TryGetValue(entity.inputID, out targetLocation))
                if (targetLocation.valid)
                {
                    target = targetLocation.pos;
                    targetEntity = targetLocation.entity;
                }
            return target;
        }

        /// <summary>
        /// The counter ticks once per decision. On expiry it reloads, recomputes stats and runs the
        /// conditions for each role flag the entity has, with each role also choosing usedGraph.
        /// </summary>
        private void UpdateNextTarget(AIManager manager, Game game)
        {
            if (currentTargetUpdateTime > 0)
            {
                currentTargetUpdateTime--;
            }
            else
            {
                currentTargetUpdateTime = maxTargetUpdateTime;
                stats.CalculateStatistics(game, entity);
                if (entity.isRunner)
                {
                    FilterStatistics(manager, entity, stats);
                    runnerConditions.PlanAhead(game, stats, entity, manager);
                    this.usedGraph = manager.runGraph;
                }
                if (entity.isWarrior)
                {
                    warriorConditions.PlanAhead(game, stats, entity, manager);
                    this.usedGraph = manager.flyGraph;
                }
                if (entity.isQueen)
                {
                    queenConditions.PlanAhead(game, stats, entity, manager);
                    this.usedGraph = manager.flyGraph;
                }
            }
        }

        /// <summary>
        /// Calculates a new path once, once
        /// </summary>
        /// <param name="currentPos">The position that should be at the beginning of the path</param>
        /// <param name="target">The position that should be at the end of the path</param>
        /// <param name="targetEntity">
        /// Whether the final position is a distinct entity (the main difference is that an additional node is inserted with the position of the final position, thus creating a path which goes to the towards the final entity)
        /// </param>
        private void UpdatePath(NavigationalGraph graph, Vector2 currentPos, Vector2 target, Vector2 update,
            Entity targetEntity)
        {
            // While the plan counter is still positive, or while a runner is airborne, the
            // existing path is followed instead of rebuilt, so a runner never gets a new path in
            // mid-air.
            if (currentPlanUpdateTime > 0)
            {
                currentPlanUpdateTime--;
            }
            if (currentPlanUpdateTime > 0 || entity.isRunner && !entity.isGrounded)
            {
                // Pops reached waypoints from the front. node is always nodes[0], and the i--
                // after a removal brings i back so that nextNode stays nodes[1]; the loop stops at
                // the first waypoint not reached.
                for (var i = 0; i < path.nodes.Count; i++)
                {
                    
                    var node = path.nodes[0];
                    GraphNode nextNode = null;
                    var loc = node.location;
                    var dist = loc - currentPos;
                    var d = dist.magnitude;
                    if (i + 1 < path.nodes.Count)
                    {
                        nextNode = path.nodes[i + 1];
                    }
                    var reachedNode = false;
                    if (entity.isRunner)
                    {
                        // For an airborne runner between two non-uint.MaxValue nodes that are not
                        // both edge nodes, the node counts as reached once the next segment is
                        // level and the runner is past the node along it, shown by a negative dot
                        // product.
                        if (nextNode != null && node.entityID != uint.MaxValue && nextNode.entityID != uint.MaxValue &&
                            !(node.edgeNode && nextNode.edgeNode) && !entity.isGrounded)
                        {
                            var destDir = nextNode.location - loc;
                            if (Math.Abs(destDir.y) < epsilon && Vector2.Dot(destDir, dist) < 0)
                            {
                                reachedNode = true;
                            }
                        }
                        else
                        {
                            // A grounded runner reaches a node within epsilon, or, for a
                            // non-uint.MaxValue node, when the node's side in x differs between
                            // prevLoc and now. An airborne runner that ends up here pops nothing.
                            if (entity.isGrounded)
                            {
                                reachedNode = d < epsilon ||
                                         node.entityID != uint.MaxValue &&
                                         !(Math.Sign(loc.x - currentPos.x) == Math.Sign(loc.x - prevLoc.x));
                            }
                        }
                    }
                    else
                    {
                        // Warriors and queens reach a node within epsilon, or when it lies between
                        // prevLoc and now. Example: prevLoc at x 4, now at x 6 and a node at x 5
                        // at the same height give (-1)(1) < 0, so the node is popped.
                        reachedNode = d < epsilon || Vector2.Dot(node.location - currentPos, node.location - prevLoc) < 0;
                    }
                    if (reachedNode)
                    {
                        path.nodes.RemoveAt(0);
                        i--;
                    }
                    else
                    {
                        break;
                    }
                }
                // An emptied path parks nextPos on the entity and forces a rebuild on the next
                // decision.
                if (path.nodes.Count > 0)
                    nextPos = path.nodes[0].location;
                else
                {
                    nextPos = currentPos;
                    ForceNewPlan();
                }
            }
            else
            {
                // Rebuild: the counter is reset and GetPath refills path from currentPos to target
                // on the given graph.
                currentPlanUpdateTime = maxPlanUpdateTime;

                graph.GetPath(path, currentPos, target);
                // Without a target entity, a final node at the exact target position is appended.
                if (targetEntity == null)
                {
                    // let me added another node, indicating that the target should be reached, but with no entity
                    var targetNode = new GraphNode(target, 0, true);
                    path.nodes.Add(targetNode);
                }
                else
                {
                    switch (targetEntity.entityType)
                    {
                        // For a snail the trailing node is dropped when the last two nodes are
                        // both edge nodes, and no target node is appended.
                        case Entity.EntityType.Snail:
                            var count = path.nodes.Count;
                            if (count >= 2)
                            {
                                if (path.nodes[count - 1].edgeNode && path.nodes[count - 2].edgeNode)
                                {
                                    path.nodes.RemoveAt(count - 1);
                                }
                            }
                            break;
                        // These types get a final node at the target position; entity types not
                        // listed keep the path exactly as GetPath built it.
                        case Entity.EntityType.BerryDeposit:
                        case Entity.EntityType.BerryStack:
                        case Entity.EntityType.Runner:
                        case Entity.EntityType.Berry:
                        case Entity.EntityType.TransformGate:
                            // let me added another node, indicating that the target should be reached, but with no entity
                            var targetNode = new GraphNode(target, 0, true);
                            path.nodes.Add(targetNode);
                            break;
                    }
                }

                // The first node stands for the starting position and is dropped. Example: [a, b]
                // plus an appended target t becomes [b, t], with nextPos b. With one node or none,
                // the entity heads straight for the target and the target is re-chosen on the next
                // decision.
                if (path.nodes.Count > 1)
                {
                    path.nodes.RemoveAt(0);
                    nextPos = path.nodes[0].location;
                }
                else
                {
                    nextPos = target;
                    this.currentTargetUpdateTime = 0;
                }
            }
        }

        /// <summary>
        /// Clears attack and dive, then tests the opposing queen, then the first listed opposing
        /// warrior, then the first listed runner against the weapon's ranges from the tutorial or
        /// default parameters. The first hit sets a flag and returns. dir is velocity, so with zero
        /// horizontal speed Math.Sign gives 0, and a facing check then passes only for a target at
        /// the same x.
        /// </summary>
        private void UpdateAttack(Game game, Vector2 pos, Vector2 dir)
        {
            attack = false;
            dive = false;
            var runners = stats.distanceToRunner[this.GetOppositeTeamColor()];
            var warriors = stats.distanceToWarrior[this.GetOppositeTeamColor()];
            var queen = stats.distanceToQueen[this.GetOppositeTeamColor()];

            var attackDistanceConfig = game.gameState.inTutorial ? Game.gameConfiguration.ai.tutorialAttackParams : Game.gameConfiguration.ai.defaultAttackParams;
            // Sword: the target must lie inside a box of half-height offset.y and half-width
            // offset.x plus noise, on the side the entity is moving toward.
            if (entity.mainAttackType == Attack.Type.Sword)
            {
                var param = attackDistanceConfig.sword;
                var offsetQ = param.queen;
                var offsetW = param.warrior;
                var offsetR = param.runner;
                var loc = Vector2.zero;
                if (queen.entity != null)
                {
                    loc = queen.pos;
                    if (Math.Abs(pos.y - loc.y) < offsetQ.y && Math.Abs(pos.x - loc.x) < offsetQ.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (warriors.Count > 0)
                {
                    loc = warriors[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetW.y && Math.Abs(pos.x - loc.x) < offsetW.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (runners.Count > 0)
                {
                    loc = runners[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetR.y && Math.Abs(pos.x - loc.x) < offsetR.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
            }
            // Lance uses the same box-and-facing test as the sword, with its own offsets.
            if (entity.mainAttackType == Attack.Type.Lance)
            {
                var param = attackDistanceConfig.lance;
                var offsetQ = param.queen;
                var offsetW = param.warrior;
                var offsetR = param.runner;
                var loc = Vector2.zero;
                if (queen.entity != null)
                {
                    loc = queen.pos;
                    if (Math.Abs(pos.y - loc.y) < offsetQ.y && Math.Abs(pos.x - loc.x) < offsetQ.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (warriors.Count > 0)
                {
                    loc = warriors[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetW.y && Math.Abs(pos.x - loc.x) < offsetW.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (runners.Count > 0)
                {
                    loc = runners[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetR.y && Math.Abs(pos.x - loc.x) < offsetR.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
            }
            // Morning star: the noise widens both axes and there is no facing check.
            if (entity.mainAttackType == Attack.Type.MorningStar)
            {
                var param = attackDistanceConfig.morningStar;
                var offsetQ = param.queen;
                var offsetW = param.warrior;
                var offsetR = param.runner;
                var loc = Vector2.zero;
                if (queen.entity != null)
                {
                    loc = queen.pos;
                    if (queen.entity != null && Math.Abs(pos.y - loc.y) < offsetQ.y + currentAttackDistanceNoise && Math.Abs(pos.x - loc.x) < offsetQ.x + currentAttackDistanceNoise)
                    {
                        attack = true;
                        return;
                    }
                }
                if (warriors.Count > 0)
                {
                    loc = warriors[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetW.y + currentAttackDistanceNoise && Math.Abs(pos.x - loc.x) < offsetW.x + currentAttackDistanceNoise)
                    {
                        attack = true;
                        return;
                    }
                }
                if (runners.Count > 0)
                {
                    loc = runners[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetR.y + currentAttackDistanceNoise && Math.Abs(pos.x - loc.x) < offsetR.x + currentAttackDistanceNoise)
                    {
                        attack = true;
                        return;
                    }
                }
            }
            // Laser: only vertical alignment and facing are tested; horizontal distance is
            // ignored.
            if (entity.mainAttackType == Attack.Type.Laser)
            {
                var param = attackDistanceConfig.laser;
                var offsetQ = param.queen;
                var offsetW = param.warrior;
                var offsetR = param.runner;
                var loc = Vector2.zero;
                if (queen.entity != null)
                {
                    loc = queen.pos;
                    if (Math.Abs(pos.y - loc.y) < offsetQ.y && Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (warriors.Count > 0)
                {
                    loc = warriors[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetW.y && Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (runners.Count > 0)
                {
                    loc = runners[0].pos;
                    if (Math.Abs(pos.y - loc.y) < offsetR.y && Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
            }
            // Queen sword: for each target a dive is tried before the sword. A dive needs the
            // target more than 1 below, less than dive.y below (noise added for warriors and
            // runners, not for the queen) and within dive.x horizontally.
            if (entity.mainAttackType == Attack.Type.QueenSword)
            {
                var paramSword = attackDistanceConfig.queenSword;
                var swordQ = paramSword.queen;
                var swordW = paramSword.warrior;
                var swordR = paramSword.runner;
                var paramDive = attackDistanceConfig.queenDive;
                var diveQ = paramDive.queen;
                var diveW = paramDive.warrior;
                var diveR = paramDive.runner;
                var loc = Vector2.zero;
                if (queen.entity != null)
                {
                    loc = queen.pos;
                    if (pos.y - loc.y > 1 && pos.y - loc.y < diveQ.y && Math.Abs(pos.x - loc.x) < diveQ.x)
                    {
                        dive = true;
                        return;
                    }
                    if (Math.Abs(pos.y - loc.y) < swordQ.y && Math.Abs(pos.x - loc.x) < swordQ.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (warriors.Count > 0)
                {
                    loc = warriors[0].pos;
                    if (pos.y - loc.y > 1 && pos.y - loc.y < diveW.y + currentAttackDistanceNoise && Math.Abs(pos.x - loc.x) < diveW.x)
                    {
                        dive = true;
                        return;
                    }
                    if (Math.Abs(pos.y - loc.y) < swordW.y && Math.Abs(pos.x - loc.x) < swordW.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (runners.Count > 0)
                {
                    loc = runners[0].pos;
                    if (pos.y - loc.y > 1 && pos.y - loc.y < diveR.y + currentAttackDistanceNoise && Math.Abs(pos.x - loc.x) < diveR.x)
                    {
                        dive = true;
                        return;
                    }
                    if (Math.Abs(pos.y - loc.y) < swordR.y && Math.Abs(pos.x - loc.x) < swordR.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
            }
            // Berry throw: straight-line distance against offset.x plus noise, with a facing
            // check.
            if (entity.mainAttackType == Attack.Type.BerryThrow)
            {
                var param = attackDistanceConfig.berryThrow;
                var offsetQ = param.queen;
                var offsetW = param.warrior;
                var offsetR = param.runner;
                var loc = Vector2.zero;
                if (queen.entity != null)
                {
                    loc = queen.pos;
                    if ((pos - loc).magnitude < offsetQ.x + currentAttackDistanceNoise && Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (warriors.Count > 0)
                {
                    loc = warriors[0].pos;
                    if ((pos - loc).magnitude < offsetW.x + currentAttackDistanceNoise && Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
                if (runners.Count > 0)
                {
                    loc = runners[0].pos;
                    // Runners riding the snail are never targeted by a berry throw.
                    if (!runners[0].entity.isRidingSnail && (pos - loc).magnitude < offsetR.x + currentAttackDistanceNoise &&
                        Math.Sign(dir.x) == Math.Sign(loc.x - pos.x))
                    {
                        attack = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Zeroing the counter makes the next UpdatePath rebuild, except for an airborne runner,
        /// which waits until it is grounded.
        /// </summary>
        private void ForceNewPlan()
        {
            currentPlanUpdateTime = 0;
        }
    }

    /// <summary>
    /// Plan is the abstract concept
    /// </summary>
    public class Plan
    {
        /// <summary>
        /// What is the name of the plan, as an informative purpose when being executed.
        /// </summary>
        public string name;

        /// <summary>
        /// What one should execute when evaluating the plan for a given state.
        /// </summary>
        public EvaluateCondition check;

        /// <summary>
        /// A plan is always executed, and thus has no relevance for the need to be able to receive a return value.
        /// </summary>
        public ExecutePlan execute;

        /// <summary>
        /// Whether the plan is viable if the closest value is not valid.
        /// </summary>
        public bool isNear;

        /// <summary>
        /// Whether the plan is viable if not the closest entity is viable (e.g. mostly for path correction).
        /// </summary>
        public bool isOther;

        /// <summary>
        /// Create a conditional plan
        /// </summary>
        /// <param name="name"># of the name as an informal purpose</param>
        /// <param name="check">How to evaluate the plan</param>
        /// <param name="execute">How to execute the plan</param>
        /// <param name="isNear">Whether it has to be the closest entity</param>
        /// <param name="isOther">Whether it is viable even if another entity is near</param>
        public Plan(string name, EvaluateCondition check, ExecutePlan execute, bool isNear = false, bool isOther = false)
        {
            // Stores the name, delegates and flags as given; both flags default to false.
            this.name = name;
            this.check = check;
            this.execute = execute;
            this.isNear = isNear;
            this.isOther = isOther;
        }

        /// <summary>
        /// Performs a State-Condition Check for a Plan
        /// </summary>
        /// <returns>Whether the plan yielded a plausible outcome.</returns>
        public bool Check(Statistics stats, Entity entity, AIManager manager)
        {
            // Passes the plan itself, so one delegate can serve several plans and read each plan's
            // name and flags.
            return this.check(this, stats, entity, manager);
        }

        /// <summary>
        /// Executes the plan
        /// </summary>
        public void Execute(Statistics stats, Entity entity, AIManager manager)
        {
            // The execute delegate also receives the plan itself; it returns nothing.
            this.execute(this, stats, entity, manager);
        }
    }
}
