#region GENERAL IDEA
// --- Usage ----
// Place this file into an appropriate folder inside your Unity project.
// Include this namespace (eg. using MiteVik;) at the top of your script.
// Use the extension methods as normal.
#endregion

using UnityEngine;

namespace MiteVik
{
    /// <summary>
    /// This object holds extension methods regarding bounds.
    /// </summary>
    public static class BoundsExtensions
    {
        /// <summary>
        /// Converts a Bounds location in the world to screen space.
        /// </summary>
        /// <param name="bounds"></param>
        /// <param name="camera"></param>
        /// <returns>A rect in screenspace.</returns>
        public static Rect ToScreenSpace(this Bounds bounds, Camera camera)
        {
            // Under some camera setups the projected corners can come out in reversed order on an
            // axis, so each axis is sorted below to keep width and height from going negative.
            Vector3 min = camera.WorldToScreenPoint(bounds.min);
            Vector3 max = camera.WorldToScreenPoint(bounds.max);

            if (min.x > max.x)
            {
                float t = min.x;
                min.x = max.x;
                max.x = t;
            }

            if (min.y > max.y)
            {
                float t = min.y;
                min.y = max.y;
                max.y = t;
            }

            return new Rect
            {
                x = min.x,
                y = min.y,
                width = max.x - min.x,
                height = max.y - min.y
            };
        }

        /// <summary>
        /// Bounds is a struct, so this moves only the copy it returns; e.g. center (5,0,0) relative
        /// to (2,0,0) gives center (3,0,0).
        /// </summary>
        public static Bounds RelativeTo(this Bounds bounds, Vector3 point)
        {
            bounds.center -= point;

            return bounds;
        }
    }
}
