namespace GameLogic.WebService.Model;

/// <summary>
/// Only a Request is defined; the reply's body is not read.
/// </summary>
public abstract class AddToCustomMatch
{
    public class Request
    {
        public string userId;
    }
}
