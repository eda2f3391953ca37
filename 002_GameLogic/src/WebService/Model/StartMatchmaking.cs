using System.Collections.Generic;

namespace GameLogic.WebService.Model;

public abstract class StartMatchmaking
{
    public class Request
    {
        /// <summary>
        /// Unlike FindMatch and StartCustomMatch, players is not initialized and starts null.
        /// </summary>
        public List<Player> players;
        public MatchType matchType;

        // if we are queueing as part of a party, send the partyId
        public string partyId;
        public string clientInfo;
    }

    public enum Status
    {
        /// <summary>
        /// Success is 0, so a new Response reads as Success before status is set.
        /// </summary>
        Success = 0,
        InTimeout = 1,
        ExistingRankedGame = 2,
        TooManyControllers = 3
    }

    public class Response
    {
        public Status status;
        public string ticketId;
        public int estimatedWaitTimeInSeconds; // how long until the player gets their match
        public int activeGames;
        public int currentTickets;

        public List<Profile> profilesInTimeout;
    }
}
