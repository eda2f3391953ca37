using GameLogic.Math;

namespace GameLogic.Utility
{
    /// <summary>
    /// The end-of-match hex: a regular hexagon with flat top and bottom, given by its radius
    /// (centre to corner).
    /// </summary>
    public static class HexUtility
    {
        public static float CalculateHeightFromRadius(float radius)
        {
            return (float)System.Math.Sqrt(3.0) * radius;
        }

        /// <summary>
        /// Moves the centre up or down so that a hex of the given height lies within bounds, a
        /// (bottom, top) pair; a hex taller than the bounds keeps its bottom on the bottom bound.
        /// </summary>
        public static Vector2 AdjustCenterForVerticalBounds(Vector2 center, float height, Vector2 bounds)
        {
            float halfHeight = height * 0.5f;
            if (center.y + halfHeight > bounds.y)
            {
                center.y = bounds.y - halfHeight;
            }
            if (center.y - halfHeight < bounds.x)
            {
                center.y = bounds.x + halfHeight;
            }
            return center;
        }
    }
}
