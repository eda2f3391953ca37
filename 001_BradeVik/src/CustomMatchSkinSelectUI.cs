/*
 * Start builds one SkinSelectionController per team over the same queen and runner elements: blue
 * gets false as the last argument, and red, the gold side, gets true. Every later call fans out to
 * both controllers, blue first. UpdateState requests profiles for the first game state it sees and
 * then updates both, ProcessLocalCommand forwards each command to both, and PlayIntros and
 * PlayOutros fire the animator trigger alongside each controller's player animations. UpdateState,
 * ProcessLocalCommand and PlayOutros need Start to have run, since they use the controllers
 * without a null check.
 */
using System.Collections;
using GameLogic;
using UnityEngine;

/// <summary>
/// The skin selection inside the custom match lobby: one selection per team, driven by the game
/// states CustomMatchUI hands on, as SkinSelectUI does for its own scene.
/// </summary>
public class CustomMatchSkinSelectUI : MonoBehaviour
{
    [SerializeField]
    private GameObject blueTeamContainer;
    [SerializeField]
    private GameObject goldTeamContainer;
    [SerializeField]
    private SkinSelectCharacterElement queenPlayerGameObject;
    [SerializeField]
    private SkinSelectCharacterElement runnerPlayerGameObject;
    [SerializeField]
    private Animator animator;

    /// <summary>
    /// Set once and never cleared, so only the first game state triggers the profile request.
    /// </summary>
    private bool initialized = false;
    private SkinSelectionController blueSkinSelection;
    private SkinSelectionController goldSkinSelection;

    void Start()
    {
        blueSkinSelection = new SkinSelectionController(MatchManager.Instance, Team.Color.Blue, blueTeamContainer, queenPlayerGameObject, runnerPlayerGameObject, false);
        goldSkinSelection = new SkinSelectionController(MatchManager.Instance, Team.Color.Red, goldTeamContainer, queenPlayerGameObject, runnerPlayerGameObject, true);
    }

    /// <summary>
    /// Plays once either team's players have been placed by a game state.
    /// </summary>
    public IEnumerator PlayIntros()
    {
        // Checking only blueSkinSelection for null is enough because Start assigns both
        // controllers in one call; each yield of null waits one frame before checking again.
        while (blueSkinSelection == null || (!blueSkinSelection.initialized && !goldSkinSelection.initialized))
        {
            yield return null;
        }
        animator.SetTrigger("Intro");
        blueSkinSelection.IntroSkinSelectPlayerAnimators();
        goldSkinSelection.IntroSkinSelectPlayerAnimators();
    }

    public void PlayOutros()
    {
        animator.SetTrigger("Outro");
        blueSkinSelection.OutroSkinSelectPlayerAnimators();
        goldSkinSelection.OutroSkinSelectPlayerAnimators();
    }

    public void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        blueSkinSelection.ProcessLocalCommand(matchManager, localCommand, actorNr, inputID);
        goldSkinSelection.ProcessLocalCommand(matchManager, localCommand, actorNr, inputID);
    }

    public void UpdateState(GameManager gameManager, MatchManager matchManager, GameState gameState, AvatarManager avatarManager)
    {
        if (!initialized)
        {
            gameManager.profileCache.GetProfilesFromGameState(gameState);
            initialized = true;
        }
        blueSkinSelection.Update(gameManager, matchManager, gameState, avatarManager);
        goldSkinSelection.Update(gameManager, matchManager, gameState, avatarManager);
    }
}
