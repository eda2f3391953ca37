using System;
using System.IO;
using GameLogic.Interfaces;
using GameLogic.Stats;

namespace GameLogic.Base
{
	/// <summary>
	/// The platform of a plain .NET program (the tests, a server of its own): resources are files
	/// under dataDir in Unity's Resources layout, and the server's services go to the GameServer it
	/// is handed, as that server's own queued events; an actor's disconnect with an error, which the
	/// game's tick asks for on the server's thread, is sent at once. Its stats and recording services
	/// are the GameServer's, which it uses only with backendServices set (a server given the backend).
	/// </summary>
	public class DotNetGamePlatform : IPlatform
	{
		public static readonly DotNetGamePlatform Instance = new DotNetGamePlatform();

		/// <summary>
		/// A relative folder is taken from the running program's folder, where the build copies Assets.
		/// </summary>
		public string dataDir = "Assets";
		public GameServer gameServer;
		public Game game;
		public bool backendServices;

		string DataPath( string path )
		{
			return Path.Combine( AppContext.BaseDirectory, dataDir, path );
		}

		public void Assert( bool condition, string message = null )
		{
			if ( !condition )
			{
				throw new InvalidOperationException( message ?? "Assertion failed" );
			}
		}

		public void AssignGame( Game game )
		{
			this.game = game;
		}

		/// <summary>
		/// A name without a folder is read from Resources/JSON, and one without an extension is a
		/// .json file: "AnimationConfig.json" and "JSON/AudioConfig" both name files in Resources/JSON.
		/// </summary>
		public Stream LoadResource( string name, string extension = "" )
		{
			string file = name + extension;
			if ( !Path.HasExtension( file ) )
			{
				file += ".json";
			}
			if ( !file.Contains( "/" ) )
			{
				file = "JSON/" + file;
			}
			return File.OpenRead( DataPath( "Resources/" + file ) );
		}

		public Stream LoadMapResource( string name )
		{
			string path = DataPath( "Resources/" + Game.mapsDirName + "/" + name );
			return File.Exists( path ) ? File.OpenRead( path ) : null;
		}

		/// <summary>
		/// Paths are relative to the folder that holds dataDir, as Unity's are to the project.
		/// </summary>
		public byte[] LoadFile( string path )
		{
			return File.ReadAllBytes( DataPath( "../" + path ) );
		}

		public void AcceptPlayerConnections()
		{
			gameServer?.AcceptPlayerConnections();
		}

		public void DisallowPlayerConnections()
		{
			gameServer?.DisallowPlayerConnections();
		}

		public void ActorQuitMatch( int actorNr )
		{
			gameServer?.QueueEvent( GameServer.ServerEvent.Type.ActorQuitMatch, actorNr );
		}

		public void DisconnectActorWithError( int actorNr, NetChannelError error )
		{
			gameServer?.SendErrorCode( gameServer.GetActor( actorNr ), error );
		}

		public void RankedPlayerDisconnect( ReservedPlayer reservedPlayer )
		{
			gameServer?.RankedPlayerDisconnect( reservedPlayer );
		}

		public void ApplyTimeoutPunishment( string userId )
		{
			gameServer?.ApplyTimeoutPunishment( userId );
		}

		public void Shutdown()
		{
			gameServer?.QueueEvent( GameServer.ServerEvent.Type.Shutdown );
		}

		public void ShutdownWithReason( NetChannelError error )
		{
			gameServer?.QueueEvent( GameServer.ServerEvent.Type.ShutdownWithReason, error );
		}

		public bool CanUpdatePlayerStats()
		{
			return backendServices;
		}

		public void UpdatePlayerStats( Tracker tracker )
		{
			gameServer?.UpdatePlayerStats( tracker );
		}

		public bool CanRecordMatches()
		{
			return backendServices;
		}

		public void UploadRandomSpectateRecording( string recordingId, string recordingFileName, Tracker tracker )
		{
			gameServer?.UploadRandomSpectateRecording( recordingId, recordingFileName, tracker );
		}
	}

	/// <summary>
	/// Leaves every string as it is: a plain .NET program has no platform word filter.
	/// </summary>
	public class PassthroughStringSanitizer : IStringSanitizer
	{
		public string SanitizeString( string text )
		{
			return text;
		}
	}
}
