namespace GameLogic
{
	/// <summary>
	/// The kind of match a game or a matchmaking request is for. The client's Casual is the
	/// server's Unranked. Sent as its number in game states and web requests.
	/// </summary>
	public enum MatchType
	{
		None,
		Unranked,
		Casual = Unranked,
		Ranked,
		Custom,
		Tutorial,
		Online,
		Client,
		RankedRealm,
		Standard,
		Ladder,
		PracticeNoAI
	}
}
