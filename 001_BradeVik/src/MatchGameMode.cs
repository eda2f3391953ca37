using GameLogic;
using GameLogic.ServerCommands;
using BradeVik.KillerQueenX;

/// <summary>
/// The in-match view, for a game, the level before it (NextLevel) and tutorials. It tells the server
/// when this client is ready to play, sends alerts and emotes, toggles the ping screen and shows the
/// score screen when a game is won. Gameplay input itself goes to the server as input commands.
/// </summary>
public class MatchGameMode : IMatchGameMode
{
    private MatchManager matchManager;
    private InMatchPingScreen inMatchPingScreen;

    public MatchGameMode(InMatchPingScreen inMatchPingScreen)
    {
        this.inMatchPingScreen = inMatchPingScreen;
    }

    public void Start(MatchManager matchManager)
    {
        this.matchManager = matchManager;
        GameManager.GMInstance.inGameplay = true;
    }

    /// <summary>
    /// The level is loaded and built: the server holds the next game paused until every client
    /// reports this, or until its ready timeout runs out.
    /// </summary>
    public void InitNextLevel(MatchManager matchManager)
    {
        GameManager.GMInstance.SendClientLoadedCommand();
    }

    public void Update(float dT)
    {
        MatchScoreUI matchScoreUI = matchManager.matchScoreUI;
        if (matchScoreUI != null && matchScoreUI.CheckToEnd())
        {
            matchScoreUI.CaptureImage();
        }
    }

    public void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState)
    {
        // The server marks everyone unready again when the game itself starts after its NextLevel.
        if (newGameState.gameMode == GameState.GameMode.Match && currentGameState.gameMode != GameState.GameMode.Match)
        {
            gameManager.SendClientLoadedCommand();
        }

        GameState.WinCondition lastWinCondition = currentGameState.matchState.endGameState.winCondition;
        GameState.WinCondition winCondition = newGameState.matchState.endGameState.winCondition;
        if (lastWinCondition == GameState.WinCondition.None && winCondition != GameState.WinCondition.None)
        {
            // The capture of this game's score screen is the one the loading screen shows next.
            LoadingOverlay.currentGameInMatch = newGameState.gameCount - 1;
            matchManager.InitMatchScoreUI(newGameState);
            matchManager.matchScoreUI.Show();
        }
        else if (lastWinCondition != GameState.WinCondition.None && winCondition == GameState.WinCondition.None)
        {
            matchManager.DestroyMatchScoreUI();
        }

        if (inMatchPingScreen != null && inMatchPingScreen.gameObject.activeSelf)
        {
            inMatchPingScreen.UpdateState(newGameState);
        }
    }

    public void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        switch (localCommand)
        {
            case MatchManager.LocalCommand.Tab:
                if (inMatchPingScreen != null)
                {
                    inMatchPingScreen.Toggle(matchManager.currentGameState);
                }
                break;
            // Left and right defend the bases on those sides, up asks for help at a gate and down
            // with the snail, as MatchManager shows them.
            case MatchManager.LocalCommand.LeftAlert:
                SendNonVerbalCommunication(matchManager, inputID, NonVerbalCommunication.Type.Alert, (int)NonVerbalCommunication.Alert.BlueBase);
                break;
            case MatchManager.LocalCommand.RightAlert:
                SendNonVerbalCommunication(matchManager, inputID, NonVerbalCommunication.Type.Alert, (int)NonVerbalCommunication.Alert.GoldBase);
                break;
            case MatchManager.LocalCommand.TopAlert:
                SendNonVerbalCommunication(matchManager, inputID, NonVerbalCommunication.Type.Alert, (int)NonVerbalCommunication.Alert.Gate);
                break;
            case MatchManager.LocalCommand.BottomAlert:
                SendNonVerbalCommunication(matchManager, inputID, NonVerbalCommunication.Type.Alert, (int)NonVerbalCommunication.Alert.Snail);
                break;
            // The four emote directions follow the order of the emotes.
            case MatchManager.LocalCommand.LeftEmote:
            case MatchManager.LocalCommand.RightEmote:
            case MatchManager.LocalCommand.TopEmote:
            case MatchManager.LocalCommand.BottomEmote:
                SendNonVerbalCommunication(matchManager, inputID, NonVerbalCommunication.Type.Emote, localCommand - MatchManager.LocalCommand.LeftEmote);
                break;
        }
    }

    private void SendNonVerbalCommunication(MatchManager matchManager, int inputID, NonVerbalCommunication.Type type, int value)
    {
        NonVerbalCommunicationCommand command = new NonVerbalCommunicationCommand();
        NonVerbalCommunication communication = new NonVerbalCommunication(type);
        communication.inputID = inputID;
        communication.actorNr = matchManager.currentClient.actorNr;
        communication.value = value;
        command.command = communication;
        matchManager.currentClient.SendCommand(command.Pack(), SendCommandFlags.Reliable);
    }

    public ControllerScheme GetControllerScheme()
    {
        return ControllerScheme.Game;
    }

    public void OnDestroy() { }
}
