/*
 * Request and response for fetching connection details from a ticket, its players and a match
 * type. Unlike FindMatch, players starts out null.
 */
using System.Collections.Generic;
using GameLogic.Utility;

namespace GameLogic.WebService.Model;

public class GetMatchConnectionInfo
{
    public class Request
    {
        public List<Player> players;
        public string ticketId;
        public string clientInfo;
        public MatchType matchType;
    }

    public class Response
    {
        public Connection connection;
    }
}
