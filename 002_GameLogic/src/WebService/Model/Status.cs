namespace GameLogic.WebService.Model;

/// <summary>
/// Only a Response is defined; the status call sends no request body.
/// </summary>
public abstract class Status
{
    public class Response
    {
        // count of all of the game server processes with at least one active game
        public int activeGameSessions;

        // count of all tickets associatd with families in matchmaking
        public int currentTickets;
    }
}
