using System.Collections.Generic;

namespace GameLogic.WebService.Model;

/// <summary>
/// The matchmaker's one call: with createTicket it queues the players, otherwise it reports the
/// ticket's progress, and with a ticketId and players it returns their connection.
/// </summary>
public abstract class GetMatchmakingStatus
{
    public class Request
    {
        public bool createTicket;
        // true only for RankedRealm
        public bool expandPartyQueue;
        public MatchType matchType;
        public string partyId;
        public string ticketId;
        public int version;
        public List<Player> players;
        public string clientInfo;
    }

    public enum Status
    {
        Searching,
        HasMatch,
        NoGames,
        Error,
        InvalidClientVersion,
        OutsideTimeWindow,
        InRankedTimeout,
        TooManyControllers,
        ExistingRankedGame
    }

    /// <summary>
    /// Names of the players who may not queue for this match type yet.
    /// </summary>
    public class RequiresStylingPoints
    {
        public List<string> PlayersWithoutStylingPoints;
        public List<string> PartyMembersWithoutStylingPoints;
    }

    public class Response
    {
        public Status status;
        public string ticketId;
        public int estimatedWaitTimeInSeconds;
        public int activeGames;
        public int currentTickets;
        public Connection connection;
        public RequiresStylingPoints requiresStylingPoints;
    }
}
