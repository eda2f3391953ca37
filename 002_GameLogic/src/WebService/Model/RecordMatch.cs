/*
 * The request sends the player count, and the response says whether to record the match and under
 * which id.
 */
using System.Net.Http;

namespace GameLogic.WebService.Model;

public abstract class RecordMatch
{
    public class Request
    {
        public int playerCount;
    }

    public class Response
    {
        public bool shouldRecord;
        public string recordingId;
    }
}
