namespace GameLogic
{
	/// <summary>
	/// The error code a server sends to a client as one byte before it disconnects it, also kept
	/// by the client as its last network error. Names the client and the server give the same
	/// error have the same value.
	/// </summary>
	public enum NetChannelError : byte
	{
		None,
		OK = None,
		Success = None,
		HostQuit,
		HostCrash,
		Disconnect,
		ClientDisconnected,
		FailedConnect,
		Full,
		OutOfPlayerSlots = Full,
		KickedByHost,
		RoomTerminatedByOwner = KickedByHost,
		Idle,
		SocialPunishmentIdle = Idle,
		StatsUpdate,
		FailedToUpdateRankedStats = StatsUpdate,
		InternalServerError,
		VersionMismatch,
		RoomTerminatedInactive,
		ReadyTimeout
	}
}
