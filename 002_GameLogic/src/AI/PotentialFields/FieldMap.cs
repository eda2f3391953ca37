/*
 * Builds a grid of FieldCell objects covering the world's screen bounds and accumulates
 * potential-field forces on it. Each force source adds to every cell a vector toward or away from
 * a location, sized by CalculateForce so that it falls off with distance; AddForce also adds a
 * signed scalar value. Callers get a grid from GetMapCopy and pass it to AddRepulsion or
 * AddAttraction, which write into the array they are given.
 */
using System;
using System.Collections.Generic;
using GameLogic.Math;

namespace GameLogic.AI.PotentialFields
{
    using Math = System.Math;

    public class FieldMap
    {
        #region Internal Variables

        /// <summary>
        /// Indexed [x, y], with cell (0, 0) starting at screenBounds.min.
        /// </summary>
        private readonly FieldCell[,] _map;
        private Vector2 cellSize;
        public Vector2 dimensions;

        #endregion

        #region Functionality

        /// <summary>
        /// Splits a rect into squares whose side is its smaller dimension, starting at min; squares
        /// along the far edges can reach past max. Example: a 4×2 rect gives two 2×2 squares.
        /// </summary>
        private List<Rect> GetTinyColliders(Rect collider)
        {
            var lst = new List<Rect>();
            var size = Math.Min(collider.dim.x, collider.dim.y);
            for (var x = collider.min.x; x < collider.max.x; x += size)
            for (var y = collider.min.y; y < collider.max.y; y += size)
                lst.Add(new Rect(new Vector2(x, y), new Vector2(x + size, y + size)));
            return lst;
        }


        /// <summary>
        /// With type 0, cells above the solid's centre are pulled toward it; for any other type,
        /// and for all cells at or below the centre, cells are pushed away, with factor 1000 and
        /// exponent -3.
        /// </summary>
        private void AddSolidForce(int type, Rect solid)
        {
            var map = _map;
            int maxX = map.GetUpperBound(0), maxY = map.GetUpperBound(1);
            for (var x = map.GetLowerBound(0); x <= maxX; x++)
            for (var y = map.GetLowerBound(1); y <= maxY; y++)
            {
                var c = map[x, y];
                var dir = solid.center - c.size.center;
                var dist = dir.magnitude;
                dir.Normalize();
                if (c.size.center.y > solid.center.y)
                {
                    if (type == 0)
                        c.force += dir * CalculateForce(1000.0f, -3.0f, dist);
                    else
                        c.force += dir * -CalculateForce(1000.0f, -3.0f, dist);
                }
                else
                {
                    c.force += dir * -CalculateForce(1000.0f, -3.0f, dist);
                }
            }
        }

        /// <summary>
        /// For every cell, the falloff for the cell's distance to loc, signed by the integer value
        /// of dir, is added along the unit vector toward loc to force, and on its own to value.
        /// </summary>
        public void AddForce(FieldCell[,] map, ForceType dir, float c, float e, Vector2 loc)
        {
            {
                int maxX = map.GetUpperBound(0), maxY = map.GetUpperBound(1);
                for (var x = map.GetLowerBound(0); x <= maxX; x++)
                for (var y = map.GetLowerBound(1); y <= maxY; y++)
                {
                    var c1 = map[x, y];
                    var dir1 = loc - c1.size.center;
                    var dist = dir1.magnitude;
                    dir1.Normalize();
                    c1.force += (int) dir * dir1 * CalculateForce(c, e, dist);
                    c1.value += (int) dir * CalculateForce(c, e, dist);
                }
            }
        }

        #endregion

        #region Interface

        public FieldMap(Game game)
        {
            _map = new FieldCell[Game.gameConfiguration.ai.algorithmParam.cellNumberX,
                Game.gameConfiguration.ai.algorithmParam.cellNumberY];
            dimensions = new Vector2(Game.gameConfiguration.ai.algorithmParam.cellNumberX,
                Game.gameConfiguration.ai.algorithmParam.cellNumberY);
            // Cell size divides the screen dimensions evenly: 20 units over 10 cells gives cells 2
            // units wide.
            cellSize = new Vector2(game.world.screenBounds.dim.x / _map.GetLength(0),
                game.world.screenBounds.dim.y / _map.GetLength(1));
            for (var x = 0; x < _map.GetLength(0); x++)
            for (var y = 0; y < _map.GetLength(1); y++)
            {
                var min = new Vector2(x * cellSize.x, y * cellSize.y) + game.world.screenBounds.min;
                var max = new Vector2((x + 1) * cellSize.x, (y + 1) * cellSize.y) + game.world.screenBounds.min;
                _map[x, y] = new FieldCell(new Vector2(x, y), new Rect(min, max));
            }
        }


        /// <summary>
        /// Calculats the force for a given distance
        /// </summary>
        /// <param name="c">The base factor</param>
        /// <param name="e">The exponent</param>
        /// <param name="d">The distance</param>
        public float CalculateForce(float c, float e, float d)
        {
            // The distance is scaled by 100 and floored at 1, so for positive c and negative e the
            // result never exceeds c. Repulsion (50000, -3) at d 1 gives 0.05, and attraction (1,
            // -0.9) gives about 0.0158.
            return (float) (c * Math.Pow(Math.Max(100 * d, 1), e));
        }

        public FieldCell[,] GetMapCopy()
        {
            // Fills a new array of the same size with the result of each cell's Clone().
            var copy = new FieldCell[_map.GetLength(0), _map.GetLength(1)];
            for (var x = 0; x < copy.GetLength(0); x++)
            for (var y = 0; y < copy.GetLength(1); y++)
                copy[x, y] = (FieldCell) _map[x, y].Clone();
            return copy;
        }

        public void AddRepulsion(FieldCell[,] map, List<Vector2> positions)
        {
            // Repulsion is strong but falls off fast: at d 2 it is 50000 * 200^-3 = 0.00625.
            foreach (var pos in positions)
                AddForce(map, ForceType.Repulsive, 50000.0f, -3.0f, pos);
        }

        public void AddAttraction(FieldCell[,] map, List<Vector2> positions)
        {
            // Attraction is weak but decays slowly: at d 2 it gives about 0.0085, already more
            // than a repulsor at the same distance.
            foreach (var pos in positions)
                AddForce(map, ForceType.Attractive, 1.0f, -0.9f, pos);
        }
        #endregion
    }
}
