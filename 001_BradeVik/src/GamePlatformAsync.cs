using System.IO;
using System.Threading;
using GameLogic;
using GameLogic.Base;
using GameLogic.Interfaces;

/// <summary>
/// The platform of the game server that GameManager runs on a thread of its own. Resources and
/// maps are loaded by the main thread, through GameManager's resource requests, while the server
/// thread waits; the server services go to the server's own event queue.
/// </summary>
public class GamePlatformAsync : DotNetGamePlatform, IPlatform
{
    private GameManager gameManager;

    public GamePlatformAsync(GameManager gameManager, GameServer gameServer)
    {
        this.gameManager = gameManager;
        this.gameServer = gameServer;
    }

    /// <summary>
    /// Names resolve as for the client: a name without a folder is in JSON, and the resource is
    /// named without its extension.
    /// </summary>
    public new Stream LoadResource(string name, string extension = "")
    {
        string resourceName = Path.ChangeExtension(name + extension, null);
        if (!resourceName.Contains("/"))
        {
            resourceName = "JSON/" + resourceName;
        }
        return LoadOnMainThread(resourceName);
    }

    public new Stream LoadMapResource(string name)
    {
        return LoadOnMainThread(Game.mapsDirName + "/" + Path.ChangeExtension(name, null));
    }

    /// <summary>
    /// Null when the main thread finds no such resource.
    /// </summary>
    private Stream LoadOnMainThread(string resourceName)
    {
        Stream resource = null;
        using (ManualResetEventSlim loaded = new ManualResetEventSlim())
        {
            GameManager.ResourceLoadRequest request = new GameManager.ResourceLoadRequest();
            request.resourceName = resourceName;
            request.completionHandler = (stream) =>
            {
                resource = stream;
                loaded.Set();
            };
            gameManager.EnqueueResourceLoadRequest(request);
            loaded.Wait();
        }
        return resource;
    }
}
