using GameLogic;

/// <summary>
/// The team selection gallery is played with the game controls: the server reads each player's
/// input commands to move between team slots and to ready up, so this view has nothing to send.
/// </summary>
public class TeamSelectionGalleryGameMode : IMatchGameMode
{
    public void Start(MatchManager matchManager)
    {
        GameManager.GMInstance.inGameplay = false;
    }

    public void Update(float dT) { }

    public void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState) { }

    public void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID) { }

    public ControllerScheme GetControllerScheme()
    {
        return ControllerScheme.Game;
    }

    public void OnDestroy() { }
}
