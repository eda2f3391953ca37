/*
 * Defines the player data sent with matchmaking requests: ids, role preference, party leadership
 * and latency per region.
 */
using System.Collections.Generic;

namespace GameLogic.WebService.Model;

// player preference
public enum PreferredRole
{
    Worker,
    Either,
    Queen
}

public static class PreferredRoleExtensions
{
    /// <summary>
    /// Maps each role to lowercase text, and any other value to an empty string. An instance
    /// ToString takes precedence over an extension method, so role.ToString() yields "Worker".
    /// Calling PreferredRoleExtensions.ToString(role) is needed to get this mapping.
    /// </summary>
    public static string ToString(this PreferredRole preferredRole)
    {
        switch (preferredRole)
        {
            case PreferredRole.Worker:
                return "worker";
            case PreferredRole.Either:
                return "either";
            case PreferredRole.Queen:
                return "queen";
            default:
                return "";
        }
    }
}

public class Player
{
    // GameSparks player ID
    public string playerId;

    // GameSparks session ID for current login. we need this to verify the connection on the game server.
    public string playerSessionId;

    public PreferredRole preferredRole;
    public bool partyLeader;
    public List<LatencyInfo> latencyInfo;

    public Player(
        string playerId, string playerSessionId, PreferredRole preferredRole, bool partyLeader,
        List<LatencyInfo> latencyInfo)
    {
        this.playerId = playerId;
        this.playerSessionId = playerSessionId;
        this.preferredRole = preferredRole;
        this.partyLeader = partyLeader;
        this.latencyInfo = latencyInfo;
    }

    /// <summary>
    /// Delegates to GameLogic.Player, a different type from this one, to derive the input id from
    /// playerId.
    /// </summary>
    public int GetInputId()
    {
        return GameLogic.Player.GetInputId(this.playerId);
    }
}

public class LatencyInfo
{
    public string region;
    public int latencyInMS;

    public LatencyInfo(string region, int latencyInMS)
    {
        this.region = region;
        this.latencyInMS = latencyInMS;
    }
}
