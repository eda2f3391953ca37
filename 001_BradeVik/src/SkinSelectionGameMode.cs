/*
 * Connects the skin-selection screen to the match game-mode interface. Start finds the
 * SkinSelectUI in the scene and creates an AvatarManager from the game manager's avatar cache.
 * After that, local input and incoming game states are forwarded to that UI, and OnDestroy
 * releases the avatar sprites. Start must run before the other calls, since they use the objects
 * it sets.
 */
using GameLogic;
using UnityEngine;

using MatchManagerLocalCommand = MatchManager.LocalCommand;
using BradeVik.KillerQueenX;
using GameLogic.ServerCommands;

public class SkinSelectionGameMode : IMatchGameMode {
    private GameManager gameManager;

    private AvatarManager avatarManager;
    private SkinSelectUI skinSelectUI;

    private void DEBUGSetup(MatchManager matchManager) {
        gameManager.SetClient(1);
        gameManager.SetClient(2);
        gameManager.SetClient(3);
        gameManager.SetClient(4);
        gameManager.SetClient(5);
        gameManager.SetClient(6);
        gameManager.SetClient(7);

        gameManager.SetClient(2);
    }

    public void Start(MatchManager matchManager) {
        gameManager = GameManager.GMInstance;

        avatarManager = new AvatarManager(gameManager.avatarCache);

        skinSelectUI = GameObject.Find("SkinSelection").GetComponent<SkinSelectUI>();
    }

    public ControllerScheme GetControllerScheme() {
        return ControllerScheme.UI;
    }

    /// <summary>
    /// Per-frame work happens in the UI, driven by received game states, so this body is empty.
    /// </summary>
    public void Update(float dT) { }

    public void ProcessLocalCommand(MatchManager matchManager, MatchManagerLocalCommand localCommand, int actorNr, int inputID) {
        skinSelectUI.ProcessLocalCommand(matchManager, localCommand, actorNr, inputID);
    }

    public void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState) {
        // Shows the first map of the pool on the loading overlay, which requires a non-empty
        // mapPool.
        LoadingOverlay.loadingImageOverlay= newGameState.mapPool[0];
        skinSelectUI.ReceiveGameState(gameManager, matchManager, newGameState, avatarManager);
    }

    public void OnDestroy() {
        avatarManager.DestroySprites();
    }
}
