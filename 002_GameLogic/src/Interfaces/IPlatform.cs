using System.IO;
using GameLogic.Stats;

namespace GameLogic.Interfaces
{
	/// <summary>
	/// What the game needs from the program that runs it: resources and files, asserts, and, on
	/// a server, the connection and match services (see GameServer's members of the same names).
	/// </summary>
	public interface IPlatform
	{
		void Assert( bool condition, string message = null );
		void AssignGame( Game game );

		/// <summary>
		/// Opens a resource by name; the caller disposes the stream.
		/// </summary>
		Stream LoadResource( string name, string extension = "" );

		/// <summary>
		/// Opens a level's map file from the maps folder, or returns null if there is none.
		/// </summary>
		Stream LoadMapResource( string name );

		byte[] LoadFile( string path );

		void AcceptPlayerConnections();
		void DisallowPlayerConnections();
		void ActorQuitMatch( int actorNr );
		void DisconnectActorWithError( int actorNr, NetChannelError error );
		void RankedPlayerDisconnect( ReservedPlayer reservedPlayer );
		void ApplyTimeoutPunishment( string userId );
		void Shutdown();
		void ShutdownWithReason( NetChannelError error );
		bool CanUpdatePlayerStats();
		void UpdatePlayerStats( Tracker tracker );
		bool CanRecordMatches();
		void UploadRandomSpectateRecording( string recordingId, string recordingFileName, Tracker tracker );
	}
}
