using System.IO;

namespace GameLogic.Interfaces
{
	/// <summary>
	/// Opens a file as a stream the recorders can read and write.
	/// </summary>
	public interface IStreamFactory
	{
		Stream CreateMemoryStreamFromFile( string path );
	}
}
