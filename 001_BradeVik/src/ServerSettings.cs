using UnityEngine;

/// <summary>
/// Where a quick match goes when bypassGamelift is set: straight to the game server at ipAddress
/// and port, with a connect token the client makes itself; and regionPingAddress, which the region
/// pings reach in place of each GameLift region's host; and webServiceUrl, the matchmaking web
/// service's address in place of the hosts AWS.CreateUrl names. Loaded from the ServerSettings resource.
/// </summary>
public class ServerSettings : ScriptableObject
{
    public bool bypassGamelift;
    public string ipAddress;
    public ushort port;
    public string regionPingAddress;
    public string webServiceUrl;
}
