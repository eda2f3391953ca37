using System.Collections.Generic;

namespace GameLogic.WebService.Model;

/// <summary>
/// Where and how a client joins a game server: its address, the base64 connect token, and the
/// players the client brings.
/// </summary>
public class Connection
{
    public string ipAddress;
    public ushort port;
    public string token;
    // NetLib route data, null for a direct connection
    public string routeData;
    public string playerSessionId;
    /// <summary>
    /// starts as an empty list rather than null, so callers can add to it directly
    /// </summary>
    public List<Player> players = new();
}
