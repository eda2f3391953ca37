namespace GameLogic.Interfaces
{
	/// <summary>
	/// Cleans a player-given string, such as a nickname, before it is shown.
	/// </summary>
	public interface IStringSanitizer
	{
		string SanitizeString( string text );
	}
}
