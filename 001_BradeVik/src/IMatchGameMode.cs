using GameLogic;

/// <summary>
/// The client's view of the current game mode. MatchManager creates one from the game state's mode
/// when a scene initializes, hands it every received game state and every local command, and
/// destroys it with the scene.
/// </summary>
public interface IMatchGameMode
{
    void Start(MatchManager matchManager);

    void Update(float dT);

    /// <summary>
    /// Called while currentGameState still holds the previous state, so the two can be compared.
    /// </summary>
    void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState);

    void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID);

    ControllerScheme GetControllerScheme();

    void OnDestroy();
}
