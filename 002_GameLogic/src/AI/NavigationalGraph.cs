/*
 * Builds a waypoint graph over the level's platform tops and searches it with A*-style AStarNode
 * records. InitializeRunnerGraph runs a fixed pipeline. It merges touching flat walls, places
 * nodes along each platform top, adds neighbour, warp and jump links, prunes redundant links and
 * blocked nodes, then adds fall and berry links and drops isolated nodes. InitializeFlyingGraph
 * first builds that runner graph, keeps only its axis-aligned links, then adds a grid of free
 * nodes linked to each other and to the runner nodes. Offsets of one screen width or height
 * connect nodes across opposite screen edges. Either Initialize method must run before GetPath,
 * because it creates the shared priority queue.
 */
using System;
using System.Collections.Generic;
using static GameLogic.AI.AIManager;
using GameLogic.Utility;
using GameLogic.Math;

namespace GameLogic.AI
{
  public class NavigationalGraph
  {
    /// <summary>
    /// Pooled search records; GetPath clears the pool at the start of each query and draws one
    /// record per queued entry, so records are recycled across queries.
    /// </summary>
    private ObjectPool<AStarNode> aStarNodePool = ObjectPoolFactory.Create<AStarNode>();

    /// <summary>
    /// Every waypoint GetClosest and GetPath search; the build steps append to it, remove from it
    /// by index and scan all of it for neighbours.
    /// </summary>
    public List<GraphNode> nodes;
    /// <summary>
    /// Filled in pairs by GenerateNodesForColliders, left end then right end of each platform, so
    /// an even index is a left end and an odd one a right end until RemoveUnreachableNodes drops
    /// entries; null until InitializeRunnerGraph runs.
    /// </summary>
    public List<GraphNode> edgeNodes; // nodes on the edges of platforms used for warping through walls and doing up down jumps

    /// <summary>
    /// Passed to every AStarNode.Set call; true only after InitializeFlyingGraph finishes.
    /// </summary>
    private bool isFlyGraph;
    /// <summary>
    /// Its width and height are the shifts used for links across screen edges, and its min and max
    /// bound the flying grid.
    /// </summary>
    private Rect screenBounds;
    /// <summary>
    /// Created by both Initialize methods with capacity nodes.Count.
    /// </summary>
    private PriorityQueue<AStarNode> priorityQueue;
    private Memory memory;
    
    /// <summary>
    /// Only captures the bounds and memory; the graph stays empty until an Initialize method runs.
    /// </summary>
    public NavigationalGraph(Game game, Memory memory)
    {
      nodes = new List<GraphNode>();
      screenBounds = game.world.screenBounds;
      this.memory = memory;
    }

    public void InitializeFlyingGraph(Game game) 
    {
      //determines solid tiles
      var solidTiles = new Dictionary<uint, Rect>();
      var flyNodes = new List<GraphNode>();

      foreach (var entity in game.gameState.entities)
      {
        if (entity.inUse == false) continue;
        if (entity.entityType == Entity.EntityType.Wall)
        {
          solidTiles.Add(entity.id, entity.colliderRect);
        }
      }

      //runner initialization
      InitializeRunnerGraph(game);
      // Runner links that are neither horizontal nor vertical are dropped: a link survives only if
      // its x or its y is within 0.1 of the node's. Walking the list backwards keeps indices valid
      // as RemoveLink shifts it.
      foreach (var node in nodes)
      {
        for (var i = node.links.Count - 1; i >= 0; i--)
        {
          var link = node.links[i];
          if (System.Math.Abs(node.location.x - link.location.x) < 0.1 ||
              System.Math.Abs(node.location.y - link.location.y) < 0.1)
          {
            continue;
          }
          node.RemoveLink(i);
        }
      }

      //parameters for the graph generation for flying
      var graphParams = new FlyingGraphParams
      {
        screenBounds = screenBounds,
        solidTiles = solidTiles,
        cellCountH = Game.gameConfiguration.ai.algorithmParam.cellNumberX,
        cellCountV = Game.gameConfiguration.ai.algorithmParam.cellNumberY,
        cellSizeH = screenBounds.dim.x / Game.gameConfiguration.ai.algorithmParam.cellNumberX,
        cellSizeV = screenBounds.dim.y / Game.gameConfiguration.ai.algorithmParam.cellNumberY
      };

      //establish the nodes we want to use
      for (float x = screenBounds.min.x; x < screenBounds.max.x; x += graphParams.cellSizeH)
      {
        // Grid points step one cell from the bounds' minimum up to but not including the maximum;
        // e.g. a 40-wide screen with 20 cells gives x = min, min+2, ..., min+38.
        for (float y = screenBounds.min.y; y < screenBounds.max.y; y += graphParams.cellSizeV)
        {
          var potentialNode = new Vector2(x, y);
          var doesThisNodeAlreadyExist = false;
          foreach (var node in nodes)
          {
            // A point within 1 unit of an existing runner node is skipped so the grid does not
            // duplicate it.
            if ((node.location - potentialNode).magnitude < 1f)
            {
              doesThisNodeAlreadyExist = true;
              break;
            }
          }
          if(doesThisNodeAlreadyExist) {continue;}
          // rule out nodes on the edges of solid tiles
          bool onWall = false;
          // A point is also skipped when within 1 unit of a wall's long side: top or bottom for a
          // tile at least as wide as tall, left or right otherwise, and only inside that side's
          // span.
          foreach (var tile in solidTiles)
          {
            if (tile.Value.width >= tile.Value.height)
            {
              if (potentialNode.x >= tile.Value.min.x && potentialNode.x <= tile.Value.max.x)
              {
                if (System.Math.Abs(potentialNode.y - tile.Value.min.y) < 1f || System.Math.Abs(potentialNode.y - tile.Value.max.y) < 1f)
                {
                  onWall = true;
                  break;
                }
              }
            }
            else
            {
              if (potentialNode.y >= tile.Value.min.y && potentialNode.y <= tile.Value.max.y)
              {
                if (System.Math.Abs(potentialNode.x - tile.Value.min.x) < 1f || System.Math.Abs(potentialNode.x - tile.Value.max.x) < 1f)
                {
                  onWall = true;
                  break;
                }
              }
            }
          }
          if(onWall) {continue;}
          // uint.MaxValue marks a node as belonging to no wall.
          flyNodes.Add(new GraphNode(potentialNode, uint.MaxValue));
        }
      }

      // Links grid nodes up to one cell diagonal plus 0.1 apart. The second and third passes shift
      // each node by one screen width or height, so nodes on opposite edges join, with the link
      // carrying the negated shift.
      LinkCloseNodes(graphParams, flyNodes, Vector2.zero);
      LinkCloseNodes(graphParams, flyNodes, new Vector2(screenBounds.width, 0f));
      LinkCloseNodes(graphParams, flyNodes, new Vector2(0f, screenBounds.height));

      // links as long as no collision, goes left and right only
      foreach (var node in flyNodes)
      {
        // Searches only runner nodes, since flyNodes are not yet in nodes. A candidate must lie
        // level with or below the grid node, within 60 degrees of horizontal.
        var nodesInDistance = GetNodeInDistance(node, System.Math.Sqrt(graphParams.cellSizeH * graphParams.cellSizeH + graphParams.cellSizeV * graphParams.cellSizeV) + 0.1f, 0.0,60);
        nodesInDistance.Sort((a, b) =>
        {
          return System.Math.Sign((a.location - node.location).magnitude - (b.location - node.location).magnitude);
        });
        var linkCount = 0;
        foreach (var otherNode in nodesInDistance)
        {
          var noCollision = true;
          foreach (var tile in solidTiles)
          {
            if (CheckLineRectCollision(node.location, otherNode.location, tile.Value))
            {
              noCollision = false;
              break;
            }
          }
          if (noCollision)
          {
            node.AddLink(otherNode);
            linkCount++;
          }
          // Candidates are tried nearest first and the loop stops at the first clear link, so each
          // grid node gets at most one link into the runner graph.
          if (linkCount >= 1)
          {
            break;
          }      
        }
      }

      // Appending only now keeps grid nodes out of the runner search above; the queue is then
      // sized for the combined list.
      nodes.AddRange(flyNodes);
      isFlyGraph = true;
      priorityQueue = new PriorityQueue<AStarNode>(nodes.Count);
    }

    public void InitializeRunnerGraph(Game game)
    {
      // Height above a platform's top at which its nodes are placed.
      float epsilon = 0.01f;
      var colliders = new List<RectCollider>();
      edgeNodes = new List<GraphNode>();
      var groups = new Dictionary<uint, List<GraphNode>>();
      var solidTiles = new Dictionary<uint, Rect>();
      var berryStacks = new List<Entity>();
      var berryHoles = new List<Entity>();
      foreach (var entity in game.gameState.entities)
      {
        if (entity.inUse == false) continue;
        switch (entity.entityType)
        {
          case Entity.EntityType.Wall:
            solidTiles.Add(entity.id, entity.colliderRect);
            // Walls reaching within 1 unit of the screen top stay in solidTiles for collision
            // tests but get no nodes. Of the rest, only walls at least as wide as tall become
            // platforms.
            if (entity.colliderRect.max.y >= screenBounds.max.y - 1) { break; }
            if (entity.colliderRect.width >= entity.colliderRect.height) 
            { 
              colliders.Add(new RectCollider(entity.colliderRect, entity.id));
              // Inside the switch this continue moves to the next entity, the same effect as
              // break.
              continue;
            }
            break;
          case Entity.EntityType.BerryStack:
            // Only tilted berry stacks get a jump node; a stack with rotation approximately zero
            // is ignored.
            bool isFlat = Mathf.Approximately(entity.rotationInRadians, 0);
            if (!isFlat) { berryStacks.Add(entity); }
            break;
          case Entity.EntityType.BerryDeposit:
            berryHoles.Add(entity);
            break;
        }
      }

      // Order matters. Merging rewrites solidTiles before nodes take collider ids, and later steps
      // look tiles up by those ids. Jump links rely on edge-node parity before
      // RemoveUnreachableNodes breaks it. Orphan pruning runs last to catch nodes isolated by any
      // earlier step.
      MergeColliders(colliders, solidTiles);
      GenerateNodesForColliders(colliders, solidTiles, groups, epsilon);
      LinkColliderNodes(game, solidTiles);
      PruneConnections(groups);
      RemoveUnreachableNodes(solidTiles);
      GenerateFallNodes(solidTiles);
      GenerateJumpNodes(solidTiles, berryStacks, berryHoles);
      PruneOrphanNodes(solidTiles);

      isFlyGraph = false;
      priorityQueue = new PriorityQueue<AStarNode>(nodes.Count);
    }

    /// <summary>
    /// Clears this node's links before dropping it. RemoveLink takes each one off the other node
    /// too, so no node keeps a link to it.
    /// </summary>
    private void RemoveNode(int index)
    {
      var node = nodes[index];
      for (var i = node.links.Count - 1; i >= 0; i--)
      {
        node.RemoveLink(i);
      }
      nodes.RemoveAt(index);
    }

    /// <summary>
    /// Linear scan over every node; returns null when nodes is empty, and on equal distances the
    /// earlier node wins because the comparison is strict.
    /// </summary>
    public GraphNode GetClosest(Vector2 point)
    {
      GraphNode closestNode = null;
      var bestLength = double.MaxValue;
      foreach (var node in nodes)
      {
        double length = (point - node.location).magnitude;
        if (length < bestLength)
        {
          bestLength = length;
          closestNode = node;
        }
      }
      return closestNode;
    }

    /// <summary>
    /// Searches from the node nearest start to the node nearest end and writes the route into
    /// path.nodes. A node may be queued several times; path.visited lets only its first pop expand
    /// its links.
    /// </summary>
    public void GetPath(Path path, Vector2 start, Vector2 end)
    {
      var startLocation = GetClosest(start);
      var endLocation = GetClosest(end);

      // Resetting pool, queue and path first lets the same Path and graph serve repeated queries.
      aStarNodePool.Clear();
      priorityQueue.Clear(); 
      path.Clear();

      var startNode = aStarNodePool.New();
      startNode.Set(screenBounds, null, startLocation, startLocation.location, endLocation, isFlyGraph);
      priorityQueue.Insert(startNode);

      while(priorityQueue.IsEmpty() == false)
      {
        var node = priorityQueue.Pop();
        // The goal test happens on pop, not on insert, so the search ends the first time the end
        // node leaves the queue.
        if (node.node == endLocation)
        {
          path.nodes = node.GetPath();
          return;
        }
        else
        {
          if (path.visited.ContainsKey(node.node))
          {
            continue;
          }
          else
          {
            path.visited.Add(node.node, true);
          }
        }
        foreach (var pair in node.node.links)
        {
          var other = aStarNodePool.New();
          other.Set(screenBounds, node, pair.node, pair.location, endLocation, isFlyGraph);
          priorityQueue.Insert(other);
        }
      }

      // On failure, just stay at the start
      if(priorityQueue.IsEmpty()) 
      {
        // When the queue drains without reaching the end, the path is one node at the raw start
        // position rather than at a graph node.
        path.nodes = new List<GraphNode> { new GraphNode(start, uint.MaxValue, false) };
      }
    }

    List<GraphNode> GetNodeInDistance(GraphNode node, double distance, double minAngle = 0.0, double maxAngle = 60.0)
    {
      return GetNodeInDistance(node, Vector2.zero, distance, minAngle, maxAngle);
    }

    /// <summary>
    /// Keeps nodes whose vertical gap from the shifted location is under distance and whose
    /// straight distance is under twice it. The direction from candidate to location must also lie
    /// within [minAngle, maxAngle] of either horizontal, so only candidates level with or below the
    /// location pass. Example with distance 3: a node 2 right and 1 below gives diff (-2, 1), angle
    /// about 153, inside 120 to 180, so it is kept.
    /// </summary>
    List<GraphNode> GetNodeInDistance(GraphNode node, Vector2 offset, double distance, double minAngle = 0.0, double maxAngle = 60.0)
    {
      var location = node.location + offset;
      var nodes = new List<GraphNode>();
      foreach (var graphNode in this.nodes)
      {
        if (graphNode == node) { continue; }
        var diff = location - graphNode.location;
        var length = diff.magnitude;
        var angle = System.Math.Atan2(diff.y, diff.x) * 180.0 / System.Math.PI;
        if (System.Math.Abs(diff.y) < distance && length < 2.0 * distance)
        {
          if ((angle >= minAngle && angle <= maxAngle) ||
              (angle >= 180.0 - maxAngle && angle <= 180.0 - minAngle)
             )
          {
            nodes.Add(graphNode);
          }
        }
      }
      return nodes;
    }

    /// <summary>
    /// Order-insensitive match by reference: {a, b} equals {b, a}.
    /// </summary>
    bool IsPairInList(GraphNode[] pair, List<GraphNode[]> list)
    {
      foreach (var item in list)
      {
        if (pair[0] == item[0] && pair[1] == item[1] || 
            pair[0] == item[1] && pair[1] == item[0])
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns the g1-to-g2 links that should be removed. For each node in g1, its shortest link
    /// into g2 is kept, and all other links between the groups are returned.
    /// </summary>
    List<GraphNode[]> GetLinksToRemoveBetweenGroups(List<GraphNode> g1, List<GraphNode> g2)
    {
      var pairs = new List<GraphNode[]>();
      var shortestPairs = new List<GraphNode[]>();
      foreach (var node in g1)
      {
        var shortestPair = new GraphNode[2];
        var shortestLength = double.MaxValue;
        foreach (var other in g2)
        {
          if (node.ContainsLink(other, out int link))
          {
            var pair = node.links[link];
            pairs.Add(new[] { node, other });
            // Length is measured to the link's stored location, not to other.location.
            if ((node.location - pair.location).magnitude < shortestLength)
            {
              shortestLength = (node.location - pair.location).magnitude;
              shortestPair[0] = node;
              shortestPair[1] = other;
            }
          }
        }
        if (shortestPair[0] != null)
        {
          shortestPairs.Add(shortestPair);
        }
      }
      // i-- after RemoveAt re-examines the element that shifted into slot i. Because IsPairInList
      // ignores order, a link whose reverse is some node's shortest pair also survives.
      for (var i = 0; i < pairs.Count; i++)
      {
        var pair = pairs[i];
        if (IsPairInList(pair, shortestPairs))
        {
          pairs.RemoveAt(i--);
        }
      }
      return pairs;
    }

    /// <summary>
    /// Segment crossing test from the 2D cross-product formula: t is the parameter along the second
    /// segment and u along the first. Only crossings strictly inside both segments count, so
    /// touching at an endpoint, parallel or collinear overlap, or a zero-length segment returns
    /// false.
    /// </summary>
    bool CheckLinesCollision(Vector2 start1, Vector2 dir1, Vector2 start2, Vector2 dir2)
    {
      double denominator = dir2.x * dir1.y - dir2.y * dir1.x;
      if (denominator == 0.0) 
      { 
        return false; 
      }
      double t = ((start1.x - start2.x) * dir1.y - (start1.y - start2.y) * dir1.x) / denominator;
      double u = ((start1.x - start2.x) * dir2.y - (start1.y - start2.y) * dir2.x) / denominator;
      return t > 0.0 && t < 1.0 && u > 0.0 && u < 1.0;
    }

    /// <summary>
    /// Tests the segment against the rect's bottom, left, top and right edges in turn. Only proper
    /// edge crossings count, so a segment wholly inside the rect, one running along an edge, or one
    /// merely ending on an edge is not a hit.
    /// </summary>
    bool CheckLineRectCollision(Vector2 start, Vector2 end, GameLogic.Math.Rect rect)
    {
      var dir1 = end - start;
      var dir2x = new Vector2(rect.max.x - rect.min.x, 0f);
      var dir2y = new Vector2(0f, rect.max.y - rect.min.y);
      if (CheckLinesCollision(start, dir1, rect.min, dir2x)) return true;
      else if (CheckLinesCollision(start, dir1, rect.min, dir2y)) return true;
      else if (CheckLinesCollision(start, dir1, new Vector2(rect.min.x, rect.max.y), dir2x)) return true;
      else if (CheckLinesCollision(start, dir1, new Vector2(rect.max.x, rect.min.y), dir2y)) return true;
      else return false;
    }

    /// <summary>
    /// Strict interior test: a point on the boundary is outside.
    /// </summary>
    bool CheckPointRectCollision(Vector2 point, GameLogic.Math.Rect rect)
    {
      if (point.x <= rect.min.x) return false;
      if (point.x >= rect.max.x) return false;
      if (point.y <= rect.min.y) return false;
      if (point.y >= rect.max.y) return false;
      return true;
    }

    /// <summary>
    /// Adds jump links from each platform end to lower nodes close beside it. With the
    /// screen-height offset, the end is treated as moved by that offset, so links span the vertical
    /// wrap and carry the negated offset.
    /// </summary>
    void CreateJumpNodesForEdgeNodes(Dictionary<uint, GameLogic.Math.Rect> solidTiles, Vector2 offset)
    {
      for (int i = 0; i < edgeNodes.Count; i++) // jump up down connections
      {
        var niceNode = edgeNodes[i];
        var iLocation = niceNode.location + offset;

        // Candidates lie level with or below the shifted end, within 65 degrees of horizontal,
        // under 3 units vertically and under 6 away.
        var possibleJumpNodes = GetNodeInDistance(niceNode, offset, 3.0, 0.0, 65.0);
        var otherVector = -offset;
        foreach (var possibleJumpNode in possibleJumpNodes)
        {
          //if jumpNode is 3 or more to the left or right of node, skip
          if (System.Math.Abs(possibleJumpNode.location.x - iLocation.x) >= 3.0) { continue; }

          //get dat index for targeting
          var jumpNodeIndex = edgeNodes.IndexOf(possibleJumpNode);
          // An even index is a left platform end. It links only to candidates further left: right
          // ends of other platforms always, non-edge nodes only if the segment misses that node's
          // tile, and left ends never. The odd branch mirrors this for right ends. IndexOf gives
          // -1 for non-edge nodes, and -1 % 2 is -1 in C#, so neither parity test matches them.
          if (i % 2 == 0)
          {
            //if the dudes are going left, might as well attach to the bottom of edges
            if (iLocation.x - possibleJumpNode.location.x > 0) //if above on the right side
            {
              if (jumpNodeIndex % 2 == 1)
              {
                niceNode.AddLink(possibleJumpNode, otherVector);
              }
              if (jumpNodeIndex == -1)
              {
                // Only the candidate's own tile, looked up by its entityID, is checked here.
                if (!CheckLineRectCollision(iLocation, possibleJumpNode.location, solidTiles[possibleJumpNode.entityID]))
                {
                  niceNode.AddLink(possibleJumpNode, otherVector);
                }
              }
            }
          }
          else
          {
            if (iLocation.x - possibleJumpNode.location.x < 0) //if above on the left side
            {
              if (jumpNodeIndex % 2 == 0)
              {
                niceNode.AddLink(possibleJumpNode, otherVector);
              }
              if (jumpNodeIndex == -1)
              {
                if (!CheckLineRectCollision(iLocation, possibleJumpNode.location, solidTiles[possibleJumpNode.entityID]))
                {
                  niceNode.AddLink(possibleJumpNode, otherVector);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Repeats whole passes until one makes no merge. Two colliders with approximately equal center
    /// y whose ends meet become one rect, from the left one's min to the right one's max. The
    /// result keeps the id of the higher-indexed collider, and the other id leaves solidTiles.
    /// Example: [0,2] and [2,5] at equal height become [0,5].
    /// </summary>
    void MergeColliders(List<RectCollider> colliders, Dictionary<uint, GameLogic.Math.Rect> solidTiles)
    {
      var merged = true;
      while (merged)
      {
        merged = false;
        for (int i = colliders.Count - 1; i >= 0; --i)
        {
          for (int j = i - 1; j >= 0; --j)
          {
            var collider1 = colliders[i];
            var collider2 = colliders[j];
            if (Mathf.Approximately(collider1.rect.center.y, collider2.rect.center.y))
            {
              if (Mathf.Approximately(collider1.rect.max.x, collider2.rect.min.x))
              {
                merged = true;
                collider1.rect = new Rect(collider1.rect.min, collider2.rect.max);
                // Removing j, which is below i, shifts the merged collider down one slot; i--
                // keeps i pointing at it for the rest of the inner loop.
                colliders[i--] = collider1;
                colliders.RemoveAt(j);
                solidTiles[collider1.id] = collider1.rect;
                solidTiles.Remove(collider2.id);
                continue;
              }
              if (Mathf.Approximately(collider1.rect.min.x, collider2.rect.max.x))
              {
                merged = true;
                collider1.rect = new Rect(collider2.rect.min, collider1.rect.max);
                colliders[i--] = collider1;
                colliders.RemoveAt(j);
                solidTiles[collider1.id] = collider1.rect;
                solidTiles.Remove(collider2.id);
                continue;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Every collider gets a group, possibly empty. Platforms wider than 1 first get left and right
    /// end nodes, in that order. The second loop then empties colliders as a queue: each rect wider
    /// than 1 gets a midpoint node, and halves wider than 2 are queued under the same id. A
    /// platform spanning x 0 to 8 thus gets nodes at 0, 2, 4, 6 and 8.
    /// </summary>
    void GenerateNodesForColliders(List<RectCollider> colliders, Dictionary<uint, GameLogic.Math.Rect> solidTiles, Dictionary<uint, List<GraphNode>> groups, float epsilon)
    {
      foreach (var rectangle in colliders)
      {
        var collider = rectangle;
        groups.Add(collider.id, new List<GraphNode>());
        var rect = collider.rect;
        if (rect.dim.x > 1f)
        {
          nodes.Add(new GraphNode(new Vector2(collider.rect.min.x, collider.rect.max.y + epsilon), collider.id, true));
          edgeNodes.Add(nodes[nodes.Count - 1]);
          groups[collider.id].Add(nodes[nodes.Count - 1]);
          nodes.Add(new GraphNode(new Vector2(collider.rect.max.x, collider.rect.max.y + epsilon), collider.id, true));
          edgeNodes.Add(nodes[nodes.Count - 1]);
          groups[collider.id].Add(nodes[nodes.Count - 1]);
        }
      }
      while (colliders.Count > 0)
      {
        var collider = colliders[0];
        colliders.RemoveAt(0);
        var node = new Vector2(
          (collider.rect.min.x + collider.rect.max.x) / 2.0f,
          collider.rect.max.y + epsilon
        );
        if (collider.rect.width > 1f)
        {
          nodes.Add(new GraphNode(node, collider.id));
          groups[collider.id].Add(nodes[nodes.Count - 1]);
        }
        var left = new Rect(
          new Vector2(collider.rect.min.x, collider.rect.min.y),
          new Vector2(node.x, collider.rect.max.y)
        );
        var right = new Rect(
          new Vector2(node.x, collider.rect.min.y),
          new Vector2(collider.rect.max.x, collider.rect.max.y)
        );
        if(left.width > 2f) {
          colliders.Add(new RectCollider(left, collider.id));
        }
        if(right.width > 2f) {
          colliders.Add(new RectCollider(right, collider.id));
        }
      }
    }

    /// <summary>
    /// Each node first links to its nearest horizontal neighbour on each side; warp links and jump
    /// links at no offset and at one screen height follow. All of these are later subject to
    /// PruneConnections.
    /// </summary>
    void LinkColliderNodes(Game game, Dictionary<uint, GameLogic.Math.Rect> solidTiles)
    {
      foreach (var node in nodes)
      {
        LinkLeftAndRightNodes(node, solidTiles);
      }
      CreateHorizontalLinksThroughWarps();
      CreateJumpNodesForEdgeNodes(solidTiles, Vector2.zero);
      CreateJumpNodesForEdgeNodes(solidTiles, new Vector2(0f, screenBounds.height));
    }

    /// <summary>
    /// Keeps candidates within 0.1 vertically of n, splits them by side, and links n to the nearest
    /// on each side only when no tile lies between. A candidate at exactly n's x joins neither
    /// side.
    /// </summary>
    void LinkLeftAndRightNodes(GraphNode n, Dictionary<uint, GameLogic.Math.Rect> solidTiles)
    {
      var nodesInDistance = GetNodeInDistance(n, 3.0);
      var leftNearestNodes = new List<GraphNode>();
      var rightNearestNodes = new List<GraphNode>();
      foreach (var node in nodesInDistance)
      {
        if (System.Math.Abs(n.location.y - node.location.y) < 0.1)
        {
          if (n.location.x - node.location.x < 0)
          {
            leftNearestNodes.Add(node);
            continue;
          }
          else if (n.location.x - node.location.x > 0)
          {
            rightNearestNodes.Add(node);
            continue;
          }
        }
      }

      rightNearestNodes.Sort((a, b) =>
      {
        return System.Math.Sign(System.Math.Abs(a.location.x - n.location.x) - System.Math.Abs(b.location.x - n.location.x));
      });
      leftNearestNodes.Sort((a, b) =>
      {
        return System.Math.Sign(System.Math.Abs(a.location.x - n.location.x) - System.Math.Abs(b.location.x - n.location.x));
      });

      if (rightNearestNodes.Count > 0)
      {
        AddLinkIfNoCollision(solidTiles, n, rightNearestNodes[0]);
      }
      if (leftNearestNodes.Count > 0)
      {
        AddLinkIfNoCollision(solidTiles, n, leftNearestNodes[0]);
      }
    }

    void AddLinkIfNoCollision(Dictionary<uint, GameLogic.Math.Rect> solidTiles, GraphNode node, GraphNode otherNode)
    {
      // The link is added only when no tile is crossed.
      bool hasCollision = false;
      foreach (var tile in solidTiles)
      {
        GameLogic.Math.Rect rect = tile.Value;
        if (CheckLineRectCollision(node.location, otherNode.location, rect))
        {
          hasCollision = true;
          break;
        }
      }
      if (!hasCollision)
      {
        node.AddLink(otherNode);
      }
    }

    /// <summary>
    /// Links an edge node to any other edge node one screen width to its right, within 0.1 in x and
    /// at approximately the same y; the link carries -(width + 2, 0).
    /// </summary>
    void CreateHorizontalLinksThroughWarps()
    {
      var screenOffset = new Vector2(screenBounds.width, 0f);
      foreach (var node in edgeNodes)
      {
        foreach (var otherNode in edgeNodes)
        {
          if (node == otherNode)
          {
            continue;
          }

          var thisOffsetLocation = node.location + screenOffset;
          if (Mathf.Approximately(thisOffsetLocation.x - otherNode.location.x, 0.0f, 0.1f)
            && Mathf.Approximately(thisOffsetLocation.y - otherNode.location.y, 0.0f))
          {
            var offset = new Vector2(2f, 0f);
            node.AddLink(otherNode, -(screenOffset + offset));
          }
        }
      }
    }

    /// <summary>
    /// Links each node, shifted by offset, to any node of the list within one cell diagonal plus
    /// 0.1 whose segment crosses no tile. Example: cells 2 by 1.5 give a diagonal of 2.5 and a
    /// reach of 2.6, so orthogonal and diagonal neighbours join but nodes two cells away do not.
    /// </summary>
    void LinkCloseNodes(FlyingGraphParams graphParams, List<GraphNode> nodes, Vector2 offset)
    {
      foreach (var node in nodes)
      {
        var actualLocation = node.location + offset;
        foreach (var otherNode in nodes)
        {
          if ((actualLocation - otherNode.location).magnitude <= System.Math.Sqrt(graphParams.cellSizeH * graphParams.cellSizeH + graphParams.cellSizeV * graphParams.cellSizeV) + 0.1f)
          {
            bool noCollision = true;
            foreach (var tile in graphParams.solidTiles)
            {
              GameLogic.Math.Rect rect = tile.Value;
              if (CheckLineRectCollision(actualLocation, otherNode.location, rect))
              {
                noCollision = false;
                break;
              }
            }
            if (noCollision)
            {
              node.AddLink(otherNode, -offset);
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs over every ordered pair of distinct groups, so both directions are pruned. Each node
    /// keeps only its shortest link into each other platform, warp and jump links included.
    /// </summary>
    void PruneConnections(Dictionary<uint, List<GraphNode>> groups)
    {
      // link two groups at the shortest link possible
      foreach (var group1 in groups)
      {
        foreach (var group2 in groups)
        {
          if (group1.Key == group2.Key)
          {
            continue;
          }

          var linksToRemove = GetLinksToRemoveBetweenGroups(group1.Value, group2.Value);
          foreach (var pair in linksToRemove)
          {
            pair[0].RemoveLink(pair[1]);
          }
        }
      }
    }

    void RemoveUnreachableNodes(Dictionary<uint, GameLogic.Math.Rect> solidTiles)
    {
      // remove nodes with walls on top, as they are uncompletable
      var offset = new Vector2(0.1f, 2.0f);
      // Walks backwards so RemoveNode's RemoveAt never skips an entry; a removed node leaves
      // edgeNodes too.
      for (int i = nodes.Count - 1; i >= 0; --i)
      {
        var node = nodes[i];
        foreach (var tile in solidTiles)
        {
          // The probe is 0.1 wide and 2 tall with its bottom at the node, so a node at y 5.01 goes
          // if any tile overlaps y 5.01 to 7.01 at its x.
          var rect = GameLogic.Math.Rect.RectDimCenter(offset, node.location + new Vector2(0f, offset.y * 0.5f));
          if (tile.Value.Intersects(rect))
          {
            edgeNodes.Remove(node);
            RemoveNode(i);
            break;
          }
        }
      }
    }

    /// <summary>
    /// Each tilted berry stack gets a node with no wall id at its center, joined at both vertical
    /// offsets. Each deposit gets one joined at no offset, with edge nodes above it allowed.
    /// </summary>
    void GenerateJumpNodes(Dictionary<uint, GameLogic.Math.Rect> solidTiles, List<Entity> berryStacks, List<Entity> berryHoles)
    {
      foreach (var stack in berryStacks)
      {
        var node = new GraphNode(stack.colliderRect.center, uint.MaxValue, false);
        nodes.Add(node);
        ConnectNodesForJump(node, Vector2.zero, solidTiles, false);
        ConnectNodesForJump(node, new Vector2(0f, screenBounds.height), solidTiles, false);
      }
      foreach (var hole in berryHoles)
      {
        var node = new GraphNode(hole.colliderRect.center, uint.MaxValue, false);
        nodes.Add(node);
        ConnectNodesForJump(node, Vector2.zero, solidTiles, true);
      }
    }

    void PruneOrphanNodes(Dictionary<uint, GameLogic.Math.Rect> solidTiles)
    {
      // remove lone nodes
      for (int i = nodes.Count - 1; i >= 0; --i)
      {
        var node = nodes[i];
        // Walks backwards so removals do not skip entries.
        if (node.linkCount == 0)
        {
          RemoveNode(i);
        }
      }
    }

    /// <summary>
    /// Links existing nodes into node, using node's location shifted by offset. A 5-unit segment is
    /// cast toward lower y. The first crossed tile found while iterating solidTiles that owns nodes
    /// supplies targets; a crossed tile with no nodes lets the search continue.
    /// </summary>
    void ConnectNodesForJump(GraphNode node, Vector2 offset, Dictionary<uint, GameLogic.Math.Rect> solidTiles, bool allowAbove)
    {
      var location = node.location + offset;
      var hits = new List<GraphNode>();
      foreach (var tile in solidTiles)
      {
        if (CheckLineRectCollision(location, location - new Vector2(0f, 5f), tile.Value))
        {
          foreach (var graphNode in this.nodes)
          {
            if (graphNode.entityID == tile.Key)
            {
              hits.Add(graphNode);
            }
          }

          if (hits.Count > 0)
          {
            hits.Sort((a, b) =>
            {
              var direction = a.location - location;
              return direction.squareMagnitude.CompareTo((b.location - location).squareMagnitude);
            });

            // Only the two nodes nearest the cast origin link to node, each carrying offset.
            for (int i = 0; i < hits.Count; ++i)
            {
              if (i == 2)
              {
                break;
              }
              hits[i].AddLink(node, offset, false);
            }
            break;
          }
        }
      }

      // Fallback when no crossed tile owned nodes: edge nodes under 6 away qualify, and with
      // allowAbove false only those 2 to 6 units lower.
      if (hits.Count == 0)
      {
        var closest = new List<GraphNode>();
        foreach (var node1 in edgeNodes)
        {
          Vector2 direction = node1.location - location;
          if (direction.magnitude < 6.0)
          {
            if (allowAbove || (direction.y <= -2.0 && direction.y >= -6.0))
              closest.Add(node1);
          }
        }

        if (closest.Count > 0)
        {
          closest.Sort((a, b) =>
          {
            var direction = a.location - location;
            return direction.squareMagnitude.CompareTo((b.location - location).squareMagnitude);
          });

          closest[0].AddLink(node, offset, false);
          var closestLength = (closest[0].location - location).magnitude;
          if (closest.Count > 1)
          {
            var nextLength = (closest[1].location - location).magnitude;
            // The second-nearest also links when its distance is within 0.1 of the nearest's,
            // covering two equally close ends.
            if (System.Math.Abs(closestLength - nextLength) < 0.1f)
            {
              closest[1].AddLink(node, offset, false);
            }
          }
        }
      }
    }

    /// <summary>
    /// Built once in place and once with edge nodes shifted a screen height, linking across the
    /// vertical wrap.
    /// </summary>
    void GenerateFallNodes(Dictionary<uint, GameLogic.Math.Rect> solidTiles)
    {
      GenerateFallNodesWithOffset(solidTiles, Vector2.zero);
      GenerateFallNodesWithOffset(solidTiles, new Vector2(0f, screenBounds.height));
    }

    void GenerateFallNodesWithOffset(Dictionary<uint, GameLogic.Math.Rect> solidTiles, Vector2 offset)
    {
      // add links to drop down cliffs
      for (int j = 0; j < edgeNodes.Count; ++j)
      {
        var base_node = edgeNodes[j];
        var tile = solidTiles[base_node.entityID];
        var location = base_node.location + offset;
        foreach (var node in nodes)
        {
          if (node == base_node)
          {
            continue;
          }

          // Nodes with id uint.MaxValue belong to no wall and are never fall targets.
          if(node.entityID == uint.MaxValue) {
            continue;
          }

          var dx = System.Math.Abs(location.x - node.location.x);
          var dy = System.Math.Abs(location.y - node.location.y);

          // A target must be strictly between 1 and 2 units away horizontally, under 10 vertically
          // and strictly lower. Example: an end at (10, 5.01) can drop to (11.5, 2.01) but not to
          // (12, 2.01).
          if(dx <= 1.0 || dx >= 2.0) {
            continue;
          }
          if(dy >= 10.0) {
            continue;
          }
          if(location.y <= node.location.y) {
            continue;
          }

          // The target must lie outward from the platform: further right when base_node is right
          // of its tile's center, further left when it is left of it.
          if (location.x > tile.center.x && node.location.x > location.x || location.x < tile.center.x && node.location.x < location.x)
          {
            bool noCollision = true;
            foreach (var t in solidTiles)
            {
              GameLogic.Math.Rect rect = t.Value;
              if (CheckLineRectCollision(location, node.location, rect))
              {
                noCollision = false;
                break;
              }
              // With an offset, each tile is also tested moved by that offset, so the segment is
              // checked in the shifted frame too.
              if(offset != Vector2.zero) {
                GameLogic.Math.Rect offsetRect = t.Value;
                offsetRect.center += offset;
                if (CheckLineRectCollision(location, node.location, offsetRect))
                {
                  noCollision = false;
                  break;
                }                
              }
            }
            if (noCollision)
            {
              base_node.AddLink(node, -offset, false);
            }
          }

        }
      }
    }
  }
}
