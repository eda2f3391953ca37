namespace GameLogic.Interfaces
{
	/// <summary>
	/// Turns a log event record into the text SplunkLogger writes.
	/// </summary>
	public interface ISplunkMessageFormatter
	{
		string SerializeObject( object value );
	}
}
