/*
 * A request by player id that returns a single URL string.
 */
namespace GameLogic.WebService.Model;

public abstract class SpectateRandom
{
    public class Request
    {
        public string playerId;
    }

    public class Response
    {
        public string s3url;
    }
}
