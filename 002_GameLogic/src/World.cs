/*
 * Keeps a uniform grid over the area covered by all in-use entities so collision queries only
 * examine entities in nearby cells. BuildWorld sizes the grid from collider bounds and places
 * every entity; PartitionEntity then records which cells a collider covers, keeping each cell's id
 * set and the per-entity cell list in step. Entities queued by MarkEntityDirty are re-placed
 * lazily when the next trace runs. TraceEntity and TraceRect return pooled TraceContext objects
 * listing covered cells, including cells reached through the screen-edge warps, and the entities
 * in them; callers return these with ReleaseTraceContext.
 */
using System;
using System.Collections.Generic;
using GameLogic.Math;
using GameLogic.Utility;

namespace GameLogic
{
    public class World
    {
        /// <summary>
        /// Grid size in cells. cellCount and the trace buffers are sized from these in the
        /// constructor, so changing them afterwards leaves those buffers at the old size.
        /// </summary>
        public int cellCountH = 15;
        public int cellCountV = 15;

        public const float PixelsPerUnit = 44.0f;
        public const float DesignScreenWidthPx = 1920.0f;
        public const float DesignScreenHeightPx = 1080.0f;
        /// <summary>
        /// Design screen size in world units: 1920 / 44 ≈ 43.64 wide and 1080 / 44 ≈ 24.55 high.
        /// </summary>
        public const float DesignScreenWidthUnits = DesignScreenWidthPx / PixelsPerUnit;
        public const float DesignScreenHeightUnits = DesignScreenHeightPx / PixelsPerUnit;

        public Cell[] cells;
        public Vector2 cellSize;
        public Rect screenBounds;
        /// <summary>
        /// worldBounds is fitted to entity colliders by BuildWorld; worldOrigin is its min corner,
        /// where grid cell (0, 0) starts.
        /// </summary>
        public Rect worldBounds;
        public Vector2 worldOrigin;

        /// <summary>
        /// Reverse index from entity id to the cells it currently occupies, so a new placement can
        /// first remove the id from its old cells.
        /// </summary>
        private Dictionary<uint, List<Cell>> entityCellsByEntityID = new Dictionary<uint, List<Cell>>();

        public List<Entity> warps;
        public List<Simulation.WarpTraversal> warpTraversals;
        public Entity leftWarp;
        public Entity topWarp;
        public Entity bottomWarp;
        public Entity rightWarp;

        public int cellCount;

        /// <summary>
        /// Ids of entities queued by MarkEntityDirty, with dirtyEntityCount as the fill level; the
        /// array holds 500 entries and is emptied only by PartitionDirtyEntities.
        /// </summary>
        private uint[] dirtyEntities;
        private int dirtyEntityCount;

        public ObjectPool<TraceContext> traceContextPool;

        #region Classes

        /// <summary>
        /// Fixed-capacity list of cell indices; Clear only resets count, so the array is reused
        /// without reallocation and holds stale values past count.
        /// </summary>
        public class FixedList
        {
            public int[] cellIndices;
            public int count;

            public FixedList(int max)
            {
                cellIndices = new int[max];
                count = 0;
            }

            public void Clear()
            {
                count = 0;
            }
        }

        /// <summary>
        /// Scratch buffers for one trace: traceRectCellsAdded receives cells covered directly by
        /// the traced rect, cellsAdded receives those plus any reached through warps, entities
        /// collects what is found in them, and openList with closedList back the neighbor helpers.
        /// All are sized to cellCount.
        /// </summary>
        public class TraceContext
        {
            public FixedList openList;
            public FixedList traceRectCellsAdded;
            public FixedList cellsAdded;
            public bool[] closedList;
            public List<Entity> entities;

            public TraceContext(int cellCount)
            {
                openList = new FixedList(cellCount);
                cellsAdded = new FixedList(cellCount);
                traceRectCellsAdded = new FixedList(cellCount);
                closedList = new bool[cellCount];
                entities = new List<Entity>();
            }

            /// <summary>
            /// Contexts come back from the pool with old data, so every buffer, including each flag
            /// of closedList, is reset before reuse.
            /// </summary>
            public void Clear()
            {
                openList.Clear();
                traceRectCellsAdded.Clear();
                cellsAdded.Clear();
                entities.Clear();
                ClearClosedList();
            }

            private void ClearClosedList()
            {
                for (int i = 0; i < closedList.Length; i++)
                {
                    closedList[i] = false;
                }
            }
        }

        public class Cell
        {
            /// <summary>
            /// Used as a set of entity ids; only the keys are read in this class.
            /// </summary>
            public Dictionary<uint, bool> entityIds;
            public int index;
        }

        #endregion Classes

        #region Public Methods

        public World()
        {
            // 15 × 15 gives 225 cells.
            this.cellCount = cellCountH * cellCountV;
            warps = new List<Entity>();
            warpTraversals = new List<Simulation.WarpTraversal>();

            dirtyEntities = new uint[500];
            
            // Every pooled context gets buffers for cellCount cells.
            traceContextPool = new ObjectPool<TraceContext>(() => new TraceContext(cellCount));

            // Ensure the screen bounds are always "inside" the world bounds by creating a fixed size that always completely contains the screen.
            screenBounds = Rect.RectDimCenter(new Vector2(DesignScreenWidthUnits, DesignScreenHeightUnits), Vector2.zero);
        }

        /// <summary>
        /// Must run after entities are placed, since the grid is fitted to their colliders; it
        /// builds a fresh cell array, so earlier cell contents are discarded.
        /// </summary>
        public void BuildWorld(Game game)
        {
            worldBounds = GetWorldBoundingBox(game);
            worldOrigin = worldBounds.min;

            // The world box is split evenly: a box 60 by 30 units gives cells 4 by 2 units.
            cellSize = new Vector2(worldBounds.dim.x / cellCountH, worldBounds.dim.y / cellCountV);

            // create cells lists and add indices
            int numCells = cellCountH * cellCountV;
            cells = new Cell[numCells];
            for (int cellIndex = 0; cellIndex < numCells; cellIndex++)
            {
                Cell newCell = new Cell();
                newCell.entityIds = new Dictionary<uint, bool>();
                newCell.index = cellIndex;
                cells[cellIndex] = newCell;
            }

            PartitionWorld(game);
        }

        public void PartitionWorld(Game game)
        {
            // Does nothing until BuildWorld has created the cells; the same guard appears in the
            // other placement methods.
            if (cells != null)
            {
                PartitionEntities(game, 0, 500);
                CheckWorld();
            }
        }

        public void PartitionEntity(Game game, TraceContext traceContext, Entity entity)
        {
            if (cells != null)
            {
                // The flag is cleared and the trace skips dirty resolution, so a call from
                // PartitionDirtyEntities does not re-enter that method.
                entity._colliderDirty = false;

                TraceEntityCells(game, traceContext, entity, Vector2.zero, false);

                // Replaces the entity's cell membership with exactly the cells just traced.
                SetEntityCells(entity.id, traceContext.cellsAdded);
                Simulation.CheckForWarp(game, entity, Vector2.zero);
            }
        }

        public void PartitionEntities(Game game, int startIndex, int endIndex)
        {
            if (cells != null)
            {
                for (int index = startIndex; index < endIndex; index++)
                {
                    Entity entity = game.gameState.entities[index];
                    if (entity.inUse)
                    {
                        // Each entity gets a context from the pool and returns it right after
                        // placement.
                        TraceContext traceContext = CreateTraceContext();
                        PartitionEntity(game, traceContext, entity);
                        ReleaseTraceContext(traceContext);
                    }
                }

                // Ids still indexed but no longer resolving to an entity are dropped from their
                // cells; they are collected first because removing from the dictionary while
                // enumerating its keys would throw.
                var entityIDsToRemove = new List<uint>();

                var entityIds = entityCellsByEntityID.Keys;

                foreach (uint entityId in entityIds)
                {
                    Entity entity = game.gameState.GetEntityByEntityID(entityId);
                    if (entity == null)
                    {
                        entityIDsToRemove.Add(entityId);
                    }
                }

                foreach (uint entityId in entityIDsToRemove)
                {
                    RemoveEntity(entityId);
                }
            }
        }

        public void MarkEntityDirty(Entity entity)
        {
            if (cells != null)
            {
                // The flag keeps an entity from being queued twice before the queue is flushed;
                // more than 500 queued ids between flushes would run past the array.
                if (!entity._colliderDirty)
                {
                    dirtyEntities[dirtyEntityCount++] = entity.id;
                    entity._colliderDirty = true;
                }
            }
        }

        /// <summary>
        /// Returns the x,y position in terms of grid coordinates.
        /// </summary>
        /// <returns>The cell position in grid.</returns>
        /// <param name="cell">Cell.</param>
        public Vector2 CellPositionInGrid(Cell cell)
        {
            if (cellCountH != 0)
            {
                // Lazy index to position.
                int i = cell.index % cellCountH;
                // Cells are stored row by row: with 15 columns, index 47 is column 2, row 3.
                int j = cell.index / cellCountH;

                return new Vector2(i, j);
            }

            return Vector2.zero;
        }

        /// <summary>
        /// Returns the x,y position in terms of width/height.
        /// </summary>
        /// <returns>The cell position in world.</returns>
        /// <param name="cell">Cell.</param>
        public Vector2 CellPositionInWorld(Cell cell)
        {
            Vector2 gridPos = CellPositionInGrid(cell);
            // Componentwise product of grid position and cell size: grid (2, 3) with cells 4 by 2
            // lies at origin + (8, 6).
            return worldOrigin + Vector2.Hadamard(gridPos, cellSize);
        }

        public Rect CellBounds(Cell cell)
        {
            Rect cellBounds = new Rect();
            Vector2 pos = CellPositionInWorld(cell);

            cellBounds.min = pos;
            // Cell bounds are min plus cellSize, so neighboring cells share an edge.
            cellBounds.max = cellBounds.min + cellSize;

            return cellBounds;
        }

        public Cell CellAt(int x, int y)
        {
            if (cells != null)
            {
                // Out-of-grid coordinates return null, which AddCellToOpenList relies on to skip
                // neighbors past the edge.
                if (x < 0 || x >= cellCountH || y < 0 || y >= cellCountV)
                {
                    return null;
                }

                return cells[y * cellCountH + x];
            }

            return null;
        }

        public bool ChangeEntityPosition(Game game, Entity entity, Vector2 pos)
        {
            // Returns true when the placement put the entity in at least one cell.
            entity.pos = pos;

            TraceContext result = CreateTraceContext();
            PartitionEntity(game, result, entity);
            ReleaseTraceContext(result);

            Simulation.CheckForWarp(game, entity, Vector2.zero);

            return result.cellsAdded.count != 0;
        }

        public void RemoveEntity(uint id)
        {
            // A null cell list removes the id from every cell and drops its index entry.
            SetEntityCells(id, null);
        }

        /**
         * Returns a Vector2 specifying grid cell that would "contain" the given point.
         */

        public Vector2 GridPositionFromWorldPosition(Vector2 p)
        {
            Vector2 gridPos = Vector2.zero;
            if (cells != null)
            {
                // With origin (-20, -10) and cells 4 by 2, point (3, 1) is offset (23, 11) and
                // falls in grid (5, 5); Floor sends points left of or below the origin to negative
                // indices, which CellAt treats as outside.
                Vector2 translatedPosition = p - worldOrigin;

                // Get the grid position
                int xsnap = (int)System.Math.Floor(translatedPosition.x / cellSize.x);
                int ysnap = (int)System.Math.Floor(translatedPosition.y / cellSize.y);

                gridPos.x = xsnap;
                gridPos.y = ysnap;
            }
            return gridPos;
        }

        public Cell CellAtWorldPosition(Vector2 p)
        {
            Vector2 cellPos = GridPositionFromWorldPosition(p);
            return CellAt((int)cellPos.x, (int)cellPos.y);
        }

        public TraceContext TraceEntity(Game game, Entity entity, Vector2 delta)
        {
            // The returned context comes from the pool; the caller must pass it to
            // ReleaseTraceContext when done.
            TraceContext result = CreateTraceContext();

            TraceEntityCells(game, result, entity, delta);

            // gather the entities that are possibly intersecting
            for (int cellIndex = 0; cellIndex < result.cellsAdded.count; cellIndex++)
            {
                Cell cell = cells[result.cellsAdded.cellIndices[cellIndex]];
                foreach (KeyValuePair<uint, bool> entityIdPair in cell.entityIds)
                {
                    uint entityID = entityIdPair.Key;
                    Entity testEntity = game.gameState.GetEntityByEntityID(entityID);
                    if (testEntity != null)
                    {
                        // The traced entity itself is left out.
                        if (testEntity.id != entity.id)
                        {
                            result.entities.Add(testEntity);
                        }
                    }
                }
            }


            // An entity covering several cells is found once per cell, hence the dedupe.
            RemoveDuplicateEntities(result.entities);
            return result;
        }

        public void TraceEntityCells(Game game, TraceContext traceContext, Entity entity, Vector2 delta, bool resolveDirtyEntities = true)
        {
            // Traces the entity's collider rect, not its position.
            TraceRectCells(game, entity.colliderRect, delta, traceContext, resolveDirtyEntities);
        }

        public TraceContext TraceRect(Game game, Rect rect, Vector2 delta)
        {
            TraceContext result = CreateTraceContext();

            TraceRectCells(game, rect, delta, result);

            // gather the entities that are possibly intersecting
            for (int cellIndex = 0; cellIndex < result.cellsAdded.count; cellIndex++)
            {
                Cell cell = cells[result.cellsAdded.cellIndices[cellIndex]];
                foreach (uint entityID in cell.entityIds.Keys)
                {
                    Entity testEntity = game.gameState.GetEntityByEntityID(entityID);
                    if (testEntity != null)
                    {
                        // Unlike TraceEntity, nothing is excluded here.
                        result.entities.Add(testEntity);
                    }
                }
            }

            RemoveDuplicateEntities(result.entities);

            return result;
        }

        public void TraceRectCells(Game game, Rect rect, Vector2 delta, TraceContext traceContext, bool resolveDirtyEntities = true)
        {
            // Flushing queued entities first makes cell contents match current colliders before
            // they are read.
            if (resolveDirtyEntities)
            {
                PartitionDirtyEntities(game);
            }

            // Direct cells go into traceRectCellsAdded and are then copied to cellsAdded, so the
            // warp scan below reads only direct cells while warped cells are appended to
            // cellsAdded alone.
            TraceRectCells_(game, rect, delta, traceContext.traceRectCellsAdded, traceContext, false);
            for(int cellIndex = 0; cellIndex < traceContext.traceRectCellsAdded.count; ++cellIndex)
            {
                traceContext.cellsAdded.cellIndices[traceContext.cellsAdded.count++] = traceContext.traceRectCellsAdded.cellIndices[cellIndex];
            }

            List<Entity> tracedWarps = new List<Entity>();
            for (int cellIndex = 0; cellIndex < traceContext.traceRectCellsAdded.count; ++cellIndex)
            {
                Cell cell = cells[traceContext.traceRectCellsAdded.cellIndices[cellIndex]];
                foreach (KeyValuePair<uint, bool> entityIdPair in cell.entityIds)
                {
                    uint entityID = entityIdPair.Key;
                    Entity testEntity = game.gameState.GetEntityByEntityID(entityID);
                    if (testEntity != null)
                    {
                        // Each warp found in a direct cell is handled once: the rect is moved so
                        // its center goes through the warp to the paired warp, and the cells of
                        // that moved rect are added, even outside world bounds. Those cells may
                        // repeat ones already in cellsAdded.
                        if (testEntity.isWarp && !tracedWarps.Contains(testEntity))
                        {
                            tracedWarps.Add(testEntity);
                            Entity relatedWarp = game.GetRelatedWarp(testEntity);
                            var warpTraversal = new Simulation.WarpTraversal(testEntity, relatedWarp);
                            Vector2 rectCenter = rect.center;
                            Rect warpedRect = rect;
                            Vector2 warpedCenter = Simulation.TransformPointThroughWarpTraversal(rectCenter, warpTraversal);
                            warpedRect.center = warpedCenter;
                            TraceRectCells_(game, warpedRect, delta, traceContext.cellsAdded, traceContext, true);
                        }
                    }
                }
            }
        }

        public TraceContext CreateTraceContext()
        {
            // Pooled contexts keep old results, so each is cleared on checkout.
            var context = traceContextPool.New();
            context.Clear();
            return context;
        }

        public void ReleaseTraceContext(TraceContext traceContext)
        {
            traceContextPool.Free(traceContext);
        }

        public void PartitionDirtyEntities(Game game)
        {
            for (int i = 0; i < dirtyEntityCount; i++)
            {
                Entity entity = game.gameState.GetEntityByEntityID(dirtyEntities[i]);
                // Entries whose entity is gone, or that were already re-placed since queuing, are
                // skipped.
                if (entity != null && entity._colliderDirty)
                {
                    TraceContext traceContext = CreateTraceContext();

                    PartitionEntity(game, traceContext, entity);

                    ReleaseTraceContext(traceContext);
                }
            }

            // The queue is emptied after the flush.
            dirtyEntityCount = 0;
        }

        #endregion Public Methods

        #region Static Methods

        /// <summary>
        /// Removes repeated references in place, without keeping order: a duplicate at j is
        /// overwritten by the last element, the list shrinks, and j-- makes the loop recheck the
        /// moved element. [A, B, A, C] becomes [A, B, C] after the A at index 2 is replaced by C.
        /// Cost grows with the square of the count. A second pass then asserts through the platform
        /// if it finds a duplicate.
        /// </summary>
        public static void RemoveDuplicateEntities(List<Entity> entities)
        {
            int last = entities.Count - 1;

            for (int i = 0; i <= last; i++)
            {
                Entity entity1 = entities[i];
                for (int j = i + 1; j <= last; j++)
                {
                    if (entities[j] == entity1)
                    {
                        entities[j--] = entities[last];

                        entities.RemoveAt(last);
                        last--;
                    }
                }
            }

            for (int i = 0; i < entities.Count - 1; ++i)
            {
                for (int j = i + 1; j < entities.Count - 1; ++j)
                {
                    if (entities[i] == entities[j])
                    {
                        Game.staticPlatform.Assert(false, "Duplicate entity found!");
                        return;
                    }
                }
            }
        }

        #endregion Static Methods

        #region Private Methods

        /// <summary>
        /// Adds to cellsAdded every grid cell the rect overlaps at its start or at its end after
        /// moving by delta. Unless out-of-bounds rects are allowed, a rect missing the world bounds
        /// adds nothing, and its corners are passed through Clamp with the world's x and y ranges
        /// first.
        /// </summary>
        private void TraceRectCells_(Game game, Rect rect, Vector2 delta, FixedList cellsAdded, TraceContext traceContext, bool allowRectOutOfBounds)
        {
            if (allowRectOutOfBounds || rect.Intersects(worldBounds))
            {
                if (!allowRectOutOfBounds)
                {
                    rect.min.Clamp(new Vector2(worldBounds.min.x, worldBounds.max.x), new Vector2(worldBounds.min.y, worldBounds.max.y));
                    rect.max.Clamp(new Vector2(worldBounds.min.x, worldBounds.max.x), new Vector2(worldBounds.min.y, worldBounds.max.y));
                }

                // Get the grid positions of these rects
                Vector2 minPos = GridPositionFromWorldPosition(rect.min);
                Vector2 maxPos = GridPositionFromWorldPosition(rect.max);

                Vector2 deltaMinPos = GridPositionFromWorldPosition(rect.min + delta);
                Vector2 deltaMaxPos = GridPositionFromWorldPosition(rect.max + delta);


                // Get the bounds of our iteration that contains the delta as well
                Vector2 startPos;
                // The loop covers the union of the start and end boxes: a rect spanning columns 2
                // to 3 moved to columns 5 to 6 scans columns 2 through 6, so the path between is
                // included.
                startPos.x = System.Math.Min(minPos.x, deltaMinPos.x);
                startPos.y = System.Math.Min(minPos.y, deltaMinPos.y);

                Vector2 endPos;
                endPos.x = System.Math.Max(maxPos.x, deltaMaxPos.x);
                endPos.y = System.Math.Max(maxPos.y, deltaMaxPos.y);


                // Clamp to the bounds

                startPos.x = Mathf.Clamp(0, startPos.x, cellCountH - 1);
                startPos.y = Mathf.Clamp(0, startPos.y, cellCountV - 1);
                endPos.x = Mathf.Clamp(0, endPos.x, cellCountH - 1);
                endPos.y = Mathf.Clamp(0, endPos.y, cellCountV - 1);

                for (int j = (int)startPos.y; j <= (int)endPos.y; j++)
                {
                    for (int i = (int)startPos.x; i <= (int)endPos.x; i++)
                    {
                        // Row-major index, matching CellAt.
                        cellsAdded.cellIndices[cellsAdded.count++] = j * cellCountH + i;
                    }
                }
            }
        }

        /// <summary>
        /// Converts game units, such as radius and speed, to pixels for rendering.
        /// </summary>
        /// <param name="units">Units.</param>
        public static float UnitsToPixels(float units)
        {
            // 2 units give 88 pixels.
            return units * PixelsPerUnit;
        }

        public Rect GetWorldBoundingBox(Game game)
        {
            Rect boundingBox = new Rect();
            // The box starts inverted so the first in-use collider sets both corners; with no
            // entity in use it stays inverted apart from the padding.
            boundingBox.min = Vector2.max;
            boundingBox.max = Vector2.min;

            for (int index = 0; index < 500; ++index)
            {
                Entity entity = game.gameState.entities[index];

                if (entity.inUse)
                {
                    boundingBox.min = Vector2.Min(entity.colliderRect.min, boundingBox.min);
                    boundingBox.max = Vector2.Max(entity.colliderRect.max, boundingBox.max);
                }
            }

            //Expand the bounds by one unit in each direction, for play room. 

            Vector2 boundsPadding = new Vector2(1, 1);

            boundingBox.min -= boundsPadding;
            boundingBox.max += boundsPadding;

            return boundingBox;
        }

        #endregion Private Methods

        #region Private Methods

        /// <summary>
        /// closedList marks a cell once it is queued, so each cell enters the open list at most
        /// once per context; null cells from outside the grid are ignored.
        /// </summary>
        private void AddCellToOpenList(Cell cell, FixedList openList, bool[] closedList)
        {
            if (cell != null && !closedList[cell.index])
            {
                openList.cellIndices[openList.count++] = cell.index;
                closedList[cell.index] = true;
            }
        }

        private Cell PopFirst(FixedList openList)
        {
            Game.staticPlatform.Assert(openList.count > 0);

            // Takes the first entry and moves the last into its slot, so cells do not come out in
            // insertion order.
            Cell cell = cells[openList.cellIndices[0]];
            openList.cellIndices[0] = openList.cellIndices[openList.count - 1];
            openList.count--;
            return cell;
        }

        /// <summary>
        /// Queues all eight surrounding cells, starting at (x-1, y-1) and going around.
        /// </summary>
        private void AddNeighborsToOpenList(Vector2 cellPos, FixedList openList, bool[] closedList)
        {
            AddCellToOpenList(CellAt((int)cellPos.x - 1, (int)cellPos.y - 1), openList, closedList);
            AddCellToOpenList(CellAt((int)cellPos.x - 1, (int)cellPos.y), openList, closedList);
            AddCellToOpenList(CellAt((int)cellPos.x - 1, (int)cellPos.y + 1), openList, closedList);
            AddCellToOpenList(CellAt((int)cellPos.x, (int)cellPos.y + 1), openList, closedList);
            AddCellToOpenList(CellAt((int)cellPos.x + 1, (int)cellPos.y + 1), openList, closedList);
            AddCellToOpenList(CellAt((int)cellPos.x + 1, (int)cellPos.y), openList, closedList);
            AddCellToOpenList(CellAt((int)cellPos.x + 1, (int)cellPos.y - 1), openList, closedList);
            AddCellToOpenList(CellAt((int)cellPos.x, (int)cellPos.y - 1), openList, closedList);
        }

        /// <summary>
        /// An id seen for the first time gets an empty list so the removal below has something to
        /// iterate. The id is then removed from every old cell; with a new list the membership is
        /// rebuilt from it, and with null the index entry itself is dropped.
        /// </summary>
        private void SetEntityCells(uint entityID, FixedList cellsToSet)
        {
            // Get all the cells that are currently on this entity
            List<Cell> currentCells;
            entityCellsByEntityID.TryGetValue(entityID, out currentCells);
            if (currentCells == null)
            {
                currentCells = new List<Cell>();
                entityCellsByEntityID[entityID] = currentCells;
            }

            // Remove the entityID from all the cells
            foreach (Cell cell in currentCells)
            {
                cell.entityIds.Remove(entityID);
            }

            // Set the current cells to what we got.
            if (cellsToSet != null)
            {
                currentCells.Clear();
                for (int cellListIndex = 0; cellListIndex < cellsToSet.count; cellListIndex++)
                {
                    Cell newCell = cells[cellsToSet.cellIndices[cellListIndex]];
                    newCell.entityIds[entityID] = true;
                    currentCells.Add(newCell);
                }
            }
            else
            {
                entityCellsByEntityID.Remove(entityID);
            }
        }

        /// <summary>
        /// Creates two pairs of zero-thickness warp entities on the edges of the fixed screen
        /// bounds, left with right and top with bottom, each holding its partner's id. The screen
        /// box is centered on the origin, so the left warp sits at x ≈ -21.82 and spans the full
        /// height of about 24.55.
        /// </summary>
        public void CreateWarps(Game game)
        {
            warps.Clear();
            warpTraversals.Clear();

            Rect screenBounds = this.screenBounds;

            leftWarp = game.AddWarpEntity();
            rightWarp = game.AddWarpEntity();
            leftWarp.AddEntityReferenceId(rightWarp.id);
            rightWarp.AddEntityReferenceId(leftWarp.id);

            // Paired warps get opposite directions: left Positive and right Negative, and below,
            // top Negative and bottom Positive.
            leftWarp.warpDirection = Entity.WarpDirection.Positive;
            rightWarp.warpDirection = Entity.WarpDirection.Negative;

            Vector2 leftPosition = new Vector2(screenBounds.min.x, screenBounds.center.y);
            Vector2 rightPosition = new Vector2(screenBounds.max.x, screenBounds.center.y);
            Vector2 horizontalWarpDimensions = new Vector2(0, screenBounds.dim.y);

            leftWarp.pos = leftPosition;
            leftWarp.dim = horizontalWarpDimensions;
            rightWarp.pos = rightPosition;
            rightWarp.dim = horizontalWarpDimensions;


            topWarp = game.AddWarpEntity();
            bottomWarp = game.AddWarpEntity();
            topWarp.AddEntityReferenceId(bottomWarp.id);
            bottomWarp.AddEntityReferenceId(topWarp.id);

            topWarp.warpDirection = Entity.WarpDirection.Negative;
            bottomWarp.warpDirection = Entity.WarpDirection.Positive;

            Vector2 topPosition = new Vector2(screenBounds.center.x, screenBounds.max.y);
            Vector2 bottomPosition = new Vector2(screenBounds.center.x, screenBounds.min.y);
            Vector2 verticalWarpDimensions = new Vector2(screenBounds.dim.x, 0);

            topWarp.pos = topPosition;
            topWarp.dim = verticalWarpDimensions;
            bottomWarp.pos = bottomPosition;
            bottomWarp.dim = verticalWarpDimensions;

            warps.Add(leftWarp);
            warps.Add(rightWarp);
            warps.Add(topWarp);
            warps.Add(bottomWarp);

            // One traversal per direction for each pair, four in all.
            warpTraversals.Add(new Simulation.WarpTraversal(leftWarp, rightWarp));
            warpTraversals.Add(new Simulation.WarpTraversal(rightWarp, leftWarp));
            warpTraversals.Add(new Simulation.WarpTraversal(topWarp, bottomWarp));
            warpTraversals.Add(new Simulation.WarpTraversal(bottomWarp, topWarp));
        }

        /// <summary>
        /// Asserts that no cell lists an id twice. The key buffer holds 100 ids, so CopyTo throws
        /// if a cell holds more than 100 entities.
        /// </summary>
        private void CheckWorld()
        {
            uint[] entityIds = new uint[100];

            foreach (Cell cell in cells)
            {
                int count = cell.entityIds.Keys.Count;

                cell.entityIds.Keys.CopyTo(entityIds, 0);

                for (int i = 0; i < count; i++)
                {
                    uint entityID1 = entityIds[i];
                    for (int j = i + 1; j < count; j++)
                    {
                        uint entityID2 = entityIds[j];
                        Game.staticPlatform.Assert(entityID1 != entityID2);
                    }
                }
            }
        }

        #endregion Private Methods
    }
}
