namespace GameLogic
{
	/// <summary>
	/// The backend environment a client talks to (see AWS.CreateUrl).
	/// </summary>
	public enum Env
	{
		Dev,
		Beta,
		QALotcheck1,
		QALotcheck2,
		Prod
	}
}
