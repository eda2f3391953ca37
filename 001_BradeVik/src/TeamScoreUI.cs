using System.Collections;
using System.Collections.Generic;
using GameLogic;
using GameLogic.Stats;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The post-match screen's frame: both teams' scores, the rematch, shuffle and ready choices with
/// their vote counts, and the rank-up sequence of a ranked match. Commands stay blocked until
/// animationsComplete.
/// </summary>
public class TeamScoreUI : MonoBehaviour
{
    public CancelContainer cancelContainer;

    public RectTransform rematchOptions;
    public RectTransform readyOptions;
    public Button rematchSelectableController;
    public Button rematchSelectableKeyboard;
    public Button shuffleSelectableController;
    public Button shuffleSelectableKeyboard;
    public Button readySelectableController;
    public Button readySelectableKeyboard;

    [SerializeField]
    private Animator animator;
    [SerializeField]
    private DropShadowText blueScoreText;
    [SerializeField]
    private DropShadowText goldScoreText;
    [SerializeField]
    private DropShadowText rematchCountText;
    [SerializeField]
    private DropShadowText shuffleCountText;
    [SerializeField]
    private GameObject notPartyLeader;
    [SerializeField]
    private float rankUpTime = 1f;

    [HideInInspector]
    public bool inited;
    [HideInInspector]
    public bool animationsComplete;
    [HideInInspector]
    public bool outroPlaying;

    private int _playerCountAtStart = -1;
    private int _rematchScore = -1;
    private int _shuffleScore = -1;

    private bool ready;
    private bool wantsRematch;
    private bool wantsShuffle;

    /// <summary>
    /// Players present when the post match began, the total the votes are counted against.
    /// </summary>
    public int playerCountAtStart
    {
        get { return _playerCountAtStart; }
        set { _playerCountAtStart = value; UpdateVotes(); }
    }

    public int rematchScore
    {
        get { return _rematchScore; }
        set { _rematchScore = value; UpdateVotes(); }
    }

    public int shuffleScore
    {
        get { return _shuffleScore; }
        set { _shuffleScore = value; UpdateVotes(); }
    }

    /// <summary>
    /// A count below zero has not arrived from the server yet and is not shown.
    /// </summary>
    private void UpdateVotes()
    {
        if (_rematchScore >= 0 && _playerCountAtStart >= 0)
        {
            rematchCountText.SetText(_rematchScore + "/" + _playerCountAtStart);
        }
        if (_shuffleScore >= 0 && _playerCountAtStart >= 0)
        {
            shuffleCountText.SetText(_shuffleScore + "/" + _playerCountAtStart);
        }
    }

    public void Init(GameState gameState, Tracker stats, Profile localProfile, PostMatchGameMode postMatchGameMode)
    {
        inited = true;
        animationsComplete = true;
        animator.SetTrigger("Intro");
    }

    public void UpdateScore(Tracker stats)
    {
        blueScoreText.SetText(stats.blueTeamScore.ToString());
        goldScoreText.SetText(stats.redTeamScore.ToString());
    }

    public void SetPlayerTeam(Team.Color team)
    {
        animator.SetBool("BlueTeam", team == Team.Color.Blue);
    }

    /// <summary>
    /// Each card plays its rank change in turn; commands wait until the last has played.
    /// </summary>
    public void PlayRankUpSequence(List<PlayerStatsUI> playerStats)
    {
        animationsComplete = false;
        StartCoroutine(RankUpSequence(playerStats));
    }

    private IEnumerator RankUpSequence(List<PlayerStatsUI> playerStats)
    {
        foreach (PlayerStatsUI stats in playerStats)
        {
            stats.animator.SetTrigger("RankUp");
            yield return new WaitForSecondsRealtime(rankUpTime);
        }
        animationsComplete = true;
    }

    public void ToggleReady()
    {
        ready = !ready;
        animator.SetBool("Ready", ready);
    }

    public void ToggleWantsRematch()
    {
        wantsRematch = !wantsRematch;
        animator.SetBool("WantsRematch", wantsRematch);
    }

    public void ToggleWantsShuffle()
    {
        wantsShuffle = !wantsShuffle;
        animator.SetBool("WantsShuffle", wantsShuffle);
    }

    /// <summary>
    /// Only the party leader chooses; the others see that they wait for the leader.
    /// </summary>
    public void ToggleNotPartyLeader()
    {
        notPartyLeader.SetActive(!notPartyLeader.activeSelf);
    }

    /// <summary>
    /// Shows the choices for the device the leader used last, and selects the first of them (the
    /// rematch, or the ready of a custom match) for the device's buttons to press.
    /// </summary>
    public void UpdateControllerType(Rewired.Player player, Controller controller)
    {
        bool mouse = controller == null || controller.type == ControllerType.Keyboard || controller.type == ControllerType.Mouse;
        rematchSelectableKeyboard.gameObject.SetActive(mouse);
        shuffleSelectableKeyboard.gameObject.SetActive(mouse);
        readySelectableKeyboard.gameObject.SetActive(mouse);
        rematchSelectableController.gameObject.SetActive(!mouse);
        shuffleSelectableController.gameObject.SetActive(!mouse);
        readySelectableController.gameObject.SetActive(!mouse);
        cancelContainer.ToggleInputType(controller != null ? controller.type : ControllerType.Keyboard);
        if (rematchOptions.gameObject.activeSelf)
        {
            (mouse ? rematchSelectableKeyboard : rematchSelectableController).Select();
        }
        else if (readyOptions.gameObject.activeSelf)
        {
            (mouse ? readySelectableKeyboard : readySelectableController).Select();
        }
    }

    public void Outro()
    {
        outroPlaying = true;
        animator.SetTrigger("Outro");
    }
}
