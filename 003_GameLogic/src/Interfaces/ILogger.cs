/*
 * Defines a logging contract with three levels, each taking any object as its message.
 */
namespace GameLogic.Interfaces
{
	public interface ILogger
	{
		void Debug( object msg );
		void Warning( object msg );
		void Info( object msg );
	}
}
