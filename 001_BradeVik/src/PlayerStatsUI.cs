using GameLogic;
using GameLogic.Stats;
using BradeVik.KillerQueenX.Utility;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One player's card on the post-match screen: name, berries, kills, snail distance and deaths,
/// and, in ranked matches, the league. The card also follows the player's seat after the match:
/// it can be marked ready, dropped, or taken over by a player who joins in that seat.
/// </summary>
public class PlayerStatsUI : MonoBehaviour
{
    public Animator animator;

    public DropShadowText nameText;
    public DropShadowText berriesText;
    public DropShadowText killsText;
    public DropShadowText snailText;
    public DropShadowText deathsText;
    public Image berriesIcon;
    public Image killsIcon;
    public Image snailIcon;
    public Image deathsIcon;
    public Image leagueImage;

    [HideInInspector]
    public int actorNr;
    [HideInInspector]
    public int inputID;
    [HideInInspector]
    public string playerId;
    [HideInInspector]
    public Team.Color teamColor;
    [HideInInspector]
    public bool dropped;

    [HideInInspector]
    public int berriesCount;
    [HideInInspector]
    public int killsCount;
    [HideInInspector]
    public float snailCount;
    [HideInInspector]
    public int deathsCount;

    public void Init(GameState gameState, PlayerMatchStats stats, Profile profile, Team winningTeam, bool isRanked = false)
    {
        actorNr = stats.actorNr;
        inputID = stats.inputID;
        playerId = stats.playerId;
        teamColor = stats.team;
        dropped = stats.dropped;

        berriesCount = stats.berries;
        killsCount = stats.kills;
        snailCount = stats.snail;
        deathsCount = stats.deaths;

        nameText.SetText(stats.nickname);
        berriesText.SetText(berriesCount.ToString());
        killsText.SetText(killsCount.ToString());
        snailText.SetText(UnityEngine.Mathf.CeilToInt(snailCount).ToString());
        deathsText.SetText(deathsCount.ToString());

        leagueImage.gameObject.SetActive(isRanked && profile != null);
        if (isRanked && profile != null)
        {
            leagueImage.sprite = LeagueSpriteUtility.GetSmallSpriteForLeague(profile.currentLeague);
        }

        animator.SetBool("Winner", stats.team == winningTeam.color);
    }

    public void Dance()
    {
        animator.SetTrigger("Dance");
    }

    public void MarkReady(bool wantsRematch)
    {
        animator.SetBool("Ready", true);
        animator.SetBool("WantsRematch", wantsRematch);
    }

    public void MarkDropped()
    {
        dropped = true;
        animator.SetTrigger("Drop");
    }

    /// <summary>
    /// A bot's card makes way for the dropped players' cards.
    /// </summary>
    public void YieldToDropped()
    {
        animator.SetTrigger("Yield");
    }

    /// <summary>
    /// A player who joined in a dropped player's seat takes over the card.
    /// </summary>
    public void MarkBackfilled(GameLogic.Player player)
    {
        actorNr = player.actorNr;
        inputID = player.inputID;
        playerId = player.playerId;
        dropped = false;
        nameText.SetText(player.displayNickname);
        animator.SetTrigger("Backfill");
    }
}
