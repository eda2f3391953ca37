using System.IO;
using GameLogic.Interfaces;

/// <summary>
/// Copies a data resource out to a file, where it can be edited and loaded back while the game
/// runs.
/// </summary>
public static class SerializerUtility
{
    public static void ExportResourceToFile(IPlatform platform, string resourceName, string fileName)
    {
        using (Stream resource = platform.LoadResource(resourceName))
        using (FileStream file = File.Create(fileName))
        {
            resource.CopyTo(file);
        }
    }
}
