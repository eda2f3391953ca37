/*
 * Request and response for finding a match for one or more players, optionally as a spectator,
 * which returns connection details.
 */
using System.Collections.Generic;

namespace GameLogic.WebService.Model;

public abstract class FindMatch
{
    public class Request
    {
        public List<Player> players = new();
        public bool isSpectator;
        public string clientInfo;
    }

    public class Response
    {
        public Connection connection;
    }
}
