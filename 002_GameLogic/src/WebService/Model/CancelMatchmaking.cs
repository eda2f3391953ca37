/*
 * Request and response for cancelling a matchmaking ticket by id; the reply is an HTTP status
 * code.
 */
using System.Net;
using System.Net.Http;

namespace GameLogic.WebService.Model;

public abstract class CancelMatchmaking
{
    public class Request
    {
        public string ticketId;
    }

    public class Response
    {
        public HttpStatusCode status;
    }
}
