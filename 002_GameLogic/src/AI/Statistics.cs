/*
 * Collects per-team figures about the game around one AI agent, and provides grid and graph
 * path-finding helpers. Statistics.CalculateStatistics resets every table and scans the entity
 * slots once to record distances from the agent to berries, warriors, runners, queens, transform
 * gates and the snail. A second pass over the warriors it collected counts enemies near each queen
 * and runner; it then fills queen lives, remaining resources and free deposits, and sorts the
 * lists. NavigationalMap marks wall cells in a boolean grid and runs a greedy best-first search
 * over NavigationalNode objects ordered by Manhattan distance. GraphNode, Link, Path, AStarNode
 * and the array-backed min-heap PriorityQueue are building blocks for search over a linked node
 * graph, while RectCollider and FlyingGraphParams only carry data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameLogic;
using GameLogic.Math;
using static GameLogic.Team;

namespace GameLogic.AI
{
    /// <summary>
    /// Holds one snapshot of team-keyed tables for a single agent. Every dictionary is keyed by
    /// Color.Blue and Color.Red only, and the whole snapshot is rewritten by each
    /// CalculateStatistics call, so readers should not keep references to the lists across calls.
    /// </summary>
    public class Statistics
    {
        // blue and red, distance to warrior in an ascending order
        public Dictionary<Color, List<NumberEntity>> distanceToWarrior;
        // blue and red, distance to cherry in an ascending order
        public Dictionary<Color, List<NumberEntity>> distanceToCherry;
        // blue and red, distance to warrior transform gate in an ascending order
        public Dictionary<Color, List<NumberEntity>> distanceToWarriorTransform;
        // blue and red, distance to shield transform gate in an ascending order
        public Dictionary<Color, List<NumberEntity>> distanceToSheildTransform;
        // blue and red, distance to speed transform gate in an ascending order
        public Dictionary<Color, List<NumberEntity>> distanceToSpeedTransform;
        // blue and red, distance to deposit base positions
        public Dictionary<Color, List<NumberEntity>> distanceToBase;
        // blue and red, distance to snail
        public Dictionary<Color, NumberEntity> distanceToSnail;
        // blue and red, number of remaining runners
        public Dictionary<Color, int> numRunner;
        // blue and red, number of remaining warriors
        public Dictionary<Color, int> numWarrior;
        // blue and red, distance to runner in an ascending order
        public Dictionary<Color, List<NumberEntity>> distanceToRunner;
        // blue and red, distance to runner with berries
        public Dictionary<Color, List<NumberEntity>> distanceToBerryRunner;
        // blue and red, number of enemies surrounding runners in a descending order
        public Dictionary<Color, List<NumberEntity>> surroundingRunner;
        // blue and red, horizontal distance from snail to snail gate
        public Dictionary<Color, double> remainingSnail;
        // blue and red, number of remaining resources; deposit count - team.berryCount
        public Dictionary<Color, int> remainingResources;
        // blue and red, is riding snail
        public Dictionary<Color, bool> isRidingSnail;
        // blue and red, distance to queen
        public Dictionary<Color, NumberEntity> distanceToQueen;
        // blue and red, number of queen lives left
        public Dictionary<Color, int> queenLives;
        // blue and red, number of enemy warriors who are within threshold distance to queen
        public Dictionary<Color, NumberEntity> surroundingQueen;

        /// <summary>
        /// Scratch list of the living, non-transforming warriors found in the first pass, kept so
        /// the second pass can test them against queens and runners without rescanning all entity
        /// slots.
        /// </summary>
        private List<Entity> warriors = new List<Entity>();
        /// <summary>
        /// Last snail gate seen for each team colour during the scan. It is cleared at the start of
        /// every call, so it only holds gates seen in the current scan.
        /// </summary>
        private Dictionary<Color, Entity> snailGate = new Dictionary<Color, Entity>();
        public NumberEntity followEntity;
        /// <summary>
        /// Seeds both colour keys in every table so the indexers used later never meet a missing
        /// key. The starting values (20 remaining resources, 3 queen lives, false, 0) match the
        /// values CalculateStatistics resets them to.
        /// </summary>
        public Statistics()
        {
            distanceToWarrior = new Dictionary<Color, List<NumberEntity>>();
            distanceToWarrior.Add(Color.Blue, new List<NumberEntity>());
            distanceToWarrior.Add(Color.Red, new List<NumberEntity>());

            distanceToCherry = new Dictionary<Color, List<NumberEntity>>();
            distanceToCherry.Add(Color.Blue, new List<NumberEntity>());
            distanceToCherry.Add(Color.Red, new List<NumberEntity>());

            distanceToWarriorTransform = new Dictionary<Color, List<NumberEntity>>();
            distanceToWarriorTransform.Add(Color.Blue, new List<NumberEntity>());
            distanceToWarriorTransform.Add(Color.Red, new List<NumberEntity>());

            distanceToSpeedTransform = new Dictionary<Color, List<NumberEntity>>();
            distanceToSpeedTransform.Add(Color.Blue, new List<NumberEntity>());
            distanceToSpeedTransform.Add(Color.Red, new List<NumberEntity>());

            distanceToSheildTransform = new Dictionary<Color, List<NumberEntity>>();
            distanceToSheildTransform.Add(Color.Blue, new List<NumberEntity>());
            distanceToSheildTransform.Add(Color.Red, new List<NumberEntity>());

            distanceToBase = new Dictionary<Color, List<NumberEntity>>();
            distanceToBase.Add(Color.Blue, new List<NumberEntity>());
            distanceToBase.Add(Color.Red, new List<NumberEntity>());

            distanceToSnail = new Dictionary<Color, NumberEntity>();
            distanceToSnail.Add(Color.Blue, new NumberEntity());
            distanceToSnail.Add(Color.Red, new NumberEntity());

            numRunner = new Dictionary<Color, int>();
            numRunner.Add(Color.Blue, 0);
            numRunner.Add(Color.Red, 0);

            numWarrior = new Dictionary<Color, int>();
            numWarrior.Add(Color.Blue, 0);
            numWarrior.Add(Color.Red, 0);

            distanceToRunner = new Dictionary<Color, List<NumberEntity>>();
            distanceToRunner.Add(Color.Blue, new List<NumberEntity>());
            distanceToRunner.Add(Color.Red, new List<NumberEntity>());

            distanceToBerryRunner = new Dictionary<Color, List<NumberEntity>>();
            distanceToBerryRunner.Add(Color.Blue, new List<NumberEntity>());
            distanceToBerryRunner.Add(Color.Red, new List<NumberEntity>());

            surroundingRunner = new Dictionary<Color, List<NumberEntity>>();
            surroundingRunner.Add(Color.Blue, new List<NumberEntity>());
            surroundingRunner.Add(Color.Red, new List<NumberEntity>());

            remainingSnail = new Dictionary<Color, double>();
            remainingSnail.Add(Color.Blue, 0);
            remainingSnail.Add(Color.Red, 0);

            remainingResources = new Dictionary<Color, int>();
            remainingResources.Add(Color.Blue, 20);
            remainingResources.Add(Color.Red, 20);

            isRidingSnail = new Dictionary<Color, bool>();
            isRidingSnail.Add(Color.Blue, false);
            isRidingSnail.Add(Color.Red, false);

            distanceToQueen = new Dictionary<Color, NumberEntity>();
            distanceToQueen.Add(Color.Blue, new NumberEntity());
            distanceToQueen.Add(Color.Red, new NumberEntity());

            queenLives = new Dictionary<Color, int>();
            queenLives.Add(Color.Blue, 3);
            queenLives.Add(Color.Red, 3);

            surroundingQueen = new Dictionary<Color, NumberEntity>();
            surroundingQueen.Add(Color.Blue, new NumberEntity());
            surroundingQueen.Add(Color.Red, new NumberEntity());
        }

        /// <summary>
        /// Rebuilds every table from scratch for one agent. Distances are measured from the
        /// bottom-centre of the agent's collider rect, and only the first 500 entity slots are
        /// scanned. threshold is the radius used to count enemy warriors near a queen; by default
        /// the 4 units that the fighters' plans take as near.
        /// </summary>
        public void CalculateStatistics(Game game, Entity entity, double threshold = 4.0)
        {
            // Resets every table to its starting value before the scan, because lists are only
            // ever appended to below. Without this, entries from earlier calls would pile up and
            // skew the sorted order.
            distanceToWarrior[Color.Blue].Clear();
            distanceToWarrior[Color.Red].Clear();
            distanceToCherry[Color.Blue].Clear();
            distanceToCherry[Color.Red].Clear();
            distanceToWarriorTransform[Color.Blue].Clear();
            distanceToWarriorTransform[Color.Red].Clear();
            distanceToSpeedTransform[Color.Blue].Clear();
            distanceToSpeedTransform[Color.Red].Clear();
            distanceToSheildTransform[Color.Blue].Clear();
            distanceToSheildTransform[Color.Red].Clear();
            distanceToBase[Color.Blue].Clear();
            distanceToBase[Color.Red].Clear();
            distanceToSnail[Color.Blue].Clear();
            distanceToSnail[Color.Red].Clear();
            numRunner[Color.Blue] = 0;
            numRunner[Color.Red] = 0;
            numWarrior[Color.Blue] = 0;
            numWarrior[Color.Red] = 0;
            distanceToRunner[Color.Blue].Clear();
            distanceToRunner[Color.Red].Clear();
            distanceToBerryRunner[Color.Blue].Clear();
            distanceToBerryRunner[Color.Red].Clear();
            surroundingRunner[Color.Blue].Clear();
            surroundingRunner[Color.Red].Clear();
            remainingSnail[Color.Blue] = 0;
            remainingSnail[Color.Red] = 0;
            remainingResources[Color.Blue] = 20;
            remainingResources[Color.Red] = 20;
            isRidingSnail[Color.Blue] = false;
            isRidingSnail[Color.Red] = false;
            distanceToQueen[Color.Blue].Clear();
            distanceToQueen[Color.Red].Clear();
            queenLives[Color.Blue] = 3;
            queenLives[Color.Red] = 3;
            surroundingQueen[Color.Blue].Clear();
            surroundingQueen[Color.Red].Clear();
            followEntity.Clear();

            // Scratch collections are emptied here too, so warriors and gates from a previous call
            // cannot leak into the second pass or the snail-gate check.
            warriors.Clear();
            snailGate.Clear();
            Entity snail = null;
            // Agent reference point: the rect's min corner moved right by half the width. For a
            // rect with min (4, 2) and width 2, the point is (5, 2).
            Vector2 agentPos = entity.colliderRect.min;
            agentPos.x += entity.colliderRect.width / 2;

            // When this lookup finds an entity, followEntity holds it with value 0; when it
            // returns null, followEntity stays as it was cleared above.
            Entity e = game.gameState.GetEntityByActorNr(1, 0);
            if (e != null)
            {
                followEntity = new NumberEntity(e, 0);
            }

            // first pass , distance
            for (int i = 0; i < 500; i++)
            {
                // Each slot is read in turn, and slots whose inUse flag is false are skipped.
                // Every distance in this pass uses the same half-width shift for the target as for
                // the agent.
                Entity e2 = game.gameState.entities[i];
                if (e2.inUse)
                {
                    Vector2 pos = e2.colliderRect.min;
                    pos.x += e2.colliderRect.width / 2;
                    // Loose berries and non-empty berry stacks count for both teams, and this
                    // happens before the died/transforming check, so they are listed whatever
                    // their other flags. An empty stack (berryCount 0) is left out.
                    if (e2.isBerry || (e2.isBerryStack && e2.berryCount > 0))
                    {
                        NumberEntity entity2 = new NumberEntity();
                        entity2.value = (pos - agentPos).magnitude;
                        entity2.SetEntity(e2);
                        distanceToCherry[Color.Red].Add(entity2);
                        distanceToCherry[Color.Blue].Add(entity2);
                    }
                    // Dead or transforming entities are left out of the warrior, runner and queen
                    // tables, but the gate and snail checks further down still see them.
                    if (!e2.died && !e2.IsTransforming())
                    {
                        if (e2.isWarrior)
                        {
                            NumberEntity entity2 = new NumberEntity();
                            entity2.value = (pos - agentPos).magnitude;
                            entity2.SetEntity(e2);
                            // The warrior is filed under its own team colour, so
                            // distanceToWarrior[Blue] lists blue warriors; an agent wanting
                            // enemies reads the other colour.
                            distanceToWarrior[e2.teamColor].Add(entity2);
                            numWarrior[e2.teamColor]++;
                            warriors.Add(e2);
                        }
                        if (e2.isRunner)
                        {
                            NumberEntity entity2 = new NumberEntity();
                            entity2.value = (pos - agentPos).magnitude;
                            entity2.SetEntity(e2);
                            distanceToRunner[e2.teamColor].Add(entity2);
                            numRunner[e2.teamColor]++;
                            // One runner riding the snail is enough to set the flag for its team;
                            // the flag is never turned back to false within a call.
                            if (e2.isRidingSnail)
                            {
                                isRidingSnail[e2.teamColor] = true;
                            }

                            // Berry-holding runners get the same entry as in distanceToRunner, but
                            // this list is not sorted afterwards and stays in slot order.
                            if (e2.isHoldingBerry)
                            {
                                distanceToBerryRunner[e2.teamColor].Add(entity2);
                            }
                            // A separate entry with no distance set is used as the counter of
                            // nearby enemy warriors for this runner; the second pass adds 1 to its
                            // value for each one in range.
                            entity2 = new NumberEntity();
                            entity2.SetEntity(e2);
                            surroundingRunner[e2.teamColor].Add(entity2);
                        }
                        if (e2.isQueen)
                        {
                            // Each team keeps one queen entry. If a team had more than one queen
                            // in the slots, the later slot would overwrite the earlier one.
                            NumberEntity entity2 = new NumberEntity(e2, (pos - agentPos).magnitude);
                            distanceToQueen[e2.teamColor] = entity2;
                            // Queen counter entry, raised in the second pass for each enemy
                            // warrior within threshold.
                            NumberEntity number = new NumberEntity();
                            number.SetEntity(e2);
                            surroundingQueen[e2.teamColor] = number;
                        }
                    }
                    if (e2.isTransformGate)
                    {
                        // Looks up the gate's upgrade list and works out which kinds of transform
                        // the gate offers. One gate can set more than one flag and then appears in
                        // several lists.
                        TransformGate gate = game.gameState.GetGateByEntityID(e2.id);
                        bool hasSpeedTransform = false;
                        bool hasSheildTransform = false;
                        bool hasWarriorTransform = false;
                        foreach (Upgrade upgrade in gate.upgrades)
                        {
                            if (upgrade.type == Upgrade.Type.Speed)
                            {
                                hasSpeedTransform = true;
                            }
                            if (upgrade.type == Upgrade.Type.Shield)
                            {
                                hasSheildTransform = true;
                            }
                            // Any of these five weapon upgrades counts the gate as a warrior
                            // transform.
                            if (upgrade.type == Upgrade.Type.Lance || upgrade.type == Upgrade.Type.Sword || upgrade.type == Upgrade.Type.Laser || upgrade.type == Upgrade.Type.MorningStar || upgrade.type == Upgrade.Type.PhysicalMorningStar)
                            {
                                hasWarriorTransform = true;
                            }
                        }
                        NumberEntity entity2 = new NumberEntity();
                        entity2.value = (pos - agentPos).magnitude;
                        entity2.SetEntity(e2);
                        // A gate with no team colour is listed for both teams; a coloured gate is
                        // listed only under its own colour.
                        if (e2.teamColor == Color.None)
                        {
                            if (hasWarriorTransform)
                            {
                                distanceToWarriorTransform[Color.Blue].Add(entity2);
                                distanceToWarriorTransform[Color.Red].Add(entity2);
                            }
                            if (hasSpeedTransform)
                            {
                                distanceToSpeedTransform[Color.Blue].Add(entity2);
                                distanceToSpeedTransform[Color.Red].Add(entity2);
                            }
                            if (hasSheildTransform)
                            {
                                distanceToSheildTransform[Color.Blue].Add(entity2);
                                distanceToSheildTransform[Color.Red].Add(entity2);
                            }
                        }
                        else
                        {
                            if (hasWarriorTransform)
                            {
                                distanceToWarriorTransform[e2.teamColor].Add(entity2);
                            }
                            if (hasSpeedTransform)
                            {
                                distanceToSpeedTransform[e2.teamColor].Add(entity2);
                            }
                            if (hasSheildTransform)
                            {
                                distanceToSheildTransform[e2.teamColor].Add(entity2);
                            }
                        }
                    }
                    if (e2.isSnailGate)
                    {
                        // Only the last snail gate seen per colour is kept.
                        snailGate[e2.teamColor] = e2;
                    }
                    if (e2.isSnail)
                    {
                        snail = e2;
                        // Both colours get the same snail entry; the subtraction order is reversed
                        // compared with the other distances, but the magnitude is the same.
                        distanceToSnail[Color.Blue] = new NumberEntity(e2, (agentPos - pos).magnitude);
                        distanceToSnail[Color.Red] = new NumberEntity(e2, (agentPos - pos).magnitude);
                    }
                }
            }
            // second pass, surrounding enemies
            foreach (Entity en in warriors)
            {
                // Uses the same half-width shift as the first pass for each warrior's reference
                // point.
                Vector2 pos = en.colliderRect.min;
                pos.x += en.colliderRect.width / 2;
                // A blue warrior is an enemy of red, so it raises red's queen and runner counters;
                // the mirrored block below does the reverse. The test is strictly less than
                // threshold: with the default 4.0, a warrior 3.9 away counts and one exactly 4.0
                // away does not.
                if (en.teamColor == Color.Blue)
                {
                    if (surroundingQueen[Color.Red].entity != null)
                    {
                        if ((surroundingQueen[Color.Red].pos - pos).magnitude < threshold)
                        {
                            // The entry is read out, its value raised, and stored back into the
                            // dictionary so the change lands in the table.
                            NumberEntity temp = surroundingQueen[Color.Red];
                            temp.value += 1;
                            surroundingQueen[Color.Red] = temp;
                        }
                        for (int i = 0; i < surroundingRunner[Color.Red].Count; i++)
                        {
                            NumberEntity temp = surroundingRunner[Color.Red][i];
                            if ((temp.pos - pos).magnitude < threshold)
                            {
                                // Increments the count and writes the entry back.
                                temp.value += 1;
                                surroundingRunner[Color.Red][i] = temp;
                            }
                        }
                    }
                }
                if (en.teamColor == Color.Red)
                {
                    // Mirror of the blue block: red warriors raise blue's queen and runner
                    // counters.
                    if (surroundingQueen[Color.Blue].entity != null)
                    {
                        if ((surroundingQueen[Color.Blue].pos - pos).magnitude < threshold)
                        {
                            NumberEntity temp = surroundingQueen[Color.Blue];
                            temp.value += 1;
                            surroundingQueen[Color.Blue] = temp;
                        }
                        for (int i = 0; i < surroundingRunner[Color.Blue].Count; i++)
                        {
                            NumberEntity temp = surroundingRunner[Color.Blue][i];
                            if ((temp.pos - pos).magnitude < threshold)
                            {
                                temp.value += 1;
                                surroundingRunner[Color.Blue][i] = temp;
                            }
                        }
                    }
                }
            }

            // distance to snail and snail gates 
            if (snail != null && snailGate[Color.Blue] != null && snailGate[Color.Red] != null)
            {
                // Only the horizontal gap is measured, as an absolute value. A snail at x = 2 with
                // the blue gate at x = -8 gives 10. These figures are only written when a snail
                // and both gates were found; otherwise they keep the 0 set by the reset.
                remainingSnail[Color.Blue] = System.Math.Abs(snail.pos.x - snailGate[Color.Blue].pos.x);
                remainingSnail[Color.Red] = System.Math.Abs(snail.pos.x - snailGate[Color.Red].pos.x);
            }

            // A team's lives are the maximum minus the kills scored by the other team. For
            // example, with a maximum of 3, two kills by red leave blue with 1.
            queenLives[Color.Blue] = MatchGameMode.MaxQueenLives - game.gameState.redTeam.queenKills;
            queenLives[Color.Red] = MatchGameMode.MaxQueenLives - game.gameState.blueTeam.queenKills;

            // The order of this array only sets the order in which the two colours are sorted.
            Color[] colors = new Color[] { Color.Red, Color.Blue };
            Team currentTeam = game.gameState.redTeam;
            // Remaining resources are the deposit count minus berries already held. With 12
            // deposit IDs and 5 berries, the value is 7.
            remainingResources[currentTeam.color] = currentTeam.berryDepositIDs.Count - currentTeam.berryCount;
            foreach (uint depositID in currentTeam.berryDepositIDs)
            {
                Entity depositEntity = game.gameState.GetEntityByEntityID(depositID);
                // Only unoccupied deposits are listed, measured from the deposit's pos rather than
                // the half-width point. distanceToBase is not sorted below, so it stays in deposit
                // ID order.
                if (!depositEntity.isOccupied)
                {
                    NumberEntity entity2 = new NumberEntity();
                    entity2.value = (depositEntity.pos - agentPos).magnitude;
                    entity2.SetEntity(depositEntity);
                    distanceToBase[currentTeam.color].Add(entity2);
                }
            }

            // The same deposit pass for the blue team.
            currentTeam = game.gameState.blueTeam;
            remainingResources[currentTeam.color] = currentTeam.berryDepositIDs.Count - currentTeam.berryCount;
            foreach (uint depositID in currentTeam.berryDepositIDs)
            {
                Entity depositEntity = game.gameState.GetEntityByEntityID(depositID);
                if (!depositEntity.isOccupied)
                {
                    NumberEntity entity2 = new NumberEntity();
                    entity2.value = (depositEntity.pos - agentPos).magnitude;
                    entity2.SetEntity(depositEntity);
                    distanceToBase[currentTeam.color].Add(entity2);
                }
            }

            // sort the arrays
            foreach (Color c in colors)
            {
                // Each comparer returns the sign of the difference, which gives ascending order;
                // two entries with equal values compare as 0.
                distanceToCherry[c].Sort((NumberEntity a, NumberEntity b) =>
                {
                    return System.Math.Sign(a.value - b.value);
                });
                distanceToRunner[c].Sort((NumberEntity a, NumberEntity b) =>
                {
                    return System.Math.Sign(a.value - b.value);
                });
                distanceToWarrior[c].Sort((NumberEntity a, NumberEntity b) =>
                {
                    return System.Math.Sign(a.value - b.value);
                });
                distanceToWarriorTransform[c].Sort((NumberEntity a, NumberEntity b) =>
                {
                    return System.Math.Sign(a.value - b.value);
                });
                distanceToSpeedTransform[c].Sort((NumberEntity a, NumberEntity b) =>
                {
                    return System.Math.Sign(a.value - b.value);
                });
                distanceToSheildTransform[c].Sort((NumberEntity a, NumberEntity b) =>
                {
                    return System.Math.Sign(a.value - b.value);
                });
                // The operands are reversed here, so runners with the most nearby enemies come
                // first.
                surroundingRunner[c].Sort((NumberEntity a, NumberEntity b) =>
                {
                    return System.Math.Sign(b.value - a.value);
                });
            }
        }
    }

    /// <summary>
    /// A search node for the grid planner. It keeps its parent chain for rebuilding the path and
    /// orders nodes only by Manhattan distance to the target, not by steps taken.
    /// </summary>
    public class NavigationalNode : IComparable<NavigationalNode>
    {
        public NavigationalNode parent;
        public Vector2 location;
        public Vector2 target;
        /// <summary>
        /// Number of steps from the root node; it also gives this node's index in the path array.
        /// </summary>
        public int depth;

        public NavigationalNode(NavigationalNode parent, Vector2 location, Vector2 target)
        {
            this.parent = parent;
            // The location is copied into a new vector, and the depth is one more than the
            // parent's, or 0 for a root.
            this.location = new Vector2(location.x, location.y);
            this.target = target;

            depth = 0;
            if (this.parent != null)
            {
                depth = this.parent.depth + 1;
            }
        }

        public string GetKey()
        {
            // Cell key made of the truncated coordinates, for example "3,7". Fractional positions
            // inside the same cell share a key.
            return ((int)location.x) + "," + ((int)location.y);
        }

        public int GetDistance()
        {
            // Manhattan distance with each axis truncated separately. Location (2,5) with target
            // (6,3) gives 4 + 2 = 6; the planner treats 0 as arrival.
            return (int)System.Math.Abs(target.x - location.x) + (int)System.Math.Abs(target.y - location.y);
        }

        public Vector2[] GetPath()
        {
            // Walks up the parent chain and writes each location at its depth slot, so the result
            // runs from the root at index 0 to this node at the last index.
            Vector2[] path = new Vector2[depth + 1];
            for (NavigationalNode node = this; node != null; node = node.parent)
            {
                path[node.depth] = node.location;
            }
            return path;
        }

        public int CompareTo(NavigationalNode other)
        {
            // Only the sign of the distance difference is used, so nodes at equal distance compare
            // as equal and their order after List.Sort is not fixed.
            return System.Math.Sign(GetDistance() - other.GetDistance());
        }
    }

    /// <summary>
    /// Grid of wall cells over the screen bounds, used for a search between two world points. Cell
    /// counts come from the AI configuration.
    /// </summary>
    public class NavigationalMap
    {
        private bool[,] staticMap;
        private int cellCountH;
        private int cellCountV;
        internal Vector2 cellSize;
        private Vector2 worldMin;
        /// <summary>
        /// Moves a node may try: one cell left, right, down or up, diagonal up-left and up-right,
        /// two cells up, or two up with one to either side.
        /// </summary>
        private Vector2[] allowedActions;

        public NavigationalMap(Game game)
        {
            cellCountH = Game.gameConfiguration.ai.algorithmParam.cellNumberX;
            cellCountV = Game.gameConfiguration.ai.algorithmParam.cellNumberY;
            // Cell size is the screen size divided by the cell count on each axis, so the grid
            // covers the screen bounds exactly.
            cellSize = new Vector2(game.world.screenBounds.dim.x / cellCountH, game.world.screenBounds.dim.y / cellCountV);
            worldMin = game.world.screenBounds.min;
            staticMap = new bool[cellCountH, cellCountV];

            foreach (Entity wall in game.gameState.entities)
            {
                if (wall.inUse)
                {
                    if (wall.isWall)
                    {
                        // Both corners of the wall rect are turned into clamped grid cells, and
                        // every cell between them, inclusive, is marked solid. A wall touching a
                        // cell only at its edge still fills that cell.
                        Vector2 minLoc = GetGridLocation(new Vector2(wall.colliderRect.min.x, wall.colliderRect.min.y));
                        Vector2 maxLoc = GetGridLocation(new Vector2(wall.colliderRect.max.x, wall.colliderRect.max.y));
                        for (int i = (int)minLoc.x; i <= maxLoc.x; i++)
                        {
                            for (int j = (int)minLoc.y; j <= maxLoc.y; j++)
                            {
                                staticMap[i, j] = true;
                            }
                        }
                    }
                }
            }

            string staticMapString = "";
            // Debug dump with the top row first (highest j), one character per cell: 1 for a wall,
            // 0 for open space.
            for (int j = cellCountV - 1; j >= 0; j--)
            {
                for (int i = 0; i < cellCountH; i++)
                {
                    staticMapString += (staticMap[i, j] ? 1 : 0);
                }
                staticMapString += "\n";
            }
            Game.staticLogger.Debug(staticMapString);
            allowedActions = new Vector2[] {
                new Vector2(-1, 0),
                new Vector2(1, 0),
                new Vector2(0, -1),
                new Vector2(0, 1),
                new Vector2(-1, 1),
                new Vector2(1, 1),
                new Vector2(0, 2),
                new Vector2(1, 2),
                new Vector2(-1, 2),
            };
        }

        public Vector2 GetGridLocation(Vector2 worldLoc)
        {
            // Shifts by the world origin, divides by cell size, truncates, then clamps into the
            // grid. With worldMin (-10,-5), cell size (2,2) and a point (-3,0): (7,5) / 2 gives
            // (3,2). Points outside the screen snap to the nearest edge cell.
            Vector2 loc = worldLoc - worldMin;

            loc.x = (int)(loc.x / cellSize.x);
            loc.y = (int)(loc.y / cellSize.y);
            if (loc.x < 0)
            {
                loc.x = 0;
            }

            if (loc.y < 0)
            {
                loc.y = 0;
            }
            if (loc.x >= cellCountH)
            {
                loc.x = cellCountH-1;
            }
            if (loc.y >= cellCountV)
            {
                loc.y = cellCountV - 1;
            }
            return loc;
        }

        public Vector2 GetWorldLocation(Vector2 gridLoc)
        {
            // Inverse of GetGridLocation, but returns the cell centre: cell (3,2) with the numbers
            // above gives (6,4) + (-10,-5) + (1,1) = (-3,0).
            Vector2 worldLoc = new Vector2(gridLoc.x, gridLoc.y);
            worldLoc.x = worldLoc.x * cellSize.x;
            worldLoc.y = worldLoc.y * cellSize.y;
            worldLoc += worldMin;
            worldLoc.x += cellSize.x / 2;
            worldLoc.y += cellSize.y / 2;
            return worldLoc;
        }

        public bool CheckInBound(Vector2 gridLoc)
        {
            // True only for cells inside 0..count-1 on both axes.
            return !(gridLoc.x < 0 || gridLoc.y < 0 || gridLoc.x >= cellCountH || gridLoc.y >= cellCountV);
        }

        private void PrintPath(Vector2[] path)
        {
            string pathString = "";
            foreach (Vector2 node in path)
            {
                pathString += node + "   ";
            }
            Game.staticLogger.Debug("Path Nodes: " + pathString);
        }

        /// <summary>
        /// Greedy best-first search: every loop re-sorts the open list by Manhattan distance and
        /// expands the closest node. The goal test runs when a node is taken out, before the
        /// visited check, so the first node taken at distance 0 ends the search.
        /// </summary>
        public Vector2[] GetPath(Vector2 startWorld, Vector2 endWorld)
        {
            Vector2 start = GetGridLocation(startWorld);
            Vector2 end = GetGridLocation(endWorld);

            List<NavigationalNode> queue = new List<NavigationalNode>();
            queue.Add(new NavigationalNode(null, new Vector2(start.x, start.y), end));

            Dictionary<string, bool> visited = new Dictionary<string, bool>();
            while (queue.Count > 0)
            {
                // Re-sorting the whole list each time costs O(n log n) per expansion; the order
                // comes from NavigationalNode.CompareTo.
                queue.Sort();
                NavigationalNode node = queue[0];
                queue.RemoveAt(0);
                if (node.GetDistance() == 0)
                {

                    // Grid cells are logged first and then each one is turned into its world cell
                    // centre, so the returned points sit mid-cell.
                    Vector2[] path = node.GetPath();
                    PrintPath(path);
                    for (int i = 0; i < path.Length; i++)
                    {
                        path[i] = GetWorldLocation(path[i]);
                    }
                    return path;
                }
                if (visited.ContainsKey(node.GetKey()))
                {
                    continue;
                }
                visited.Add(node.GetKey(), true);
                // Reads the cell directly under the node. A node in the bottom row (y == 0) has
                // no cell below, so nothing holds it up.
                bool hasBlockBelow = (int)node.location.y > 0 && staticMap[(int)node.location.x, (int)node.location.y - 1];
                foreach (Vector2 act in allowedActions)
                {
                    // Without a solid cell directly below, every move with y >= 0 is skipped,
                    // including the sideways ones, so an unsupported node can only step straight
                    // down.
                    if (!hasBlockBelow && act.y >= 0)
                    {
                        continue;
                    }
                    // Candidates outside the grid or on a wall cell are dropped; visited cells are
                    // only filtered when taken off the list, so the same cell can be queued
                    // several times.
                    Vector2 newLoc = new Vector2((int)node.location.x + (int)act.x, (int)node.location.y + (int)act.y);
                    if (CheckInBound(newLoc))
                    {
                        if (!staticMap[(int)newLoc.x, (int)newLoc.y])
                        {
                            queue.Add(new NavigationalNode(node, newLoc, end));
                        }
                    }
                }
            }
            // Reached only when the list runs dry without reaching the end cell; the visited keys
            // are logged for debugging.
            string visitedString = "";
            foreach (string nodeKey in visited.Keys)
            {
                visitedString = visitedString + nodeKey + "   ";
            }
            Game.staticLogger.Debug("Visited Nodes: " + visitedString);

            // On failure the caller gets a one-point path holding the unchanged start world
            // position, not a grid cell centre.
            return new Vector2[1] { startWorld };
        }
    }

    /// <summary>
    /// Binary min-heap stored in a fixed array: index 0 holds the smallest item and the children of
    /// index i sit at 2i+1 and 2i+2.
    /// </summary>
    public class PriorityQueue<T> where T : IComparable<T>
    {
        /// <summary>
        /// Backing storage. Only the first count slots are live; slots past it can still hold stale
        /// values after Pop or Clear.
        /// </summary>
        public T[] array;
        public int capacity;
        private int count;

        public PriorityQueue(int capacity)
        {
            array = new T[capacity];
            this.capacity = capacity;
        }

        /// <summary>
        /// Min-heap sift-up with equal values moved above their parent. Insert does not check
        /// capacity, so inserting more than capacity items throws IndexOutOfRangeException. Clear
        /// only resets count and leaves the old references in the array.
        /// </summary>
        public void Insert(T value)
        {
            int index = count++;
            array[index] = value;
            while (index > 0)
            {
                int parentIdx = Parent(index);
                T parentValue = array[parentIdx];
                int compare = value.CompareTo(parentValue);
                if (compare <= 0)
                {
                    array[parentIdx] = value;
                    array[index] = parentValue;
                    index = parentIdx;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Removes and returns the smallest value: the last leaf takes the root's place and sinks
        /// below every child smaller than it. The queue must not be empty.
        /// </summary>
        public T Pop()
        {
            // The root is saved and the last live item is taken out; it then sinks while a child
            // is smaller. On equal values the loop stops, so the moved item stays above equal
            // children.
            T top = array[0];
            T value = array[--count];
            int index = 0;
            while (Left(index) < count)
            {
                int child = Left(index);
                // Chooses the smaller of the two children; with a tie the left child is kept.
                if (Right(index) < count && array[Right(index)].CompareTo(array[child]) < 0)
                {
                    child = Right(index);
                }
                if (array[child].CompareTo(value) >= 0)
                {
                    break;
                }
                array[index] = array[child];
                index = child;
            }
            array[index] = value;
            return top;
        }

        public void Clear()
        {
            count = 0;
        }

        public bool IsEmpty()
        {
            return count == 0;
        }

        public int Parent(int idx)
        {
            // Integer division gives the parent: index 4 gives 1, and index 0 gives 0, which is
            // why Insert stops at index > 0.
            return (idx - 1) / 2;
        }

        public int Left(int idx)
        {
            // Index 4 has children 9 and 10; Pop treats a child index at or past count as absent.
            return idx * 2 + 1;
        }

        public int Right(int idx)
        {
            return idx * 2 + 2;
        }
    }

    /// <summary>
    /// Pairs a rectangle with a uint id.
    /// </summary>
    public struct RectCollider
    {
        public Rect rect;
        public uint id;

        public RectCollider(Rect rect, uint id)
        {
            this.rect = rect;
            this.id = id;
        }
    }

    /// <summary>
    /// A path under construction: nodes holds the order and visited gives membership lookups. Clear
    /// empties both so the same object can be reused.
    /// </summary>
    public class Path
    {
        public Dictionary<GraphNode, bool> visited = new Dictionary<GraphNode, bool>();
        public List<GraphNode> nodes = new List<GraphNode>();

        public void Clear()
        {
            visited.Clear();
            nodes.Clear();
        }
    }

    public class GraphNode
    {
        /// <summary>
        /// An edge to another GraphNode plus a stored location. Equality and hashing look only at
        /// the target node, so two links to the same node with different locations count as equal.
        /// </summary>
        public struct Link : IEquatable<Link>
        {
            public GraphNode node;
            public Vector2 location;

            public override int GetHashCode()
            {
                return node.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                return Equals((Link)obj);
            }

            public bool Equals(Link obj)
            {
                return node == obj.node;
            }
        }

        public Vector2 location;
        /// <summary>
        /// Created by Set; a node built with the parameterless constructor has no list until Set is
        /// called.
        /// </summary>
        public List<Link> links;
        public uint entityID;
        public bool edgeNode;
        public int linkCount;

        public GraphNode()
        {

        }

        public GraphNode(Vector2 location, uint entityID, bool edgeNode = false)
        {
            Set(location, entityID, edgeNode);
        }

        /// <summary>
        /// Set replaces links with a fresh empty list, so calling it on a used node drops all of
        /// its outgoing links.
        /// </summary>
        public void Set(Vector2 location, uint entityID, bool edgeNode)
        {
            this.location = location;
            this.links = new List<Link>();
            this.entityID = entityID;
            this.edgeNode = edgeNode;
        }

        /// <summary>
        /// A second link to an already-linked node is ignored. The stored location is the other
        /// node's location plus the offset, and the back link uses the negated offset: linking A to
        /// B with offset (5,0) stores B + (5,0) on A and A − (5,0) on B.
        /// </summary>
        public void AddLink(GraphNode node, Vector2 offset, bool inOther = true)
        {
            if (ContainsLink(node))
            {
                return;
            }
            Link link = new Link();
            link.node = node;
            link.location = node.location + offset ;
            links.Add(link);
            linkCount++;
            // With inOther true, the call repeats on the other node with inOther false, which adds
            // the back link without recursing further.
            if (inOther)
            {
                node.AddLink(this, -offset, false);
            }
            else
            {
                node.linkCount++;
            }
        }

        public void AddLink(GraphNode node, bool inOther = true)
        {
            // Link with no offset, so each side stores the other node's own location.
            AddLink(node, Vector2.zero, inOther);
        }

        public void RemoveLink(int index, bool inOther = true)
        {
            // The other node is read before RemoveAt, because the index no longer points at it
            // afterwards. The call on the other node removes its link back to this one.
            GraphNode other = links[index].node;
            links.RemoveAt(index);
            linkCount--;
            if (inOther)
            {
                other.RemoveLink(this, false);
            }
            else
            {
                other.linkCount--;
            }
        }

        public void RemoveLink(GraphNode node, bool inOther = true)
        {
            // Searches from the end and removes only the first match found, which is the last
            // matching link in the list.
            for (int i = links.Count - 1; i >= 0; i--)
            {
                if (links[i].node == node)
                {
                    RemoveLink(i, true);
                    break;
                }
            }
        }

        public bool ContainsLink(GraphNode node)
        {
            // Convenience form of the search below that drops the index.
            bool hasLink = false;
            int index;
            hasLink = ContainsLink(node, out index);
            return hasLink;
        }

        public bool ContainsLink(GraphNode node, out int index)
        {
            // Linear search by node reference; the index is -1 when no link matches.
            bool hasLink = false;
            index = -1;
            for (int i = 0; i < links.Count; i++)
            {
                if (links[i].node == node)
                {
                    hasLink = true;
                    index = i;
                    break;
                }
            }
            return hasLink;
        }
    }

    /// <summary>
    /// A search state for graph search: it wraps a GraphNode, keeps the parent chain and ranks by
    /// fScore. Its CompareTo fits the IComparable constraint of PriorityQueue.
    /// </summary>
    public class AStarNode : IComparable<AStarNode>
    {
        public AStarNode parent;
        public GraphNode node;
        public Vector2 location;
        public GraphNode target;
        public int depth;
        public bool canFly;

        public float cost;
        public float heuristic;
        public float fScore;

        /// <summary>
        /// Set must be called after the parent's own Set, because depth and cost read the parent's
        /// fields. The heuristic is measured from node.location, not from the location argument.
        /// </summary>
        public void Set(Rect screenBounds, AStarNode parent, GraphNode node, Vector2 location, GraphNode target, bool canFly = false)
        {
            this.parent = parent;
            this.node = node;
            this.location = location;
            this.target = target;

            this.depth = 0;
            if (this.parent != null)
            {
                this.depth = this.parent.depth + 1;
            }
            this.canFly = canFly;
            cost = CalculateCost();
            heuristic = CalculateHeuristic(screenBounds);
            // Cost plus heuristic, which CompareTo orders by.
            fScore = cost + heuristic;
        }

        /// <summary>
        /// Walks from this node up to the root, inserting at the front so the list runs start to
        /// end. Each entry is a new GraphNode with the step's location and the node's id and edge
        /// flag, and with no links.
        /// </summary>
        public List<GraphNode> GetPath()
        {
            List<GraphNode> path = new List<GraphNode>();
            for (AStarNode n = this; n != null; n = n.parent)
            {
                path.Insert(0, new GraphNode(n.location, n.node.entityID, n.node.edgeNode));
            }
            return path;
        }

        public int CompareTo(AStarNode obj)
        {
            return fScore.CompareTo(obj.fScore);
        }
        private float CalculateCost()
        {
            float cost = 0;
            // A root costs 0. Each step adds 1, or 0.5 when canFly is set and the node's entityID
            // is uint.MaxValue. A parent at cost 2 gives 2.5 or 3.
            if (parent != null)
            {
                cost = parent.cost;
                if (canFly && node.entityID == uint.MaxValue)
                {
                    cost += 0.5f;
                }
                else
                {
                    cost += 1;
                }
            }
            return cost;
        }

        private float CalculateHeuristic(Rect screenBounds)
        {
            // Takes the shorter of the straight distance and the distance to the target shifted
            // one screen width sideways.
            float warpedHeur = CalculateWarpedDist(screenBounds, node.location, target.location);
            float directHeur = (node.location - target.location).magnitude;
            return System.Math.Min(warpedHeur, directHeur);
        }

        private float CalculateWarpedDist(Rect screenBounds, Vector2 a, Vector2 b)
        {
            Vector2 tb = b;
            // For a positive a.x the target copy moves right by the screen width, otherwise left.
            // With width 20, a at (5,0) and b at (-8,0), tb is (12,0) and the distance is 7,
            // against 13 for the straight line.
            if (a.x > 0)
            {
                tb += new Vector2(screenBounds.width, 0);
            }
            else
            {
                tb -= new Vector2(screenBounds.width, 0);
            }

            return (a - tb).magnitude;
        }
    }

    /// <summary>
    /// Plain settings holder: the screen bounds, solid tile rects keyed by a uint, and grid counts
    /// and cell sizes stored as floats.
    /// </summary>
    public class FlyingGraphParams
    {
        public Rect screenBounds;
        public Dictionary<uint, Rect> solidTiles;
        public float cellCountH;
        public float cellCountV;
        public float cellSizeH;
        public float cellSizeV;
    }
}
