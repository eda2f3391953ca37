namespace GameLogic.WebService.Model;

/// <summary>
/// The major number of the game's version ("1" of "1.0"), which the client sends with its
/// matchmaking requests.
/// </summary>
public class ClientVersion
{
    public int major;

    public ClientVersion()
    {
        string version = GameLogic.Utility.Version.GetVersion(Game.staticPlatform);
        major = int.Parse(version.Split('.')[0]);
    }
}
