// Stand-in for the engine's math and color values: Vector2, Vector3, Vector4, Quaternion, Color, Color32,
// Rect, Bounds, Mathf, Random and Gradient (with the members the client calls).
using System;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2( float x, float y )
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero
		{
			get { return new Vector2( 0f, 0f ); }
		}

		public static Vector2 up
		{
			get { return new Vector2( 0f, 1f ); }
		}

		public static Vector2 positiveInfinity
		{
			get { return new Vector2( float.PositiveInfinity, float.PositiveInfinity ); }
		}

		public static Vector2 negativeInfinity
		{
			get { return new Vector2( float.NegativeInfinity, float.NegativeInfinity ); }
		}

		public float sqrMagnitude
		{
			get { return x * x + y * y; }
		}

		public float magnitude
		{
			get { return (float)Math.Sqrt( sqrMagnitude ); }
		}

		public static Vector2 Min( Vector2 a, Vector2 b )
		{
			return new Vector2( Math.Min( a.x, b.x ), Math.Min( a.y, b.y ) );
		}

		public static Vector2 Max( Vector2 a, Vector2 b )
		{
			return new Vector2( Math.Max( a.x, b.x ), Math.Max( a.y, b.y ) );
		}

		public static Vector2 operator +( Vector2 a, Vector2 b )
		{
			return new Vector2( a.x + b.x, a.y + b.y );
		}

		public static Vector2 operator -( Vector2 a, Vector2 b )
		{
			return new Vector2( a.x - b.x, a.y - b.y );
		}

		public static Vector2 operator *( Vector2 a, float d )
		{
			return new Vector2( a.x * d, a.y * d );
		}

		public static Vector2 operator /( Vector2 a, float d )
		{
			return new Vector2( a.x / d, a.y / d );
		}

		public static implicit operator Vector3( Vector2 v )
		{
			return new Vector3( v.x, v.y, 0f );
		}

		public override string ToString()
		{
			return "(" + x.ToString( "F2" ) + ", " + y.ToString( "F2" ) + ")";
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3( float x, float y, float z )
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero
		{
			get { return new Vector3( 0f, 0f, 0f ); }
		}

		public static Vector3 one
		{
			get { return new Vector3( 1f, 1f, 1f ); }
		}

		internal static Vector3 Scale( Vector3 a, Vector3 b )
		{
			return new Vector3( a.x * b.x, a.y * b.y, a.z * b.z );
		}

		public static Vector3 operator +( Vector3 a, Vector3 b )
		{
			return new Vector3( a.x + b.x, a.y + b.y, a.z + b.z );
		}

		public static Vector3 operator -( Vector3 a, Vector3 b )
		{
			return new Vector3( a.x - b.x, a.y - b.y, a.z - b.z );
		}

		public override string ToString()
		{
			return "(" + x.ToString( "F2" ) + ", " + y.ToString( "F2" ) + ", " + z.ToString( "F2" ) + ")";
		}
	}

	public struct Vector4
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Vector4( float x, float y, float z, float w )
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		// t is clamped to [0, 1].
		public static Vector4 Lerp( Vector4 a, Vector4 b, float t )
		{
			t = Math.Clamp( t, 0f, 1f );
			return new Vector4( a.x + ( b.x - a.x ) * t, a.y + ( b.y - a.y ) * t, a.z + ( b.z - a.z ) * t, a.w + ( b.w - a.w ) * t );
		}

		public static implicit operator Vector4( Vector2 v )
		{
			return new Vector4( v.x, v.y, 0f, 0f );
		}
	}

	public struct Quaternion
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public Quaternion( float x, float y, float z, float w )
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		internal static Quaternion identity
		{
			get { return new Quaternion( 0f, 0f, 0f, 1f ); }
		}

		// Degrees, applied in the engine's order: z, then x, then y.
		public static Quaternion Euler( float x, float y, float z )
		{
			return AxisAngle( 0f, 1f, 0f, y ) * AxisAngle( 1f, 0f, 0f, x ) * AxisAngle( 0f, 0f, 1f, z );
		}

		private static Quaternion AxisAngle( float ax, float ay, float az, float degrees )
		{
			double half = degrees * Math.PI / 360.0;
			float s = (float)Math.Sin( half );
			return new Quaternion( ax * s, ay * s, az * s, (float)Math.Cos( half ) );
		}

		internal static Quaternion Inverse( Quaternion q )
		{
			return new Quaternion( -q.x, -q.y, -q.z, q.w );
		}

		public static Quaternion operator *( Quaternion a, Quaternion b )
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z );
		}

		public static Vector3 operator *( Quaternion q, Vector3 v )
		{
			Quaternion r = q * new Quaternion( v.x, v.y, v.z, 0f ) * Inverse( q );
			return new Vector3( r.x, r.y, r.z );
		}
	}

	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color( float r, float g, float b, float a )
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public Color( float r, float g, float b ) : this( r, g, b, 1f )
		{
		}

		public static Color white
		{
			get { return new Color( 1f, 1f, 1f ); }
		}

		public static Color red
		{
			get { return new Color( 1f, 0f, 0f ); }
		}

		public static Color green
		{
			get { return new Color( 0f, 1f, 0f ); }
		}

		public static Color yellow
		{
			get { return new Color( 1f, 0.92156863f, 0.015686275f ); }
		}

		public static implicit operator Color( Color32 c )
		{
			return new Color( c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f );
		}

		public static implicit operator Vector4( Color c )
		{
			return new Vector4( c.r, c.g, c.b, c.a );
		}
	}

	public struct Color32
	{
		public byte r;
		public byte g;
		public byte b;
		public byte a;

		public Color32( byte r, byte g, byte b, byte a )
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public struct Rect
	{
		public float x;
		public float y;
		public float width;
		public float height;

		public Rect( float x, float y, float width, float height )
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		public static Rect MinMaxRect( float xmin, float ymin, float xmax, float ymax )
		{
			return new Rect( xmin, ymin, xmax - xmin, ymax - ymin );
		}

		// Setting an edge moves it and keeps the opposite one.
		public float xMin
		{
			// With a negative width this gives the smaller edge, x + width, where Unity returns x.
			// Likewise xMax and the y edges here give the larger and smaller of the two edges.
			get { return Math.Min( x, x + width ); }
			set
			{
				float oldMax = xMax;
				x = value;
				width = oldMax - x;
			}
		}

		public float xMax
		{
			get { return Math.Max( x, x + width ); }
			set { width = value - x; }
		}

		public float yMin
		{
			get { return Math.Min( y, y + height ); }
			set
			{
				float oldMax = yMax;
				y = value;
				height = oldMax - y;
			}
		}

		public float yMax
		{
			get { return Math.Max( y, y + height ); }
			set { height = value - y; }
		}

		public Vector2 min
		{
			get { return new Vector2( xMin, yMin ); }
		}

		public Vector2 max
		{
			get { return new Vector2( xMax, yMax ); }
		}

		public Vector2 size
		{
			get { return new Vector2( width, height ); }
		}

		public Vector2 center
		{
			get { return new Vector2( x + width / 2f, y + height / 2f ); }
		}

		public bool Contains( Vector3 point )
		{
			return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
		}
	}

	public struct Bounds
	{
		/// <summary>
		/// Nothing in this stub sets it, so min and max both equal center. Unity's Bounds can be
		/// built with a size and lets extents be set.
		/// </summary>
		private Vector3 extents;

		public Vector3 center { get; set; }

		public Vector3 min
		{
			get { return center - extents; }
		}

		public Vector3 max
		{
			get { return center + extents; }
		}
	}

	public static class Mathf
	{
		public const float PI = (float)Math.PI;

		public static float Abs( float f )
		{
			return Math.Abs( f );
		}

		public static float Sign( float f )
		{
			return f >= 0f ? 1f : -1f;
		}

		public static float Log10( float f )
		{
			return (float)Math.Log10( f );
		}

		public static float Repeat( float t, float length )
		{
			return Math.Clamp( t - (float)Math.Floor( t / length ) * length, 0f, length );
		}

		public static int CeilToInt( float f )
		{
			return (int)Math.Ceiling( f );
		}

		public static int Clamp( int value, int min, int max )
		{
			return value < min ? min : value > max ? max : value;
		}
	}

	public static class Random
	{
		private static readonly System.Random random = new System.Random();

		public static float Range( float min, float max )
		{
			lock ( random )
			{
				// NextDouble is below 1, so max is never returned here, while Unity's float Range
				// includes max.
				return min + (float)random.NextDouble() * ( max - min );
			}
		}

		// max excluded; min when max <= min.
		public static int Range( int min, int max )
		{
			lock ( random )
			{
				return max > min ? random.Next( min, max ) : min;
			}
		}
	}

	public struct GradientColorKey
	{
		public Color color;
		public float time;
	}

	public struct GradientAlphaKey
	{
		public float alpha;
		public float time;
	}

	public class Gradient
	{
		internal GradientColorKey[] colorKeys = new GradientColorKey[0];
		internal GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

		public void SetKeys( GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys )
		{
			this.colorKeys = colorKeys;
			this.alphaKeys = alphaKeys;
		}
	}
}
