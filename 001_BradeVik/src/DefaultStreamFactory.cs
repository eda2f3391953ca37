using System.IO;
using GameLogic.Interfaces;

/// <summary>
/// Opens a recording file as a stream held in memory.
/// </summary>
public class DefaultStreamFactory : IStreamFactory
{
    public Stream CreateMemoryStreamFromFile(string path)
    {
        return new MemoryStream(File.ReadAllBytes(path));
    }
}
