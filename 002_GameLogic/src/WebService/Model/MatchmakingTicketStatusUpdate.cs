/*
 * A matchmaking ticket id paired with its status as text.
 */
namespace GameLogic.WebService.Model;

public class MatchmakingTicketStatusUpdate
{
    public string ticketId;

    public string status;
}
