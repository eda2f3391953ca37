using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The "Profile" screen UIManager pushes for a player: name, league and ranked record. While one
/// of its leaderboard rows is selected, the row is highlighted; back returns to the main menu, as
/// the Options page closes on it. UIManager and LeaderboardData name
/// it Profile, which elsewhere is the game's own GameLogic.Profile.
/// </summary>
public class ProfileView : UIView
{
    [HideInInspector]
    public GameLogic.Profile profile;

    [SerializeField]
    private DropShadowText nameText;
    [SerializeField]
    private DropShadowText recordText;
    [SerializeField]
    private Image leagueImage;
    [SerializeField]
    private RectTransform selectionHighlight;

    public Animator animator
    {
        get { return _animator; }
    }

    public override void UpdateUI()
    {
        nameText.SetText(profile.displayName);
        recordText.SetText(profile.rankedRecord.win + " - " + profile.rankedRecord.loss);
        leagueImage.sprite = LeagueSpriteUtility.GetSmallSpriteForLeague(profile.currentLeague);
        base.UpdateUI();
    }

    public override void HandleInput()
    {
        foreach (InputManager.PlayerMap player in GameManager.GMInstance.inputManager.ActivePlayers())
        {
            if (GameManager.GMInstance.inputManager.GetButtonDown(player, RewiredConsts.Action.UIBack))
            {
                uiManager.PopToFront();
                return;
            }
        }
    }

    public void ToggleLeaderboardsDataSelected(bool selected, Button button)
    {
        selectionHighlight.gameObject.SetActive(selected);
        if (selected)
        {
            selectionHighlight.position = button.transform.position;
        }
    }
}
