/*
 * Pairs a server name with its IP address, plus a visible flag that defaults to false.
 */
using UnityEngine;

public class ServerResponse
{    
    public ServerResponse(string name, string ip)
    {
        serverName = name;
        serverIP = ip;
    }

    public string serverName { get; set; }
    public string serverIP { get; set; }
    public bool visible { get; set; }
}
