/*
 * Finds routes through a platform graph split into ground, jump, drop and warp node lists, where
 * each node's connection lists hold indices into the list of the matching type. Find picks an
 * optional random waypoint near the goal and an optional warp shortcut, then chains several A*
 * runs into one result list. Each run appends its path goal-first, and the runs are made in
 * reverse travel order, so reading the list from its end walks the route from start to goal. The
 * open and closed lists are shared fields, so searches must not overlap.
 */
using GameLogic.Utility;
using GameLogic.Math;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GameLogic.zzzAIOld
{
    public class Pathfinder
    {
        public List<GraphNode> groundNodes;
        public List<GraphNode> jumpNodes;
        public List<GraphNode> dropNodes;
        public List<GraphNode> warpNodes;

        /// <summary>
        /// warpsByEnd is rebuilt on every Find.
        /// </summary>
        public List<GraphNode> warpsByStart;
        public List<GraphNode> warpsByEnd;

        /// <summary>
        /// Indices into groundNodes.
        /// </summary>
        public int[] waypoints;

        List<int> potentialWaypoints;

        List<PathfinderNode> openList;
        List<PathfinderNode> closedList;

        /// <summary>
        /// Must be assigned before Find runs, because Find reads enabledFeatures.waypoints from it.
        /// </summary>
        internal Blackboard blackboard;

        System.Random rand;

        public Pathfinder(List<GraphNode> groundNodes, List<GraphNode> jumpNodes, List<GraphNode> dropNodes, List<GraphNode> warpNodes, int[] waypoints, System.Random rand)
        {
            this.groundNodes = groundNodes;
            this.jumpNodes = jumpNodes;
            this.dropNodes = dropNodes;
            this.warpNodes = warpNodes;
            openList = new List<PathfinderNode>();
            closedList = new List<PathfinderNode>();
            warpsByStart = new List<GraphNode>();
            warpsByEnd = new List<GraphNode>();
            this.waypoints = waypoints;
            this.potentialWaypoints = new List<int>();
            this.rand = rand;
        }

        /// <summary>
        /// Where two segments meet at a waypoint, that node appears twice in a row in the result.
        /// </summary>
        public void Find(GraphNode startGraphNode, GraphNode endGraphNode, List<PathfinderNode> result)
        {
            // Clear out result list
            result.Clear();

            // Only warps within 10 units (squared 100) of the goal are considered.
            warpsByEnd.Clear();
            foreach(var warpNode in warpNodes)
            {
                var distSq = (warpNode.pos - endGraphNode.pos).squareMagnitude;
                if(distSq <= 100)
                {
                    warpsByEnd.Add(warpNode);
                }
            }

            GraphNode closestEnd = null;
            float closestFound = 0;
            foreach (var end in warpsByEnd)
            {
                // if we are going "down" we only need to grab
                // onto the other side of the wrap.
                if (end.warpType == GraphNode.WarpType.VerticalBottom)
                {
                    continue;
                }

                // The candidate is the warp near the goal; its first warp connection is the one
                // near the start. It is kept only if the squared start-to-entry and exit-to-goal
                // distances sum below the squared direct distance. For example, start (0,0), goal
                // (20,0), entry (1,0) and exit (18,0) give 1 + 4 = 5 < 400. The lowest sum wins.
                var start = warpNodes[end.warpConnections[0]];

                var dE = (endGraphNode.pos - end.pos).squareMagnitude;
                var dS = (start.pos - startGraphNode.pos).squareMagnitude;
                var dBoth = dS + dE;
                var dD = (endGraphNode.pos - startGraphNode.pos).squareMagnitude;

                if (dBoth < dD)
                {
                    if (closestEnd == null || dBoth < closestFound)
                    {
                        closestEnd = end;
                        closestFound = dBoth;
                    }
                }
            }

            potentialWaypoints.Clear();
            GraphNode waypoint = null;
            // When the feature is on, one search in three gathers ground waypoints within about
            // 7.75 units (squared 60) of the goal and picks one at random.
            if (this.blackboard.enabledFeatures.waypoints && rand.Next(3) == 0)
            {
                for (int i = 0; i < this.waypoints.Length; i++)
                {
                    var w = this.groundNodes[this.waypoints[i]];

                    var dist = (w.pos - endGraphNode.pos).squareMagnitude;

                    if (dist <= 60)
                    {
                        this.potentialWaypoints.Add(w.id);
                    }
                }
            }
            if (this.potentialWaypoints.Count > 0)
            {
                waypoint = this.groundNodes[this.potentialWaypoints[rand.Next(this.potentialWaypoints.Count)]];
            }


            // A qualifying warp is used one time in five. Segments are appended last leg first
            // (exit to goal, then waypoint or start to entry), so the walker meets the entry warp
            // immediately followed by the exit warp.
            if (closestEnd != null && rand.Next(5) == 0)
            {
                GraphNode closest = warpNodes[closestEnd.warpConnections[0]];

                if (waypoint != null)
                {
                    FindAStarPath(closestEnd, endGraphNode, result);
                    FindAStarPath(waypoint, closest, result);
                    FindAStarPath(startGraphNode, waypoint, result);
                }
                else
                {
                    FindAStarPath(closestEnd, endGraphNode, result);
                    FindAStarPath(startGraphNode, closest, result);

                }
            }
            else
            {
                if (waypoint != null)
                {
                    FindAStarPath(waypoint, endGraphNode, result);
                    FindAStarPath(startGraphNode, waypoint, result);
                }
                else
                {
                    FindAStarPath(startGraphNode, endGraphNode, result);
                }
            }
        }

        public List<PathfinderNode> FindAStarPath(GraphNode startGraphNode, GraphNode endGraphNode)
        {
            return this.FindAStarPath(startGraphNode, endGraphNode, new List<PathfinderNode>());
        }

        /// <summary>
        /// Appends to finalPath rather than replacing it, which lets Find concatenate segments. If
        /// the open list empties before the goal is reached, the path is built back from the last
        /// node closed instead.
        /// </summary>
        public List<PathfinderNode> FindAStarPath(GraphNode startGraphNode, GraphNode endGraphNode, List<PathfinderNode> finalPath)
        {
            openList.Clear();
            closedList.Clear();

            PathfinderNode startNode = new PathfinderNode(startGraphNode, endGraphNode, 0);
            openList.Add(startNode);

            //While the open list isn't empty, perform the A* pathfinding algorithm
            while (openList.Count > 0)
            {
                //Looks for the node in the open list with the lowest f value. This is the best candidate to explore, so set it to the current node
                PathfinderNode current = null;
                int index = 0;
                // Linear scan for the lowest f; ties keep the earliest entry.
                for (int i = 0; i < openList.Count; i++)
                {
                    if (openList[i].IsJumpNode && closedList.Count == 0) //skip jump nodes in the beginning
                        continue;

                    if (current == null || openList[i].f < current.f)
                    {
                        current = openList[i];
                        index = i;
                    }
                }

                //The current node is the end node, so we have found a path! Add the path to the final list and break out of the loop
                if (current.graphNode.Equals(endGraphNode))
                {
                    closedList.Add(current);
                    break;
                }

                //Remove the current node from the open list and add it to the closed list because we have explored it
                openList.RemoveAt(index);
                closedList.Add(current);

                //Process all successors of the current path node
                for (int i = 0; i < current.graphNode.groundConnections.Count; i++)
                {
                    // Each successor is a new node given the current node's g as its base cost,
                    // with the node list chosen by connection type.
                    PathfinderNode successor = new PathfinderNode(groundNodes[current.graphNode.groundConnections[i]], endGraphNode, current.g);

                    if (current.graphNode.IsJumpNode)
                    {
                        //ignore nodes behind us if we have just jumped to this node
                        // ^>
                        if ((current.cameFrom.pos.x > current.pos.x && successor.pos.x > current.pos.x)
                            // <^
                            || (current.cameFrom.pos.x < current.pos.x && successor.pos.x < current.pos.x))
                        {
                            continue;
                        }
                    }


                    ProcessSuccessor(current, successor);
                }

                for (int i = 0; i < current.graphNode.jumpConnections.Count; i++)
                {
                    PathfinderNode successor = new PathfinderNode(jumpNodes[current.graphNode.jumpConnections[i]], endGraphNode, current.g);
                    ProcessSuccessor(current, successor);
                }

                for (int i = 0; i < current.graphNode.dropConnections.Count; i++)
                {
                    PathfinderNode successor = new PathfinderNode(dropNodes[current.graphNode.dropConnections[i]], endGraphNode, current.g);
                    ProcessSuccessor(current, successor);
                }

                for (int i = 0; i < current.graphNode.warpConnections.Count; i++)
                {
                    PathfinderNode successor = new PathfinderNode(warpNodes[current.graphNode.warpConnections[i]], endGraphNode, current.g);
                    ProcessSuccessor(current, successor);
                }
            }

            return ConstructFinalPath(finalPath);
        }

        /// <summary>
        /// Snaps the start position to the nearest ground node.
        /// </summary>
        public void Find(Vector2 startPos, GraphNode endNode, List<PathfinderNode> result)
        {
            var start = this.FindClosestNode(startPos);
            this.Find(start, endNode, result);
        }

        public void Find(Vector2 startPos, Vector2 endPos, List<PathfinderNode> result)
        {
            var start = this.FindClosestNode(startPos);
            var end = this.FindClosestNode(endPos);
            this.Find(start, end, result);
        }

        /// <summary>
        /// Starts from the last closed node, which is the goal when the search succeeded, and
        /// follows cameFrom back to the start node, appending each node so the start ends up last.
        /// </summary>
        List<PathfinderNode> ConstructFinalPath(List<PathfinderNode> result)
        {
            PathfinderNode current = closedList[closedList.Count - 1];
            result.Add(current);

            while (current.cameFrom != null)
            {
                result.Add(current.cameFrom);

                current = current.cameFrom;
            }

            return result;
        }

        /// <summary>
        /// A successor is dropped if its graph node is already closed, or if an open entry for it
        /// has a strictly lower g. Otherwise it is added, so several open entries for one graph
        /// node can coexist.
        /// </summary>
        void ProcessSuccessor(PathfinderNode current, PathfinderNode successor)
        {
            successor.cameFrom = current;
            bool inList = false;
            foreach (PathfinderNode closed in closedList)
            {
                if (closed.graphNode.Equals(successor.graphNode))
                {
                    inList = true;
                    break;
                }
            }

            if (inList)
                return;

            foreach (PathfinderNode open in openList)
            {
                if (open.graphNode.Equals(successor.graphNode) && open.g < successor.g)
                {
                    inList = true;
                    break;
                }
            }

            if (inList)
                return;

            openList.Add(successor);
        }

        /// <summary>
        /// Linear scan over ground nodes only, by Euclidean distance. Because the test is &lt;=, a
        /// later node wins a tie, and an empty list returns null.
        /// </summary>
        public GraphNode FindClosestNode(Vector2 pos)
        {
            GraphNode closest = null;
            Vector2 offset = Vector2.zero;
            float distance = 0.0f;
            for (int i = 0; i < groundNodes.Count; i++)
            {
                var current = groundNodes[i];

                offset = current.pos - pos;

                float newDist = offset.magnitude;

                if (closest == null || newDist <= distance)
                {
                    closest = current;
                    distance = newDist;
                }

            }

            return closest;
        }
    }
}
