/*
 * Shows one leaderboard row. SetData writes the rank, score, sanitized name, most-played role,
 * wins, losses and league icon, picks the role sprite, resets the row to its unselected look, and
 * wires the click that opens the player's profile. Select and deselect events go to the
 * ProfileView given to SetData, together with this row's button, so that view knows which row has
 * focus.
 */
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Profile = ProfileView;

public class LeaderboardData : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    [SerializeField] private DropShadowText rankNum;
    [SerializeField] private DropShadowText rankVal;
    [SerializeField] private DropShadowText playerName;
    [SerializeField] private DropShadowText mostPlayed;
    [SerializeField] private DropShadowText wins;
    [SerializeField] private DropShadowText losses;
    [SerializeField] private Image league;
    [SerializeField] private Image mostPlayedImage;
    [SerializeField] private Sprite warriorSprite;
    [SerializeField] private Sprite workerSprite;
    [SerializeField] private Sprite queenSprite;
    [SerializeField] private Sprite[] rankSprites;
    [SerializeField] private Button _button;

    private string userId;
    public Button button { get { return _button; } }
    /// <summary>
    /// Profile is an alias for ProfileView. OnSelect and OnDeselect do nothing until SetData sets
    /// this field.
    /// </summary>
    private Profile profile;

    public string playerNameString { get { return playerName.GetText(); } }

    public void SetData(Profile profile, string rankNumString, string rankValString, string playerNameString, string mostPlayedString, string winsString, string lossesString, int leagueVal, string userId)
    {
        this.profile = profile;
        this.userId = userId;
        rankNum.SetText(rankNumString);
        rankVal.SetText(rankValString);
        // Only the name is sanitized. The other strings are shown as given.
        playerName.SetText(GameManager.GMInstance.stringSanitizer.SanitizeString(playerNameString));
        mostPlayed.SetText(mostPlayedString);
        wins.SetText(winsString);
        losses.SetText(lossesString);
        // leagueVal indexes rankSprites directly, so it must lie from 0 to rankSprites.Length - 1.
        league.sprite = rankSprites[leagueVal];

        // Any role other than the three listed keeps the worker sprite. "Soldier" maps to the
        // warrior sprite.
        Sprite sprite = workerSprite;

        switch (mostPlayedString)
        {
            case "Soldier":
                sprite = warriorSprite;
                break;
            case "Worker":
                sprite = workerSprite;
                break;
            case "Queen":
                sprite = queenSprite;
                break;
        }

        mostPlayedImage.sprite = sprite;
        // Puts the row's ButtonUI into its unselected look after new data is written.
        GetComponent<ButtonUI>().OnDeselect(null);
        // The listener is removed before it is added, so calling SetData again on the same row
        // still makes one click open the profile once.
        button.onClick.RemoveListener(ShowProfile);
        button.onClick.AddListener(ShowProfile);
    }

    private void ShowProfile()
    {
        // Sets ProfileView's ToProfile animator flag, then opens the profile for the userId stored
        // by SetData.
        profile.animator.SetBool("ToProfile", true);
        UIManager.Instance.ShowProfile(userId);
    }

    public void OnSelect(BaseEventData data)
    {
        if(profile != null)
        {
            profile.ToggleLeaderboardsDataSelected(true, button);
        }
    }

    public void OnDeselect(BaseEventData data)
    {
        if(profile != null)
        {
            profile.ToggleLeaderboardsDataSelected(false, button);
        }
    }
}
