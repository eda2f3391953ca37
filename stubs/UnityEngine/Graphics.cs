// Stand-in for the engine's rendering types. There is no renderer: sprites, textures, materials, meshes,
// cameras, canvases and particle systems keep the values the scripts set and draw nothing. A texture
// keeps its pixels and the encoded image it was loaded from.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum TextureFormat
	{
		RGB24 = 3,
		RGBA32 = 4
	}

	public class Texture : Object
	{
		public virtual int width { get; protected set; }

		public virtual int height { get; protected set; }
	}

	public class Texture2D : Texture
	{
		private Color[] pixels;
		private byte[] encoded = new byte[0];

		internal Texture2D() : this( 0, 0 )
		{
		}

		public Texture2D( int width, int height )
		{
			Resize( width, height );
		}

		public Texture2D( int width, int height, TextureFormat textureFormat, bool mipChain ) : this( width, height )
		{
		}

		private void Resize( int w, int h )
		{
			width = Math.Max( 0, w );
			height = Math.Max( 0, h );
			pixels = new Color[width * height];
		}

		public Color[] GetPixels()
		{
			return (Color[])pixels.Clone();
		}

		public void SetPixel( int x, int y, Color color )
		{
			// Coordinates outside the texture are dropped in this stub; Unity clamps or repeats
			// them by the texture's wrap mode.
			if ( x >= 0 && y >= 0 && x < width && y < height )
			{
				pixels[y * width + x] = color;
			}
		}

		/// <summary>
		/// Does nothing in this stub; in Unity it uploads the changed pixels to the GPU.
		/// </summary>
		public void Apply()
		{
		}

		// No screen to read from: the pixels stay as they are.
		public void ReadPixels( Rect source, int destX, int destY )
		{
		}

		// The image is not decoded; a PNG's size is read from its header and the bytes are kept.
		public bool LoadImage( byte[] data )
		{
			bool png = data != null && data.Length >= 24 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
			// Only PNG data is accepted here. A JPG, which Unity also loads, returns false and
			// leaves the texture unchanged.
			if ( png )
			{
				Resize( ReadBigEndian( data, 16 ), ReadBigEndian( data, 20 ) );
				encoded = data;
			}
			return png;
		}

		private static int ReadBigEndian( byte[] data, int offset )
		{
			return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
		}

		// The image the texture was loaded from (empty for one made in code).
		public byte[] EncodeToPNG()
		{
			// Pixels set with SetPixel never appear in these bytes, unlike Unity, which encodes
			// the texture's current pixels.
			return encoded;
		}
	}

	public class Sprite : Object
	{
		internal Sprite()
		{
		}

		public Texture2D texture { get; private set; }

		public Rect rect { get; private set; }

		public float pixelsPerUnit { get; private set; } = 100f;

		public static Sprite Create( Texture2D texture, Rect rect, Vector2 pivot )
		{
			return Create( texture, rect, pivot, 100f );
		}

		public static Sprite Create( Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit )
		{
			return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
		}
	}

	public class Material : Object
	{
		private readonly Dictionary<string, float> floats;

		public Material()
		{
			floats = new Dictionary<string, float>();
		}

		public Material( Material source )
		{
			floats = new Dictionary<string, float>( source.floats );
		}

		public void SetFloat( string name, float value )
		{
			floats[name] = value;
		}
	}

	public sealed class MaterialPropertyBlock
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public void SetFloat( string name, float value )
		{
			values[name] = value;
		}

		public void SetVector( string name, Vector4 value )
		{
			values[name] = value;
		}

		public void SetVectorArray( string name, Vector4[] values )
		{
			this.values[name] = values.Clone();
		}

		internal void CopyFrom( MaterialPropertyBlock other )
		{
			values.Clear();
			foreach ( KeyValuePair<string, object> pair in other.values )
			{
				values[pair.Key] = pair.Value;
			}
		}
	}

	public sealed class Mesh : Object
	{
		public Vector3[] vertices { get; set; } = new Vector3[0];

		public int[] triangles { get; set; } = new int[0];

		public Vector2[] uv { get; set; } = new Vector2[0];

		public Vector2[] uv2 { get; set; } = new Vector2[0];

		public Vector2[] uv3 { get; set; } = new Vector2[0];

		public Color[] colors { get; set; } = new Color[0];
	}

	public sealed class MeshFilter : Component
	{
		private Mesh meshValue;

		public Mesh mesh
		{
			get { return meshValue ?? ( meshValue = new Mesh() ); }
			set { meshValue = value; }
		}
	}

	public class Renderer : Component
	{
		private Material materialValue;
		private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

		public bool enabled { get; set; } = true;

		public int sortingLayerID { get; set; }

		public int sortingOrder { get; set; }

		public Material material
		{
			get { return materialValue ?? ( materialValue = new Material() ); }
			set { materialValue = value; }
		}

		public void GetPropertyBlock( MaterialPropertyBlock properties )
		{
			properties.CopyFrom( block );
		}

		public void SetPropertyBlock( MaterialPropertyBlock properties )
		{
			block.CopyFrom( properties );
		}
	}

	public class MeshRenderer : Renderer
	{
	}

	public sealed class SpriteRenderer : Renderer
	{
		public Sprite sprite { get; set; }

		public Color color { get; set; } = Color.white;

		public bool flipX { get; set; }

		public bool flipY { get; set; }
	}

	public sealed class SpriteMask : Renderer
	{
		public bool isCustomRangeActive { get; set; }

		public int frontSortingLayerID { get; set; }
	}

	public static class SortingLayer
	{
		private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		// A stable id per layer name.
		public static int NameToID( string name )
		{
			lock ( ids )
			{
				// Any name, defined or not, gets the next number from 1 in order of first call. In
				// Unity the ids come from the project's sorting layers.
				if ( !ids.TryGetValue( name, out int id ) )
				{
					id = ids.Count + 1;
					ids[name] = id;
				}
				return id;
			}
		}
	}

	// An orthographic camera over the whole screen, size 5 (half the view's height in world units).
	public sealed class Camera : Behaviour
	{
		private const float OrthographicSize = 5f;

		// The first enabled camera tagged "MainCamera".
		public static Camera main
		{
			get
			{
				foreach ( Object found in Engine.FindObjects( typeof( Camera ), false ) )
				{
					Camera camera = (Camera)found;
					if ( camera.enabled && camera.tag == "MainCamera" )
					{
						return camera;
					}
				}
				return null;
			}
		}

		public Rect pixelRect
		{
			get { return new Rect( 0f, 0f, Screen.width, Screen.height ); }
		}

		public Vector3 ViewportToScreenPoint( Vector3 position )
		{
			return new Vector3( position.x * Screen.width, position.y * Screen.height, position.z );
		}

		public Vector3 WorldToScreenPoint( Vector3 position )
		{
			// The camera's rotation is ignored in this stub, unlike Unity, which uses the full
			// camera transform.
			float pixelsPerUnit = Screen.height / ( 2f * OrthographicSize );
			Vector3 offset = position - transform.position;
			return new Vector3( Screen.width / 2f + offset.x * pixelsPerUnit, Screen.height / 2f + offset.y * pixelsPerUnit, offset.z );
		}
	}

	public sealed class Canvas : Behaviour
	{
		public static void ForceUpdateCanvases()
		{
		}
	}

	public sealed class CanvasGroup : Behaviour
	{
		private float m_Alpha = 1f;

		// Kept between 0 and 1.
		public float alpha
		{
			get { return m_Alpha; }
			set { m_Alpha = Math.Clamp( value, 0f, 1f ); }
		}

		public bool interactable { get; set; } = true;

		public bool blocksRaycasts { get; set; } = true;
	}

	public sealed class CanvasRenderer : Component
	{
	}

	public sealed class ParticleSystem : Component
	{
		private MinMaxGradient startColor = new MinMaxGradient( Color.white, Color.white );
		private MinMaxGradient trailColorOverLifetime;
		private MinMaxGradient trailColorOverTrail;

		public MainModule main
		{
			get { return new MainModule( this ); }
		}

		public TrailModule trails
		{
			get { return new TrailModule( this ); }
		}

		public struct MinMaxGradient
		{
			private readonly Color colorMin;
			private readonly Color colorMax;
			private readonly Gradient gradient;

			public MinMaxGradient( Color min, Color max )
			{
				colorMin = min;
				colorMax = max;
				gradient = null;
			}

			public MinMaxGradient( Gradient gradient )
			{
				colorMin = Color.white;
				colorMax = Color.white;
				this.gradient = gradient;
			}

			public static implicit operator MinMaxGradient( Gradient gradient )
			{
				return new MinMaxGradient( gradient );
			}
		}

		public struct MainModule
		{
			private readonly ParticleSystem system;

			internal MainModule( ParticleSystem system )
			{
				this.system = system;
			}

			public MinMaxGradient startColor
			{
				get { return system.startColor; }
				set { system.startColor = value; }
			}
		}

		public struct TrailModule
		{
			private readonly ParticleSystem system;

			internal TrailModule( ParticleSystem system )
			{
				this.system = system;
			}

			public MinMaxGradient colorOverLifetime
			{
				get { return system.trailColorOverLifetime; }
				set { system.trailColorOverLifetime = value; }
			}

			public MinMaxGradient colorOverTrail
			{
				get { return system.trailColorOverTrail; }
				set { system.trailColorOverTrail = value; }
			}
		}
	}

	public class GUIStyleState
	{
		public Color textColor { get; set; }

		public Texture2D background { get; set; }
	}

	public class GUIStyle
	{
		public GUIStyleState normal { get; set; } = new GUIStyleState();
	}
}
