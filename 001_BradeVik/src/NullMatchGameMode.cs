using GameLogic;

/// <summary>
/// Used while no game is running, such as when waiting for connections: the level is shown and
/// players move, but the mode adds no screen or commands of its own. The other plain modes build
/// on it.
/// </summary>
public class NullMatchGameMode : IMatchGameMode
{
    public virtual void Start(MatchManager matchManager) { }

    public virtual void Update(float dT) { }

    public virtual void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState) { }

    public virtual void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID) { }

    public virtual ControllerScheme GetControllerScheme()
    {
        return ControllerScheme.Game;
    }

    public virtual void OnDestroy() { }
}
