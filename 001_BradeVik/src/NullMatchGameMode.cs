using GameLogic;

/// <summary>
/// Used while no game is running, such as when waiting for connections: the level is shown and
/// players move, but the mode adds no screen or commands of its own.
/// </summary>
public class NullMatchGameMode : IMatchGameMode
{
    public void Start(MatchManager matchManager) { }

    public void Update(float dT) { }

    public void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState) { }

    public void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID) { }

    public ControllerScheme GetControllerScheme()
    {
        return ControllerScheme.Game;
    }

    public void OnDestroy() { }
}
