// Stand-in for UnityEngine.Application (paths, Quit recorded for the host, the log event), Screen,
// Resolution, Cursor, SystemInfo, PlayerPrefs (kept in a JSON file under persistentDataPath),
// Resources (text and settings read from Application.dataPath + "/Resources/"; art is a blank
// placeholder) and TextAsset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
	public enum LogType
	{
		Error,
		Warning = 2,
		Log = 3
	}

	public static class Application
	{
		public delegate void LogCallback( string condition, string stackTrace, LogType type );

		// Raised for messages logged on the main thread, as in the engine.
		public static event LogCallback logMessageReceived;

		public static bool isEditor
		{
			// Always false in this stub, unlike Unity, which gives true when running inside the
			// Editor.
			get { return false; }
		}

		public static bool runInBackground { get; set; }

		public static string dataPath
		{
			get { return Engine.DataPath; }
		}

		public static string persistentDataPath
		{
			get
			{
				Directory.CreateDirectory( Engine.PersistentDataPath );
				return Engine.PersistentDataPath;
			}
		}

		// No browser here: the address is logged.
		public static void OpenURL( string url )
		{
			Debug.Log( "Application.OpenURL: " + url );
		}

		public static void Quit()
		{
			Engine.QuitRequested = true;
		}

		internal static void Log( object message, LogType type )
		{
			if ( Environment.CurrentManagedThreadId == Engine.mainThread )
			{
				logMessageReceived?.Invoke( message?.ToString(), type == LogType.Error ? Environment.StackTrace : "", type );
			}
		}
	}

	public struct Resolution
	{
		public int width { get; set; }

		public int height { get; set; }

		public int refreshRate { get; set; }
	}

	// No display: the resolution and full-screen mode are only recorded.
	public static class Screen
	{
		/// <summary>
		/// A fixed list in this stub; Unity lists the modes the display supports.
		/// </summary>
		private static readonly Resolution[] available =
		{
			new Resolution { width = 1280, height = 720, refreshRate = 60 },
			new Resolution { width = 1920, height = 1080, refreshRate = 60 }
		};

		public static Resolution[] resolutions
		{
			get { return (Resolution[])available.Clone(); }
		}

		public static int width { get; private set; } = 1920;

		public static int height { get; private set; } = 1080;

		public static bool fullScreen { get; set; }

		/// <summary>
		/// Built from the recorded width and height with a fixed 60 Hz refresh. In windowed mode
		/// Unity reports the desktop's resolution here instead.
		/// </summary>
		public static Resolution currentResolution
		{
			get { return new Resolution { width = width, height = height, refreshRate = 60 }; }
		}

		/// <summary>
		/// Takes effect at once in this stub, unlike Unity, which switches when the current frame
		/// ends.
		/// </summary>
		public static void SetResolution( int width, int height, bool fullscreen )
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}
	}

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
	}

	public static class SystemInfo
	{
		public static string deviceName
		{
			get { return Environment.MachineName; }
		}
	}

	public static class PlayerPrefs
	{
		private sealed class Store
		{
			public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
			public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
			public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
		}

		private static Store store;

		private static string FilePath
		{
			get { return Path.Combine( Engine.PersistentDataPath, "PlayerPrefs.json" ); }
		}

		private static Store Values
		{
			get
			{
				if ( store == null )
				{
					store = File.Exists( FilePath ) ? JsonSerializer.Deserialize<Store>( File.ReadAllText( FilePath ) ) : new Store();
				}
				return store;
			}
		}

		public static int GetInt( string key, int defaultValue = 0 )
		{
			return Values.ints.TryGetValue( key, out int value ) ? value : defaultValue;
		}

		public static float GetFloat( string key, float defaultValue = 0f )
		{
			return Values.floats.TryGetValue( key, out float value ) ? value : defaultValue;
		}

		public static string GetString( string key, string defaultValue = "" )
		{
			return Values.strings.TryGetValue( key, out string value ) ? value : defaultValue;
		}

		public static void SetInt( string key, int value )
		{
			DeleteKey( key );
			Values.ints[key] = value;
		}

		public static void SetFloat( string key, float value )
		{
			DeleteKey( key );
			Values.floats[key] = value;
		}

		public static void SetString( string key, string value )
		{
			DeleteKey( key );
			Values.strings[key] = value;
		}

		private static void DeleteKey( string key )
		{
			Values.ints.Remove( key );
			Values.floats.Remove( key );
			Values.strings.Remove( key );
		}

		// Written here and when the engine shuts down.
		public static void Save()
		{
			if ( store != null )
			{
				Directory.CreateDirectory( Engine.PersistentDataPath );
				File.WriteAllText( FilePath, JsonSerializer.Serialize( store ) );
			}
		}
	}

	public class TextAsset : Object
	{
		private readonly byte[] data;

		public TextAsset( string text ) : this( Encoding.UTF8.GetBytes( text ) )
		{
		}

		internal TextAsset( byte[] data )
		{
			this.data = data;
		}

		public byte[] bytes
		{
			get { return data; }
		}

		public string text
		{
			get
			{
				bool bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
				return bom ? Encoding.UTF8.GetString( data, 3, data.Length - 3 ) : Encoding.UTF8.GetString( data );
			}
		}
	}

	// Loads by a path under Application.dataPath + "/Resources/", without extension: text as a TextAsset,
	// a ScriptableObject from the JSON of its fields (null when there is no file, as in the engine),
	// a prefab as a blank GameObject named after the file, other art as a blank asset.
	public static class Resources
	{
		private static readonly string[] extensions = { "", ".json", ".txt", ".bytes" };
		private static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
		private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

		public static Object Load( string path )
		{
			return Load( path, typeof( Object ) );
		}

		public static T Load<T>( string path ) where T : Object
		{
			return Load( path, typeof( T ) ) as T;
		}

		private static Object Load( string path, Type type )
		{
			if ( loaded.TryGetValue( (path, type), out Object cached ) && cached )
			{
				return cached;
			}
			if ( typeof( Component ).IsAssignableFrom( type ) )
			{
				return ( (GameObject)Load( path, typeof( GameObject ) ) ).GetComponent( type );
			}
			string file = FindFile( path );
			Object asset;
			// A plain Load(path) asks for Object, which also lands here, so it yields a TextAsset
			// or null.
			if ( type.IsAssignableFrom( typeof( TextAsset ) ) )
			{
				asset = file != null ? new TextAsset( File.ReadAllBytes( file ) ) : null;
			}
			else if ( typeof( ScriptableObject ).IsAssignableFrom( type ) )
			{
				asset = file != null ? (Object)JsonSerializer.Deserialize( File.ReadAllText( file ), type, jsonOptions ) : null;
			}
			else if ( type == typeof( GameObject ) )
			{
				asset = new GameObject( Path.GetFileNameWithoutExtension( path ), true );
			}
			else
			{
				asset = (Object)Activator.CreateInstance( type, true );
			}
			if ( asset != null )
			{
				asset.name = Path.GetFileNameWithoutExtension( path );
				loaded[(path, type)] = asset;
			}
			return asset;
		}

		private static string FindFile( string path )
		{
			string basePath = Path.Combine( Application.dataPath, "Resources", path );
			foreach ( string extension in extensions )
			{
				if ( File.Exists( basePath + extension ) )
				{
					return basePath + extension;
				}
			}
			return null;
		}
	}
}
