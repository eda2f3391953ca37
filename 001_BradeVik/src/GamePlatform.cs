using GameLogic.Base;
using UnityEngine;

/// <summary>
/// The client's platform: the game's resources are the files of the data folder
/// (Application.dataPath) in Unity's Resources layout. A game the client runs itself has no game
/// server behind it, so the server services do nothing.
/// </summary>
public class GamePlatform : DotNetGamePlatform
{
    /// <summary>
    /// The platform GameManager made at start-up.
    /// </summary>
    public static new GamePlatform Instance { get; private set; }

    public GamePlatform()
    {
        dataDir = Application.dataPath;
        Instance = this;
    }
}
