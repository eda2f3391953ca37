/*
 * A mutable value-type vector with operators, products, normalisation, rotation and range helpers,
 * used by the game logic and its JSON tuning data. Every operator and static helper returns a new
 * vector. Only Normalize and Clamp change the vector in place, and normalized applies Normalize to
 * a copy. Equality is exact per component, with no tolerance.
 */
using System;
using Newtonsoft.Json;

namespace GameLogic.Math;

/// <summary>
/// A 2D float vector for the simulation. Only x and y go to JSON.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public struct Vector2
{
    [JsonProperty] public float x;
    [JsonProperty] public float y;

    /// <summary>
    /// Reading a static readonly struct field yields a copy, so calling Normalize or Clamp on
    /// Vector2.zero cannot change the shared value.
    /// </summary>
    public static readonly Vector2 zero = new Vector2(0f, 0f);
    public static readonly Vector2 one = new Vector2(1f, 1f);
    public static readonly Vector2 up = new Vector2(0f, 1f);
    public static readonly Vector2 down = new Vector2(0f, -1f);
    public static readonly Vector2 left = new Vector2(-1f, 0f);
    public static readonly Vector2 right = new Vector2(1f, 0f);
    // The extremes, e.g. to start a bounding box inverted.
    public static readonly Vector2 min = new Vector2(float.MinValue, float.MinValue);
    public static readonly Vector2 max = new Vector2(float.MaxValue, float.MaxValue);

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    /// <summary>
    /// Takes no square root, so it is cheaper for comparisons; (3, 4) gives 25 where magnitude
    /// gives 5.
    /// </summary>
    public float squareMagnitude
    {
        get { return x * x + y * y; }
    }

    public float magnitude
    {
        get { return (float)System.Math.Sqrt(squareMagnitude); }
    }

    // A zero vector stays zero.
    public Vector2 normalized
    {
        get
        {
            // Copying the struct into result leaves the original vector unchanged.
            Vector2 result = this;
            result.Normalize();
            return result;
        }
    }

    public void Normalize()
    {
        float length = magnitude;
        // Dividing a zero vector by its zero length would give NaN, hence the guard; (3, 4)
        // becomes (0.6, 0.8).
        if (length > 0f)
        {
            x /= length;
            y /= length;
        }
    }

    // Counter-clockwise by the given radians.
    public Vector2 Rotate(float radians)
    {
        float cos = (float)System.Math.Cos(radians);
        float sin = (float)System.Math.Sin(radians);
        // Rotating (1, 0) by pi/2 gives about (0, 1), with a small float error in the cosine.
        return new Vector2(x * cos - y * sin, x * sin + y * cos);
    }

    public bool InsideCircle(Vector2 center, float radius)
    {
        // Compares squared lengths, so no root is taken and points on the edge count as inside:
        // with center (0, 0) and radius 2, point (2, 0) gives 4 <= 4.
        return (this - center).squareMagnitude <= radius * radius;
    }

    // x is clamped to [xRange.x, xRange.y] and y to [yRange.x, yRange.y].
    public void Clamp(Vector2 xRange, Vector2 yRange)
    {
        x = Mathf.Clamp(xRange.x, x, xRange.y);
        y = Mathf.Clamp(yRange.x, y, yRange.y);
    }

    public static float Dot(Vector2 a, Vector2 b)
    {
        return a.x * b.x + a.y * b.y;
    }

    // The component-wise product.
    public static Vector2 Hadamard(Vector2 a, Vector2 b)
    {
        return new Vector2(a.x * b.x, a.y * b.y);
    }

    // Unclamped, like Mathf.Lerp.
    public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
    {
        // With a = (0, 0) and b = (4, 2), t = 0.5 gives (2, 1) and t = 2 gives (8, 4).
        return a + (b - a) * t;
    }

    public static Vector2 Min(Vector2 a, Vector2 b)
    {
        // Works per component, so Min((1, 5), (3, 2)) is (1, 2), which need not equal either
        // input.
        return new Vector2(System.Math.Min(a.x, b.x), System.Math.Min(a.y, b.y));
    }

    public static Vector2 Max(Vector2 a, Vector2 b)
    {
        return new Vector2(System.Math.Max(a.x, b.x), System.Math.Max(a.y, b.y));
    }

    public static Vector2 operator +(Vector2 a, Vector2 b)
    {
        return new Vector2(a.x + b.x, a.y + b.y);
    }

    public static Vector2 operator -(Vector2 a, Vector2 b)
    {
        return new Vector2(a.x - b.x, a.y - b.y);
    }

    public static Vector2 operator -(Vector2 a)
    {
        return new Vector2(-a.x, -a.y);
    }

    public static Vector2 operator *(Vector2 a, float s)
    {
        return new Vector2(a.x * s, a.y * s);
    }

    public static Vector2 operator *(float s, Vector2 a)
    {
        return new Vector2(a.x * s, a.y * s);
    }

    // Component-wise, like Hadamard.
    public static Vector2 operator *(Vector2 a, Vector2 b)
    {
        return Hadamard(a, b);
    }

    public static bool operator ==(Vector2 a, Vector2 b)
    {
        // Uses float ==, so a NaN component makes a vector unequal even to itself, while Equals,
        // through float.Equals, treats NaN as equal to NaN.
        return a.x == b.x && a.y == b.y;
    }

    public static bool operator !=(Vector2 a, Vector2 b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2 other && x.Equals(other.x) && y.Equals(other.y);
    }

    public override int GetHashCode()
    {
        // Hashes the same two fields that Equals compares.
        return HashCode.Combine(x, y);
    }
}
