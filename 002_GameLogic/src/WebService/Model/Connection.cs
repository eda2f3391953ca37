using System.Collections.Generic;

namespace GameLogic.WebService.Model;

/// <summary>
/// Where and how a client joins a game server: its address, the connect token (Base64), the
/// relay route data (null for a direct connection) and the players it brings.
/// </summary>
public class Connection
{
    public string ipAddress;
    public ushort port;
    public string token;
    public string routeData;
    public string playerSessionId;
    public List<Player> players = new();
}
