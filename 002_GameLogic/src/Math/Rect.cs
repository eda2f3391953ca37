/*
 * An axis-aligned rectangle stored as its min and max corners, with size and center derived from
 * them, and overlap tests against other rectangles, points and circles. Only min and max are
 * serialized, and every derived value is recomputed from them on each read.
 */
using System;
using Newtonsoft.Json;

namespace GameLogic.Math;

[JsonObject(MemberSerialization.OptIn)]
public struct Rect
{
    [JsonProperty] public Vector2 min;
    [JsonProperty] public Vector2 max;

    public float width
    {
        get { return this.max.x - this.min.x; }
    }

    public float height
    {
        get { return this.max.y - this.min.y; }
    }

    public Vector2 center
    {
        // Midpoint of the two corners: min (0,0) and max (4,2) give (4,2) * 0.5 + (0,0) = (2,1).
        get
        {
            Vector2 result = (this.max - this.min) * 0.5f + this.min;
            return result;
        }

        // Moves both corners by the same offset, so width and height are kept. Setting center
        // (2,1) to (5,5) shifts by (3,4), giving min (3,4) and max (7,6).
        set
        {
            Vector2 delta = value - this.center;
            this.max += delta;
            this.min += delta;
        }
    }

    public Vector2 dim
    {
        get { return this.max - this.min; }
    }

    public Rect(Vector2 min, Vector2 max)
    {
        this.min = min;
        this.max = max;
    }

    /// <summary>
    /// dim is the full size, split evenly around center: dim (4,2) at (0,0) gives min (-2,-1) and
    /// max (2,1).
    /// </summary>
    public static Rect RectDimCenter(Vector2 dim, Vector2 center)
    {
        Rect rect = new Rect()
        {
            min = center - dim * 0.5f,
            max = center + dim * 0.5f
        };

        return rect;
    }

    /// <summary>
    /// The comparisons are inclusive, so rectangles that only share an edge or a corner count as
    /// intersecting.
    /// </summary>
    public bool Intersects(Rect other)
    {
        bool result = false;
        if (this.min.x <= other.max.x && this.max.x >= other.min.x && this.min.y <= other.max.y &&
            this.max.y >= other.min.y)
        {
            result = true;
        }

        return result;
    }

    public bool PointInside(Vector2 point)
    {
        bool result = point.x >= this.min.x && point.x <= this.max.x && point.y >= this.min.y && point.y <= this.max.y;
        return result;
    }

    /// <summary>
    /// Uses strict comparisons, unlike PointInside, so a point on the border counts as outside.
    /// IntersectsCircle depends on this overload.
    /// </summary>
    private bool Intersects(Vector2 point)
    {
        bool result = point.x > this.min.x && point.x < this.max.x && point.y > this.min.y &&
                      point.y < this.max.y;
        return result;
    }

    /// <summary>
    /// Tests the circle's center against the rectangle grown by radius. First it checks two strips,
    /// one widened sideways and one widened up and down. Then it checks a circle of that radius
    /// around each corner to cover the rounded corners.
    /// </summary>
    public bool IntersectsCircle(Vector2 point, float radius)
    {
        Rect bigRect1 = new Rect(new Vector2(this.min.x - radius, this.min.y),
            new Vector2(this.max.x + radius, this.max.y));

        Rect bigRect2 = new Rect(new Vector2(this.min.x, this.min.y - radius),
            new Vector2(this.max.x, this.max.y + radius));

        Vector2 topLeftCorner = this.min;
        Vector2 topRightCorner = new Vector2(this.max.x, this.min.y);
        Vector2 bottomRightCorner = this.max;
        Vector2 bottomLeftCorner = new Vector2(this.min.x, this.max.y);

        if (bigRect1.Intersects(point))
        {
            return true;
        }

        if (bigRect2.Intersects(point))
        {
            return true;
        }

        if (point.InsideCircle(topLeftCorner, radius))
        {
            return true;
        }

        if (point.InsideCircle(topRightCorner, radius))
        {
            return true;
        }

        if (point.InsideCircle(bottomRightCorner, radius))
        {
            return true;
        }

        if (point.InsideCircle(bottomLeftCorner, radius))
        {
            return true;
        }

        return false;
    }

    public static Rect Square(Vector2 origin, float side)
    {
        Vector2 dim = new Vector2(side, side);
        Rect result = Rect.RectDimCenter(dim, origin);
        return result;
    }

    public static Rect zero = Rect.RectDimCenter(Vector2.zero, Vector2.zero);
}
