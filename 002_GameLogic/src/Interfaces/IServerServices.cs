using System;
using GameLogic.Stats;

namespace GameLogic.Interfaces
{
	/// <summary>
	/// The services a GameServer is handed in its StartupConfig. Each runs outside the game loop
	/// and is stopped when the server stops.
	/// </summary>
	public interface ISpectateManager
	{
		void CheckToRecord( GameServer gameServer, int playerCount );
		void UploadRecording( string recordingId, string recordingName, Tracker tracker );
		void Stop();
	}

	public interface IPlayerStatsUpdater
	{
		void UpdateStats( GameServer gameServer, Tracker tracker );
		void Stop();
	}

	public interface IErrorReporter
	{
		void ReportError( Exception e );
		void Stop();
	}

	public interface ITimeoutPunishmentManager
	{
		void SetTimeout( GameServer gameServer, string externalPlayerId );
	}

	/// <summary>
	/// The hosting service's game session: player sessions and backfilling.
	/// </summary>
	public interface IGameLiftManager
	{
		void Init( GameServer gameServer, ushort port );
		void ActivateGameSession();
		void ProcessHandshake( GameServer gameServer, GameServer.Actor actor, ConnectionHandshake handshake );
		void RemovePlayerSession( string playerSessionId );
		void RemovePlayerSessionByPlayerId( string gameSessionId, string playerId );
		void CheckBackfilling( GameServer gameServer );
		void CancelBackfilling( GameServer gameServer );
		void ResetBackfilling();
	}
}
