/*
 * Runs the skin-select screen for both teams. It builds a blue and a gold SkinSelectionController
 * that share the same queen and runner elements, passes each incoming game state to both, and
 * drives the screen's intro, countdown and outro. The first ReceiveGameState call only asks the
 * profile cache for the state's players and marks the screen initialized; later calls also update
 * the countdown. The intro waits for a controller to initialize plus one real second, and the
 * outro starts once the scene begins loading after initialization.
 */
using System.Collections;
using GameLogic;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;
using UnityEngine;
using UnityEngine.UI;

public class SkinSelectUI : MonoBehaviour
{
    [SerializeField] private GameObject blueTeamContainer;
    [SerializeField] private GameObject goldTeamContainer;
    [SerializeField] private SkinSelectCharacterElement queenPlayerGameObject;
    [SerializeField] private SkinSelectCharacterElement runnerPlayerGameObject;
    [SerializeField] private DropShadowText matchStartsInText;
    [SerializeField] private DropShadowText matchStartsInTimer;
    [SerializeField] private Animator skinSelectionAnimator;
    [SerializeField] private Image overlay;

    private bool initialized = false;
    private bool playingOutro = false;

    private SkinSelectionController blueSkinSelection;
    private SkinSelectionController goldSkinSelection;

    void Start()
    {
        playingOutro = false;

        SetMatchStartsVisibility(false);
        blueSkinSelection = new SkinSelectionController(
            MatchManager.Instance,
            Team.Color.Blue,
            blueTeamContainer,
            queenPlayerGameObject,
            runnerPlayerGameObject,
            false);
        // Gold is Team.Color.Red, matching the rule in the character elements that Red means gold
        // art.
        goldSkinSelection = new SkinSelectionController(
            MatchManager.Instance,
            Team.Color.Red,
            goldTeamContainer,
            queenPlayerGameObject,
            runnerPlayerGameObject,
            true);

        StartCoroutine(YieldForIntro());
    }

    public void SetMatchStartsVisibility(bool visible)
    {
        matchStartsInText.gameObject.SetActive(visible);
        matchStartsInTimer.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Every command goes to both team controllers, and each decides whether it applies.
    /// </summary>
    public void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        blueSkinSelection.ProcessLocalCommand(matchManager, localCommand, actorNr, inputID);
        goldSkinSelection.ProcessLocalCommand(matchManager, localCommand, actorNr, inputID);
    }

    public void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState gameState, AvatarManager avatarManager)
    {
        // The countdown is not shown until the second game state, because the first one only
        // fetches profiles.
        if (initialized)
        {
            UpdateCountdown(gameState);
        }
        else
        {
            gameManager.profileCache.GetProfilesFromGameState(gameState);
            initialized = true;
        }

        blueSkinSelection.Update(gameManager, matchManager, gameState, avatarManager);
        goldSkinSelection.Update(gameManager, matchManager, gameState, avatarManager);
    }

    private IEnumerator YieldForIntro()
    {
        // Both loops use &&, so each exits as soon as either controller exists or is initialized,
        // not when both are.
        while (blueSkinSelection == null && goldSkinSelection == null)
        {
            yield return null;
        }
        while (!blueSkinSelection.initialized && !goldSkinSelection.initialized)
        {
            yield return null;
        }

        yield return new WaitForSecondsRealtime(1.0f);
        skinSelectionAnimator.SetTrigger("Intro");
        blueSkinSelection.IntroSkinSelectPlayerAnimators();
        goldSkinSelection.IntroSkinSelectPlayerAnimators();
    }

    private void UpdateCountdown(GameState gameState)
    {
        // A countdown of 0 hides the label and timer. Any other value shows them; for example, 3
        // displays "3".
        if (gameState.startGameCountdown == 0)
        {
            SetMatchStartsVisibility(false);
        }
        else
        {
            SetMatchStartsVisibility(true);
            matchStartsInTimer.SetText(gameState.startGameCountdown.ToString());
        }
    }

    IEnumerator PlayOutro()
    {
        playingOutro = true;
        // The background comes from the first map in the pool, so mapPool must not be empty.
        Level level = Level.GetLevelById(MatchManager.Instance.currentGameState.mapPool[0]);
        // overlay belt
        Sprite backgroundSprite = LevelUtility.GetColoredBackgroundImage(LevelUtility.Color.Purple, level, out BackgroundColorData backgroundColorData);
        // If no sprite is found, the overlay keeps its current sprite and the outro still plays
        // after 1.5 seconds.
        if (backgroundSprite != null)
        {
            overlay.sprite = backgroundSprite;
            backgroundColorData.PushValues(overlay);
        }
        yield return new WaitForSecondsRealtime(1.5f);
        skinSelectionAnimator.SetTrigger("Outro");
        blueSkinSelection.OutroSkinSelectPlayerAnimators();
        goldSkinSelection.OutroSkinSelectPlayerAnimators();
    }

    void Update()
    {
        // playingOutro is set when the coroutine starts, so the outro is launched only once per
        // load.
        if (GameManager.GMInstance.loadingScene && !playingOutro && initialized)
        {
            StartCoroutine(PlayOutro());
        }
    }
}
