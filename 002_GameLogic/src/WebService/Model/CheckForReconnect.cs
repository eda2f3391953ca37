/*
 * Request and response for asking whether a game is available to reconnect to. The response pairs
 * a status with connection details.
 */
using System.Net.Http;

namespace GameLogic.WebService.Model;

public abstract class CheckForReconnect
{
    public class Request
    {
        public string clientInfo;
    }

    public enum Status
    {
        GameUnavalble, // available game will be null
        GameAvailable
    }

    public class Response
    {
        public Status status;
        public Connection connection;
    }
}
