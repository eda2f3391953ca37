using GameLogic;
using UnityEngine;

/// <summary>
/// The scene object that names the backend environment this build talks to; the web service
/// calls build their URLs from it.
/// </summary>
public class GameSparksCustomInitializer : MonoBehaviour
{
    public static GameSparksCustomInitializer Instance { get; private set; }

    public Env environment = Env.Dev;

    void Awake()
    {
        Instance = this;
        // The web service is where the ServerSettings resource points it, on this machine.
        AWS.serviceUrl = Resources.Load<ServerSettings>("ServerSettings").webServiceUrl;
    }
}
