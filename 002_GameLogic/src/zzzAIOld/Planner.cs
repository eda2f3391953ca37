/*
 * Picks and steers goals for AI soldiers through a shared Blackboard, keyed by each entity's
 * inputID. Plan first rolls for a forced jump when a grounded opponent walking the other way is
 * ahead; if no jump is forced, it re-evaluates the goal and handles side-of-snail positioning.
 * SetAIGoal builds a weighted random choice among fetching a berry, delivering one, riding the
 * snail and blocking it. The weights come from blackboard thresholds on team berry count and on
 * the snail's distance from the gates. The chosen helper records the goal and state, and
 * SetAIDestination clears and refills that entity's path through the Pathfinder.
 */
using System;
using System.Collections.Generic;
using GameLogic.Math;
using System.Linq;
using GameLogic.Utility;

namespace GameLogic.zzzAIOld
{
    class Planner
    {
        /// <summary>
        /// Writes waypoints into the blackboard's per-inputID path lists.
        /// </summary>
        internal Pathfinder pathfinder;

        /// <summary>
        /// Shared per-entity state: paths, current and snail states, goal entity IDs, forced jumps
        /// and destinations.
        /// </summary>
        Blackboard blackboard;
        /// <summary>
        /// Used for goal choice, deposit and stack choice, and the 1-in-4 jump roll.
        /// </summary>
        System.Random random;

        internal Planner(Blackboard blackboard, Pathfinder pathfinder, System.Random random)
        {
            this.blackboard = blackboard;
            this.pathfinder = pathfinder;
            this.random = random;
        }

        internal void SetAIDestination(GameState gameState,Entity entity, Vector2 endPos)
        {
            // The path is cleared first so the new search does not append to old waypoints.
            blackboard.ClearPath(entity.inputID);
            pathfinder.Find(entity.pos, endPos, blackboard.paths[entity.inputID]);
        }

        /// <summary>
        /// Which target is searched depends on the current state, so the state must be set before
        /// this call. States other than the four handled ones leave the path cleared and empty.
        /// </summary>
        internal void SetAIDestination(GameState gameState,Entity entity, Entity goalEntity)
        {
            blackboard.ClearPath(entity.inputID);

            GraphNode depositNode = null;
            switch(blackboard.CurrentState(entity))
            {
                case State.FetchBerryFromStack:
                case State.RideSnail:
                case State.BlockSnail:
                    pathfinder.Find(entity.pos, goalEntity.pos, blackboard.paths[entity.inputID]);
                    break;

                case State.DeliverBerry:
                    // Delivery paths to the team's deposit graph node rather than to goalEntity's
                    // position.
                    depositNode = blackboard.berryDepositGraphNodes[entity.teamColor.Index()];
                    pathfinder.Find(entity.pos, depositNode, blackboard.paths[entity.inputID]); //set graph node of berry deposit spot
                    break;

            }
        }

        Entity DeliverBerry(Game game, Entity entity)
        {
            // Requires a non-empty open-deposit list; SetAIGoal offers DeliverBerry only when
            // TeamHasOpenBerryDepositSlots is true.
            int idx = random.Next(blackboard.openBerryDepositIDs[entity.teamColor.Index()].Count);
            uint targetID = blackboard.openBerryDepositIDs[entity.teamColor.Index()][idx];
            blackboard.SetCurrentState(entity, State.DeliverBerry);
            return GoToBerryDeposit(game, entity, targetID);
        }

        /// <summary>
        /// Records the deposit as the goal and returns its entity for path setup.
        /// </summary>
        Entity GoToBerryDeposit(Game game, Entity entity, uint targetID)
        {
            Entity berryDepositEntity = game.gameState.GetEntityByEntityID(targetID);

            blackboard.currentGoalEntity[entity.inputID] = targetID;

            return berryDepositEntity;
        }

        Entity FetchBerry(Game game, Entity entity)
        {
            // Requires at least one berry stack; SetAIGoal offers this state only when
            // berryStackIDs is non-empty.
            int idx = random.Next(blackboard.berryStackIDs.Count);
            uint targetID = blackboard.berryStackIDs[idx];
            Entity targetEntity = game.gameState.GetEntityByEntityID(targetID);

            blackboard.currentGoalEntity[entity.inputID] = targetID;
            blackboard.SetCurrentState(entity, State.FetchBerryFromStack);
            return targetEntity;
        }

        Entity RideSnail(Game game, Entity entity)
        {
            Entity snailEntity = game.gameState.GetEntityByEntityID(blackboard.snailID);
            blackboard.currentGoalEntity[entity.inputID] = snailEntity.id;
            blackboard.SetCurrentState(entity, State.RideSnail);
            // Snail state goes back to Path so CheckForSnailControlOverrides judges the side
            // afresh once on the platform.
            blackboard.SetSnailState(entity, SnailState.Path);
            return snailEntity;
        }

        Entity BlockSnail(Game game, Entity entity)
        {
            Entity snailEntity = game.gameState.GetEntityByEntityID(blackboard.snailID);
            blackboard.currentGoalEntity[entity.inputID] = snailEntity.id;
            blackboard.SetCurrentState(entity, State.BlockSnail);
            // Same reset as in RideSnail, for the blocking role.
            blackboard.SetSnailState(entity, SnailState.Path);
            return snailEntity;
        }

        /// <summary>
        /// Candidates depend on the current state. DeliverBerry can keep delivering and
        /// FetchBerryFromStack can keep fetching, each with snail options added. None chooses
        /// between fetching and delivering based on isHoldingBerry. RideSnail and BlockSnail add
        /// nothing here, so they end with the state set to None.
        /// </summary>
        internal void SetAIGoal(Game game, Entity entity)
        {
            Entity goalEntity = null;
            // A new weighted set is built on every call, so weights reflect the current berry
            // count and snail position.
            WeightedRandom<State> weightedRand = new WeightedRandom<State>(random);

            switch(blackboard.CurrentState(entity))
            {
                case State.DeliverBerry:
                    if(blackboard.enabledFeatures.economy && TeamHasOpenBerryDepositSlots(entity))
                    {
                        weightedRand.Add(State.DeliverBerry, EconWeight(game, entity, State.DeliverBerry));
                    }
                    AddSnailWeights(weightedRand, game, entity);
                    break;

                case State.FetchBerryFromStack:
                    if (blackboard.enabledFeatures.economy && blackboard.berryStackIDs.Count != 0)
                    {
                        weightedRand.Add(State.FetchBerryFromStack, EconWeight(game, entity, State.FetchBerryFromStack));
                    }
                    AddSnailWeights(weightedRand, game, entity);
                    break;


                case State.None:
                    if(!entity.isHoldingBerry)
                    {
                        if (blackboard.enabledFeatures.economy && blackboard.berryStackIDs.Count != 0)
                        {
                            weightedRand.Add(State.FetchBerryFromStack, EconWeight(game, entity, State.FetchBerryFromStack));
                        }
                        AddSnailWeights(weightedRand, game, entity);
                    }
                    else
                    {
                        if (blackboard.enabledFeatures.economy && TeamHasOpenBerryDepositSlots(entity))
                        {
                            weightedRand.Add(State.DeliverBerry, EconWeight(game, entity, State.DeliverBerry));
                        }
                        AddSnailWeights(weightedRand, game, entity);
                    }
                    break;
                default:
                    break;
            }

            // With no candidates goalEntity stays null and the state is reset to None below.
            if(weightedRand.HasValues())
            {
                // Only the four states added above can come out; the assert guards against any
                // other.
                State state = weightedRand.Random();
                switch(state)
                {
                    case State.FetchBerryFromStack:
                        goalEntity = FetchBerry(game, entity);
                        break;
                    case State.DeliverBerry:
                        goalEntity = DeliverBerry(game, entity);
                        break;
                    case State.RideSnail:
                        goalEntity = RideSnail(game, entity);
                        break;
                    case State.BlockSnail:
                        goalEntity = BlockSnail(game, entity);
                        break;

                    default:
                        Game.staticPlatform.Assert(false, "end of switch assert");
                        break;
                }
            }


            // A chosen goal gets a path; otherwise state None makes the next grounded
            // ReevaluateGoal call pick again.
            if (goalEntity != null)
            {
                SetAIDestination(game.gameState, entity, goalEntity);
            }
            else
            {
                blackboard.SetCurrentState(entity, State.None);
            }
        }

        /// <summary>
        /// Collision handling comes first: on a tick where a jump is forced, goal re-evaluation and
        /// snail overrides are skipped.
        /// </summary>
        public void Plan(Game game, float dT, Entity entity)
        {
            if(!CheckForCollision(game, dT, entity))
            {
                ReevaluateGoal(game, dT, entity);
                CheckForSnailControlOverrides(game, entity);
            }
        }

        void AddSnailWeights(WeightedRandom<State> weightedRand, Game game, Entity entity)
        {
            // SnailIsAvailable also checks the rideSnail flag, so the flag is tested twice.
            if (blackboard.enabledFeatures.rideSnail && SnailIsAvailable(game, entity))
            {
                weightedRand.Add(State.RideSnail, RideSnailWeight(game, entity));
            }
            if (blackboard.enabledFeatures.blockSnail && BlockSnailIsValid(game, entity))
            {
                weightedRand.Add(State.BlockSnail, BlockSnailWeight(game));
            }
        }

        /// <summary>
        /// Acts only while riding or blocking the snail and grounded. On the snail platform it
        /// tracks which side of the snail the entity is on. If the own gate is left of the other
        /// gate, the correct side is right of the snail; otherwise it is left. Off the platform, a
        /// missing destination re-paths to the snail.
        /// </summary>
        void CheckForSnailControlOverrides(Game game, Entity entity)
        {
            State currentState = blackboard.CurrentState(entity);
            if((currentState == State.RideSnail || currentState == State.BlockSnail) && entity.isGrounded)
            {
                Entity currentPlatform = GetCurrentPlatform(game, entity);
                if (currentPlatform != null && currentPlatform.id == blackboard.snailPlatformID)
                {
                    Entity snailEntity = game.gameState.GetEntityByEntityID(blackboard.snailID);
                    Rect ownSnailGateRect = blackboard.snailGateRects[entity.teamColor.Index()];
                    Rect otherSnailGateRect = blackboard.snailGateRects[entity.teamColor.OtherTeamIndex()];

                    // Hysteresis: leaving an incorrect side needs 0.5 more clearance than the
                    // first Path test. For example, with snail max.x 10 and entity min.x 10.3,
                    // Path becomes correct but an incorrect state stays incorrect until min.x
                    // exceeds 10.5.
                    float extraBufferDistance = 0.5f;

                    if (ownSnailGateRect.center.x < otherSnailGateRect.center.x)
                    {
                        switch (blackboard.CurrentSnailState(entity))
                        {
                            case SnailState.Path:
                                if (entity.colliderRect.min.x > snailEntity.colliderRect.max.x)
                                {
                                    blackboard.SetSnailState(entity, SnailState.LeftGateCorrectSide);
                                }
                                else
                                {
                                    blackboard.SetSnailState(entity, SnailState.LeftGateIncorrectSide);
                                }
                                break;
                            // Correct-side states persist until RideSnail or BlockSnail resets the
                            // state to Path.
                            case SnailState.LeftGateCorrectSide:
                                break;
                            case SnailState.LeftGateIncorrectSide:
                                if (entity.colliderRect.min.x - extraBufferDistance > snailEntity.colliderRect.max.x)
                                {
                                    blackboard.SetSnailState(entity, SnailState.LeftGateCorrectSide);
                                }
                                break;
                        }
                    }
                    else
                    {
                        switch (blackboard.CurrentSnailState(entity))
                        {
                            case SnailState.Path:
                                if (entity.colliderRect.max.x < snailEntity.colliderRect.min.x)
                                {
                                    blackboard.SetSnailState(entity, SnailState.RightGateCorrectSide);
                                }
                                else
                                {
                                    blackboard.SetSnailState(entity, SnailState.RightGateIncorrectSide);
                                }
                                break;
                            case SnailState.RightGateCorrectSide:
                                break;
                            case SnailState.RightGateIncorrectSide:
                                if (entity.colliderRect.max.x + extraBufferDistance < snailEntity.colliderRect.min.x)
                                {
                                    blackboard.SetSnailState(entity, SnailState.RightGateCorrectSide);
                                }
                                break;
                        }
                    }
                }
                // Recalculate path to new point
                else
                {
                    // Off the platform, only a null destination triggers a new path, so a path
                    // still being followed is kept.
                    global::PathfinderNode currentDestination = blackboard.currentDestinations[entity.inputID];
                    // if need new path
                    if (currentDestination == null)
                    {
                        // reset to path mode
                        blackboard.SetSnailState(entity, SnailState.Path);

                        // set new path
                        Entity snailEntity = game.gameState.GetEntityByEntityID(blackboard.snailID);
                        SetAIDestination(game.gameState, entity, snailEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Traces the collider 5 units down against walls; the caller compares the result with
        /// snailPlatformID.
        /// </summary>
        internal Entity GetCurrentPlatform(Game game, Entity entity)
        {
            float outTraceT = 1.0f;
            Vector2 outTraceNormal = Vector2.zero;
            Vector2 traceDirection = new Vector2(0, -5f);
            return Simulation.TraceRectAgainstAllEntities(game, entity.colliderRect, traceDirection, Entity.EntityType.Wall, ref outTraceT, ref outTraceNormal, blackboard.simulationMemory);
        }

        /// <summary>
        /// Runs only while grounded. Outside the snail states, an empty path with no destination
        /// means a new goal. Otherwise the goal entity is checked: a closed deposit or an emptied
        /// stack re-picks within the same state. Losing the berry while delivering, or gaining one
        /// while fetching, switches state first and then re-picks.
        /// </summary>
        void ReevaluateGoal(Game game, float dT, Entity entity)
        {
            State state = blackboard.CurrentState(entity);
            if(entity.isGrounded)
            {
                global::PathfinderNode currentDestination = blackboard.currentDestinations[entity.inputID];
                // Snail states are exempt, since standing next to the snail with no path is their
                // normal situation.
                if (state != State.RideSnail && state != State.BlockSnail && (blackboard.paths[entity.inputID].Count == 0 && currentDestination == null))
                {
                    SetAIGoal(game, entity);
                }
                else
                {
                    // The goal lookup uses the ID recorded by the last goal helper.
                    Entity targetEntity = game.gameState.GetEntityByEntityID(blackboard.currentGoalEntity[entity.inputID]);

                    switch (state)
                    {
                        case State.DeliverBerry:
                            if (targetEntity.isOpen == false)
                            {
                                SetAIGoal(game, entity);
                            }
                            else if(!entity.isHoldingBerry)
                            {
                                blackboard.SetCurrentState(entity, State.None);
                                SetAIGoal(game, entity);
                            }
                            break;
                        case State.FetchBerryFromStack:
                            if (targetEntity.berryCount == 0)
                            {
                                SetAIGoal(game, entity);
                            }
                            else if(entity.isHoldingBerry)
                            {
                                blackboard.SetCurrentState(entity, State.DeliverBerry);
                                SetAIGoal(game, entity);
                            }
                            break;
                        case State.RideSnail:
                            // Drops the ride and picks again when the goal entity has a team color
                            // other than None while this entity is not riding.
                            if (targetEntity.teamColor != Team.None && !entity.isRidingSnail)
                            {
                                blackboard.SetCurrentState(entity, State.None);
                                SetAIGoal(game, entity);
                            }
                            break;
                        case State.BlockSnail:
                            break;
                        case State.None:
                            SetAIGoal(game, entity);
                            break;
                    }
                }
            }
        }

        bool CheckForCollision(Game game, float dT, Entity entity)
        {
            // The flag is reset every call, so a jump is forced for one tick at most.
            blackboard.forcedEntityJumps[entity.inputID] = false;

            // if soldier isn't riding snail and is grounded
            if (entity.isRidingSnail == false && entity.isGrounded)
            {
                // get id of other team
                int teamIndex = (entity.teamColor == Team.Red) ? Team.Blue.Index() : Team.Red.Index();

                // check for collision against all other team ai ids
                List<uint> otherTeamEntityIDs = blackboard.aiEntityIDs[teamIndex];
                // Each qualifying opponent rolls separately, so two hits give a jump chance of 1 -
                // (3/4)^2 = 7/16.
                for (int i = 0; i < otherTeamEntityIDs.Count; i++)
                {
                    Entity otherEntity = game.gameState.GetEntityByEntityID(otherTeamEntityIDs[i]);
                    Game.staticPlatform.Assert(entity.teamColor != otherEntity.teamColor, "team colors do not match");

                    if (otherEntity.isGrounded)
                    {
                        // check that they are both going in the same walking direction
                        Vector2 entityDir = (entity.facingRight) ? new Vector2(1, 0) : new Vector2(-1, 0);
                        Vector2 otherEntityDir = (otherEntity.facingRight) ? new Vector2(1, 0) : new Vector2(-1, 0);
                        // Both vectors are unit x, so the dot product is 1 for the same facing and
                        // -1 for opposite facings.
                        bool bSameWalkDirection = Vector2.Dot(entityDir, otherEntityDir) == 1.0f;

                        // if they are going in opposite directions
                        if (bSameWalkDirection == false)
                        {
                            // trace check against other entities
                            blackboard.collisionTraceEntities[0] = otherEntity;
                            // Trace outputs are reset for each opponent so an earlier hit cannot
                            // carry over.
                            float outTraceT = 1.0f;
                            float earliestHit = 1.0f;
                            Vector2 outTraceNormal = Vector2.zero;

                            // Looks 2 units ahead in the facing direction.
                            Vector2 walkDir = new Vector2(2f, 0f);
                            if(!entity.facingRight)
                            {
                                walkDir *= -1;
                            }

                            // Traces against the opponent stored in slot 0 of
                            // collisionTraceEntities just above.
                            Entity hitEntity = Simulation.TraceRectAgainstEntities(game, entity.colliderRect, walkDir, blackboard.collisionTraceEntities, blackboard.collisionTraceEntities.Length, ref outTraceT, ref earliestHit, ref outTraceNormal, blackboard.simulationMemory);
                            // While blocking, an opponent riding the snail does not trigger a
                            // jump.
                            if (hitEntity != null && (hitEntity.isRidingSnail == false || blackboard.CurrentState(entity) != State.BlockSnail))
                            {
                                // Next(4) == 0 gives a 1-in-4 chance.
                                bool shouldJump = random.Next(4) == 0;
                                if(shouldJump)
                                {
                                    blackboard.forcedEntityJumps[entity.inputID] = true;
                                }
                            }
                        }
                    }
                }
            }

            return blackboard.forcedEntityJumps[entity.inputID];
        }

        bool SnailIsAvailable(Game game, Entity entity)
        {
            // snailRiderID 0 means no one rides the snail; a teammate already in RideSnail also
            // blocks the choice.
            return blackboard.enabledFeatures.rideSnail && blackboard.snailRiderID == 0 && !TeamHasSnailRider(game, entity);
        }

        bool TeamHasSnailRider(Game game, Entity entity)
        {
            // Compares by recorded state, not by actual riding, so a teammate still on its way
            // counts.
            foreach (uint aiID in blackboard.aiEntityIDs[entity.teamColor.Index()])
            {
                // ignore our entity id
                if (aiID == entity.id)
                    continue;

                // get entity
                Entity currentEntity = game.gameState.GetEntityByEntityID(aiID);
                State currentState = blackboard.currentState[currentEntity.inputID];

                // if teammate is currently riding snail
                if (currentState == State.RideSnail)
                {
                    return true;
                }
            }
            return false;
        }

        bool BlockSnailIsValid(Game game, Entity entity)
        {
            return blackboard.enabledFeatures.blockSnail && OtherTeamRidingSnail(game, entity) && !TeammateBlockingSnail(game, entity);
        }

        bool OtherTeamRidingSnail(Game game, Entity entity)
        {
            bool otherTeamRidingSnail = false;
            // A rider of either team prevents RideSnail, but only an opposing rider makes
            // BlockSnail valid.
            if (blackboard.snailRiderID != 0)
            {
                Entity snailRider = game.gameState.GetEntityByEntityID(blackboard.snailRiderID);
                if (entity.teamColor != snailRider.teamColor)
                {
                    otherTeamRidingSnail = true;
                }
            }
            return otherTeamRidingSnail;
        }

        bool TeammateBlockingSnail(Game game, Entity entity)
        {
            bool teammateBlockingSnail = false;
            // Stops at the first teammate found in BlockSnail, leaving at most one blocker per
            // team to be chosen.
            for(int i = 0; i < blackboard.aiEntityIDs[entity.teamColor.Index()].Count; ++i)
            {
                uint teamEntityID = blackboard.aiEntityIDs[entity.teamColor.Index()][i];

                if (teamEntityID == entity.id)
                    continue;

                Entity teamEntity = game.gameState.GetEntityByEntityID(teamEntityID);
                
                if(blackboard.CurrentState(teamEntity) == State.BlockSnail)
                {
                    teammateBlockingSnail = true;
                    break;
                }
            }
            return teammateBlockingSnail;
        }

        bool TeamHasOpenBerryDepositSlots(Entity entity)
        {
            return blackboard.openBerryDepositIDs[entity.teamColor.Index()].Count > 0;
        }

        /// <summary>
        /// Whether the opponent's team has open slots.
        /// </summary>
        bool OpponentTeamHasOpenBerryDepositSlots(Entity entity)
        {
            return blackboard.openBerryDepositIDs[entity.teamColor.OtherTeamIndex()].Count > 0;
        }

        /// <summary>
        /// Measures the squared distance from the snail to the gate of the snail's own team color,
        /// so thresholds are squared distances. Tiers are tested high, mid, low and the first that
        /// exceeds the distance wins. For example, 9 with high 4 and mid 16 gives mid; passing all
        /// three gives neutral.
        /// </summary>
        float BlockSnailWeight(Game game)
        {
            Entity snailEntity = game.gameState.GetEntityByEntityID(blackboard.snailID);
            Rect teamGateRect = blackboard.snailGateRects[snailEntity.teamColor.Index()];
            float sqrDistance = (teamGateRect.center - snailEntity.pos).squareMagnitude;

            if (sqrDistance < blackboard.thresholds.snail.high)
            {
                return blackboard.weights.blockSnail.high;
            }
            else if (sqrDistance < blackboard.thresholds.snail.mid)
            {
                return blackboard.weights.blockSnail.mid;
            }
            else if (sqrDistance < blackboard.thresholds.snail.low)
            {
                return blackboard.weights.blockSnail.low;
            }
            else
            {
                return blackboard.weights.blockSnail.neutral;
            }
        }

        /// <summary>
        /// A tier applies if either gate is within its threshold, so the nearer gate effectively
        /// decides.
        /// </summary>
        float RideSnailWeight(Game game, Entity entity)
        {
            Entity snail = game.gameState.GetEntityByEntityID(blackboard.snailID);
            Rect teamGateRect = blackboard.snailGateRects[entity.teamColor.Index()];
            Rect oppositeTeamGateRect = blackboard.snailGateRects[entity.teamColor.OtherTeamIndex()];

            float sqrDistance = (teamGateRect.center - snail.pos).squareMagnitude;
            float oppositeSqrDistance = (oppositeTeamGateRect.center - snail.pos).squareMagnitude;
            if (sqrDistance < blackboard.thresholds.snail.high || oppositeSqrDistance < blackboard.thresholds.snail.high)
            {
                return blackboard.weights.rideSnail.high;
            }
            else if (sqrDistance < blackboard.thresholds.snail.mid || oppositeSqrDistance < blackboard.thresholds.snail.mid)
            {
                return blackboard.weights.rideSnail.mid;
            }
            else if (sqrDistance < blackboard.thresholds.snail.low || oppositeSqrDistance < blackboard.thresholds.snail.low)
            {
                return blackboard.weights.rideSnail.low;
            }
            else
            {
                return blackboard.weights.rideSnail.neutral;
            }
        }

        /// <summary>
        /// Uses the team's berry count against thresholds in the order high, mid, low, taking the
        /// first met. For example, 5 berries with high 8, mid 4 and low 1 gives the mid weight.
        /// </summary>
        float EconWeight(Game game, Entity entity, State state)
        {
            int berryCount = game.gameState.teams[entity.teamColor.Index()].berryCount;
            if (berryCount >= blackboard.thresholds.econ.high)
            {
                return blackboard.weights.econ.high;
            }
            else if (berryCount >= blackboard.thresholds.econ.mid)
            {
                return blackboard.weights.econ.mid;
            }
            else if (berryCount >= blackboard.thresholds.econ.low)
            {
                return blackboard.weights.econ.low;
            }
            else
            {
                return blackboard.weights.econ.neutral;
            }
        }
    }
}
