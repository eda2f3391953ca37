/*
 * Runs the older AI for computer-controlled players. AIManager owns one Blackboard and hands it to
 * the Pathfinder, Planner and MovementController, so all three are built around the same data;
 * game code keeps that data current by calling the Cache and Remove methods as berry stacks, berry
 * deposits, the snail, its platform, its gates and its rider change. Each tick, TickAIPlayer plans
 * and then moves one AI entity. Per-player Blackboard data lives in arrays indexed by input ID,
 * and per-team data lives in two-slot arrays indexed by team color. Graph and GraphNode describe a
 * navigation graph of ground, jump, drop and warp nodes.
 */
using GameLogic;
using GameLogic.Math;
using GameLogic.Utility;
using System;
using System.Collections.Generic;

namespace GameLogic.zzzAIOld
{
    public class AIManager
    {
        /// <summary>
        /// Sizes every per-player Blackboard array, and those arrays are indexed by inputID, so AI
        /// input IDs must stay within 0 to 7.
        /// </summary>
        internal const int MaxAIPlayers = 8;

        /// <summary>
        /// Static and created without a seed, so a single generator is shared by every AIManager
        /// and runs are not repeatable.
        /// </summary>
        public static Random random = new Random();

        internal Blackboard blackboard;

        Pathfinder pathfinder;
        MovementController movementController;
        Planner planner;

        /// <summary>
        /// Creates the blackboard first so that the pathfinder, planner and movement controller all
        /// get the same instance; the pathfinder's blackboard is set before the planner and
        /// movement controller, which also receive the pathfinder, are built.
        /// </summary>
        internal AIManager(Pathfinder pathfinder)
        {
            blackboard = new Blackboard();

            this.pathfinder = pathfinder;
            pathfinder.blackboard = blackboard; // dependency injection
            planner = new Planner(blackboard, pathfinder, random);
            movementController = new MovementController(blackboard, pathfinder);
        }

        /// <summary>
        /// Without a player, one is added under the server actor number, with inputID equal to the
        /// current AI count and a team from TeamToAssignPlayer. The count goes up on every call,
        /// including when a player is passed in, so input IDs handed out here run 0, 1, 2 and on:
        /// the third call without a player gets inputID 2 and leaves the count at 3.
        /// </summary>
        internal Entity CreateAIEntity(Game game, Player player = null)
        {
            if (player == null)
            {
                player = game.gameState.AddPlayer(Game.ServerActorNr, blackboard.aiPlayerCount, game.TeamToAssignPlayer(1), aiControlled: true, assignPlayerClass: false);
            }
            player.aiControlled = true;
            player.ready = true;
            blackboard.aiPlayerCount++;

            Entity entity = game.AddRunnerEntity(player.actorNr, player.inputID, player.team);

            entity.isAIControlled = true;

            blackboard.aiEntityIDs[entity.teamColor.Index()].Add(entity.id);
            return entity;
        }

        /// <summary>
        /// Sends every AI-controlled player to the same end point by looking up each one's entity
        /// and handing it to the planner.
        /// </summary>
        internal void DEBUGSetAIDestination(GameState gameState, Vector2 endPos)
        {
            for (int i = 0; i < gameState.playerCount; ++i)
            {
                var player = gameState.players[i];
                if (player.aiControlled)
                {
                    var entity = gameState.GetEntityByActorNr(player.actorNr, player.inputID);
                    planner.SetAIDestination(gameState, entity, endPos);
                }
            }
        }

        /// <summary>
        /// Planning runs before movement within the same tick for the given entity; both were built
        /// around the shared blackboard.
        /// </summary>
        internal void TickAIPlayer(Game game, float dT, Entity entity)
        {
            planner.Plan(game, dT, entity);

            movementController.TickAIPlayer(game, dT, entity);
        }

        /// <summary>
        /// The list allows duplicates, and the Remove below drops only the first match, so an ID
        /// cached twice needs two removals.
        /// </summary>
        internal void CacheBerryStackID(uint id)
        {
            blackboard.berryStackIDs.Add(id);
        }

        internal void RemoveBerryStackFromGoals(uint id)
        {
            blackboard.berryStackIDs.Remove(id);
        }

        /// <summary>
        /// Moves a deposit ID from its team's closed list to its open list; removing an ID that is
        /// not in the closed list does nothing. The per-team lists hold only Red and Blue, which is
        /// why Team None is rejected by the assert. The team's graph node is found only once, by
        /// the first deposit of that team to open, and is kept after that.
        /// </summary>
        internal void CacheOpenBerryDepositID(Entity berryDeposit)
        {
            Game.staticPlatform.Assert(berryDeposit.teamColor != Team.None, "berry deposit has a team color of none");
            blackboard.openBerryDepositIDs[berryDeposit.teamColor.Index()].Add(berryDeposit.id);
            blackboard.closedBerryDepositIDs[berryDeposit.teamColor.Index()].Remove(berryDeposit.id);

            if (blackboard.berryDepositGraphNodes[berryDeposit.teamColor.Index()] == null)
            {
                blackboard.berryDepositGraphNodes[berryDeposit.teamColor.Index()] = FindClosestBerryDepositNode(berryDeposit.pos);
            }
        }

        /// <summary>
        /// Finds the ground node nearest to pos among those with a smaller y and a horizontal
        /// offset of at most 1.5, comparing squared distances to avoid a square root. Ties go to
        /// the later node because of &lt;=, and null comes back when no node qualifies. For pos
        /// (10, 5), a node at (11, 2) has offset 1 and squared distance 10, one at (12, 3) is
        /// skipped for its offset of 2, and one at (10, 4) wins with squared distance 1.
        /// </summary>
        GraphNode FindClosestBerryDepositNode(Vector2 pos)
        {
            GraphNode closestNode = null;
            Vector2 dV = Vector2.zero;
            float squareMagnitude = 0f;

            for (int i = 0; i < pathfinder.groundNodes.Count; ++i)
            {
                var node = pathfinder.groundNodes[i];

                if (node.pos.y < pos.y && System.Math.Abs(pos.x - node.pos.x) <= 1.5)
                {
                    dV = node.pos - pos;
                    float newSquareMagnitude = dV.squareMagnitude;

                    if (closestNode == null || newSquareMagnitude <= squareMagnitude)
                    {
                        closestNode = node;
                        squareMagnitude = newSquareMagnitude;
                    }
                }
            }

            return closestNode;
        }

        /// <summary>
        /// Does the reverse of CacheOpenBerryDepositID and leaves the team's cached graph node as
        /// it is.
        /// </summary>
        internal void RemoveOpenBerryDepositID(Entity berryDeposit)
        {
            Game.staticPlatform.Assert(berryDeposit.teamColor != Team.None, "berry deposit has a team color of none");
            blackboard.openBerryDepositIDs[berryDeposit.teamColor.Index()].Remove(berryDeposit.id);
            blackboard.closedBerryDepositIDs[berryDeposit.teamColor.Index()].Add(berryDeposit.id);
        }

        internal void CacheSnailId(uint id)
        {
            blackboard.snailID = id;
        }

        /// <summary>
        /// Needs CacheSnailId to have run first. Sweeps the snail's collider downward with velocity
        /// (0, -5) against wall entities only and stores the ID of what it hits; rayFraction and
        /// normal are passed by ref for the trace, and their results are not used here.
        /// </summary>
        internal void CacheSnailPlatform(Game game)
        {
            var rayFraction = 1f;
            var normal = Vector2.zero;
            var vel = new Vector2(0f, -5f);
            var snail = game.gameState.GetEntityByEntityID(blackboard.snailID);
            var snailPlatform = Simulation.TraceRectAgainstAllEntities(game, snail.colliderRect, vel, Entity.EntityType.Wall, ref rayFraction, ref normal, blackboard.simulationMemory, false);
            blackboard.snailPlatformID = snailPlatform.id;
        }

        /// <summary>
        /// Stored per team color, overwriting any earlier gate for that team.
        /// </summary>
        internal void CacheSnailGatePos(Entity entity)
        {
            blackboard.snailGateRects[entity.teamColor.Index()] = entity.colliderRect;
        }

        internal void CacheSnailRiderID(uint id)
        {
            blackboard.snailRiderID = id;
        }

        /// <summary>
        /// Zero is the value this code uses for no rider.
        /// </summary>
        internal void RemoveSnailRiderID()
        {
            blackboard.snailRiderID = 0;
        }

        internal void ClearAIGoal(int inputID)
        {
            blackboard.ClearPath(inputID);
        }

        /// <summary>
        /// Clears the entity's path and destination and its forced jump flag, and sets the main
        /// state back to None and the snail state back to Path.
        /// </summary>
        internal void ResetAIState(Entity entity)
        {
            ClearAIGoal(entity.inputID);
            blackboard.forcedEntityJumps[entity.inputID] = false;

            blackboard.SetCurrentState(entity, State.None);
            blackboard.SetSnailState(entity, SnailState.Path);
        }

        void DEBUGBreakOnPlayer(Entity entity)
        {
            var x = 0;
            switch (entity.inputID)
            {
                case 0: x = 1; break;
                case 1: x = 1; break;
                case 2: x = 1; break;
                case 3: x = 1; break;
                case 4: x = 1; break;
                case 5: x = 1; break;
                case 6: x = 1; break;
                case 7: x = 1; break;
                case 8: x = 1; break;

            }
        }
    }

    /// <summary>
    /// Shared store for the AI parts: per-player arrays are indexed by inputID, and per-team arrays
    /// by team color index for Red and Blue only. Weights, thresholds and enabled features are read
    /// through the static aiParams, so every blackboard sees whatever UpdateParams last stored.
    /// </summary>
    class Blackboard
    {
        internal GameConfigurationSerializer.AIWeights weights
        {
            get { return aiParams.weights; }
        }

        internal GameConfigurationSerializer.AIThresholds thresholds
        {
            get { return aiParams.thresholds; }
        }

        internal GameConfigurationSerializer.AIEnabledFeatures enabledFeatures
        {
            get { return aiParams.enabledFeatures; }
        }

        internal static GameConfigurationSerializer.AIParams aiParams;

        // store to prevent garbage
        internal List<uint> berryStackIDs;

        internal Simulation.Memory simulationMemory = new Simulation.Memory(6);
        internal int aiPlayerCount;
        internal List<PathfinderNode>[] paths;
        internal List<uint>[] openBerryDepositIDs;
        internal List<uint>[] closedBerryDepositIDs;

        internal GraphNode[] berryDepositGraphNodes;

        internal uint snailID;
        internal uint snailPlatformID;
        internal uint snailRiderID;
        internal Rect[] snailGateRects;

        internal SnailState[] snailStates;

        internal List<uint>[] aiEntityIDs;

        // Stuff temporarily allocated on the heap
        internal Entity[] collisionTraceEntities;
        /// <summary>
        /// Creates every list before any Cache call can reach it, with MaxAIPlayers slots per
        /// player and two per team; berryDepositGraphNodes stays null for a team until one of its
        /// deposits opens.
        /// </summary>
        public Blackboard()
        {
            berryStackIDs = new List<uint>();

            aiPlayerCount = 0;

            paths = new List<PathfinderNode>[AIManager.MaxAIPlayers];
            for (int i = 0; i < AIManager.MaxAIPlayers; ++i)
            {
                paths[i] = new List<PathfinderNode>();
            }

            openBerryDepositIDs = new List<uint>[2];
            openBerryDepositIDs[Team.Red.Index()] = new List<uint>();
            openBerryDepositIDs[Team.Blue.Index()] = new List<uint>();

            closedBerryDepositIDs = new List<uint>[2];
            closedBerryDepositIDs[Team.Red.Index()] = new List<uint>();
            closedBerryDepositIDs[Team.Blue.Index()] = new List<uint>();

            berryDepositGraphNodes = new GraphNode[2];
            snailGateRects = new Rect[2];

            aiEntityIDs = new List<uint>[2];
            aiEntityIDs[Team.Red.Index()] = new List<uint>();
            aiEntityIDs[Team.Blue.Index()] = new List<uint>();

            collisionTraceEntities = new Entity[1];

            forcedEntityJumps = new bool[AIManager.MaxAIPlayers];
            currentDestinations = new PathfinderNode[AIManager.MaxAIPlayers];
            currentGoalEntity = new uint[AIManager.MaxAIPlayers];
            currentState = new State[AIManager.MaxAIPlayers];
            snailStates = new SnailState[AIManager.MaxAIPlayers];
        }

        internal static void UpdateParams(GameConfigurationSerializer.AIParams parameters)
        {
            aiParams = parameters;
        }

        // Shared data
        internal bool[] forcedEntityJumps;
        internal PathfinderNode[] currentDestinations;
        internal uint[] currentGoalEntity;
        internal State[] currentState;

        /// <summary>
        /// Clears the list in place rather than replacing it, so the allocation is kept.
        /// </summary>
        internal void ClearPath(int inputID)
        {
            currentDestinations[inputID] = null;
            paths[inputID].Clear();
        }

        internal void SetCurrentState(Entity entity, State state)
        {
            currentState[entity.inputID] = state;
        }

        internal State CurrentState(Entity entity)
        {
            return currentState[entity.inputID];
        }

        internal SnailState CurrentSnailState(Entity entity)
        {
            return snailStates[entity.inputID];
        }

        internal void SetSnailState(Entity entity, SnailState state)
        {
            snailStates[entity.inputID] = state;
        }
    }

    public class Graph
    {
        public List<GraphNode> groundNodes;
        public List<GraphNode> jumpNodes;
        public List<GraphNode> dropNodes;
        public List<GraphNode> warpNodes;
        public List<int> waypoints;

        public Graph(List<GraphNode> groundNodes, List<GraphNode> jumpNodes, List<GraphNode> dropNodes, List<GraphNode> warpNodes, List<int> waypoints)
        {
            this.groundNodes = groundNodes;
            this.jumpNodes = jumpNodes;
            this.dropNodes = dropNodes;
            this.warpNodes = warpNodes;
            this.waypoints = waypoints;
        }
    }

    public class GraphNode
    {
        public enum Type
        {
            Ground,
            Jump,
            Drop,
            Warp
        }

        public enum WarpType
        {
            Horizontal,
            VerticalTop,
            VerticalBottom
        }

        public int id;
        public Vector2 pos;
        public Type type;
        public WarpType warpType;
        public List<int> groundConnections;
        public List<int> jumpConnections;
        public List<int> dropConnections;
        public List<int> warpConnections;
        public List<int> fromConnections; // don't warp into self

        /// <summary>
        /// Relative weight of a node: a jump weighs as much as four ground nodes, a drop a quarter
        /// more than ground, and a warp costs nothing. Unknown types fall back to ground's weight
        /// of 1.
        /// </summary>
        public float cost
        {
            get
            {
                switch (type)
                {
                    case Type.Ground:
                        return 1f;
                    case Type.Jump:
                        return 4f;
                    case Type.Drop:
                        return 1.25f;
                    case Type.Warp:
                        return 0f;
                    default:
                        return 1f;
                }
            }
        }

        public bool IsGroundNode
        {
            get { return type == Type.Ground; }
        }

        public bool IsJumpNode
        {
            get { return type == Type.Jump; }
        }

        public bool IsDropNode
        {
            get { return type == Type.Drop; }
        }

        public bool IsWarpNode
        {
            get { return type == Type.Warp; }
        }

        public GraphNode()
        {
            groundConnections = new List<int>();
            jumpConnections = new List<int>();
            dropConnections = new List<int>();
            warpConnections = new List<int>();
            fromConnections = new List<int>();
        }

        /// <summary>
        /// Compares only type and id, ignoring position and connections. It overloads rather than
        /// overrides object.Equals, so == and collection lookups keep using reference equality.
        /// </summary>
        public bool Equals(GraphNode node)
        {
            return type == node.type && id == node.id;
        }
    }
}
