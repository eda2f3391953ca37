/*
 * Each frame, reads the profile's remaining ranked timeout. Once that reaches zero or below, it
 * asks the menu manager to hide the timeout view; otherwise it shows the remaining time in whole
 * minutes.
 */
using UnityEngine;
using UnityEngine.UI;
using BradeVik.KillerQueenX;
using TMPro;

public class RankedTimeout : MonoBehaviour
{
	[SerializeField]
	private DropShadowText rankedTimeoutTimeRemaining;

	[SerializeField]
	private DropShadowText rankedTimeoutMinutes;

	[SerializeField]
	private UIMenuManager uiMenuManager;

	public GameLogic.Profile profile;

	public void Update()
	{
        float timeRemaining = profile.TimeReaminingInRankedTimeout();
        if (timeRemaining <= 0.0f)
        {
            // no longer in ranked timeout
            uiMenuManager.HideRankedTimeout();
        }
        else
        {
            // Rounds up so a partial minute still counts: 61 seconds shows 2, and 30 seconds shows
            // 1.
            int timeRemainingMinutes = Mathf.CeilToInt(timeRemaining / 60.0f);
            rankedTimeoutTimeRemaining.SetText(timeRemainingMinutes.ToString());
        }
	}
}
