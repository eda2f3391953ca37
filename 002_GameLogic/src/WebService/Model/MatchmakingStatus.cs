namespace GameLogic.WebService.Model;

public abstract class MatchmakingStatus
{
    public class Request
    {
        // our match ticket
        public string ticketId;
        public MatchType matchType;
    }

    /// <summary>
    /// status is a plain string, so checks compare exact text.
    /// </summary>
    public class Response
    {
        // could be 'success' or 'failure'
        public string status;

        // total number of active game servers
        public int activeGames;

        // total number of players in the queue
        public int currentTickets;
    }
}
