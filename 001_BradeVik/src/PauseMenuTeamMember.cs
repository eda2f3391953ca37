/*
 * Shows one teammate in the pause menu with a name, an avatar and a mute button, and sends mute
 * changes to the voice chat manager under the stored voice id. Init must run first, because
 * SetMuteStatus uses the id it stores.
 */
using GameSparks.Core;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PauseMenuTeamMember : MonoBehaviour
{
    [SerializeField]
    private Animator hexAnimator = null;

    public Sprite muteSprite;
    public Sprite unmuteSprite;

    public Image verbalStatusImage;
    public Image playerImage;
    public TextMeshProUGUI verbalStatsText;
    public DropShadowText nameText;

	public Color unmuteTextColor;

    private bool muted;

    private string vivoxId;

    /// <summary>
    /// CheckHasImage is passed as the avatar callback and is also called at once, so the hex
    /// animator matches the sprite both now and after a later load.
    /// </summary>
    public void Init(ProfileCache profileCache, AvatarManager avatarManager, GameLogic.Player player, string vivoxId,
        bool muted)
    {
        nameText.SetText(player.displayNickname);
        this.vivoxId = vivoxId;

        var gm = GameManager.GMInstance;
        var client = gm.platformClient;

        var profile = profileCache.GetProfileFromCache(vivoxId);
        if(profile != null)
        {
            avatarManager.GetAvatar(profile, playerImage, CheckHasImage);
        }

        SetMuteStatus(muted);
        CheckHasImage();
    }

    /// <summary>
    /// Muted shows the unmute sprite at full alpha with an "Unmute" label in unmuteTextColor.
    /// Unmuted shows the mute sprite at 0.8 alpha with a white "Mute" label. Every call, including
    /// the one from Init, sends the state to the voice chat manager.
    /// </summary>
    public void SetMuteStatus(bool muted)
    {
        this.muted = muted;
        Color c = Color.white;

        if (this.muted)
        {
            verbalStatusImage.sprite = unmuteSprite;
            c.a = 1;
            verbalStatusImage.color = c;

            verbalStatsText.text = "Unmute";

            verbalStatsText.color = unmuteTextColor;
        }
        else
        {
            verbalStatusImage.sprite = muteSprite;
            c.a = .8f;
            verbalStatusImage.color = c;

            verbalStatsText.text = "Mute";

            verbalStatsText.color = Color.white;
        }

        GameManager.GMInstance.voiceChatManager.SetMutedStatus(vivoxId, this.muted);
    }

    public void ToggleMute()
    {
        SetMuteStatus(!muted);
    }

    public void CheckHasImage()
    {
        if(hexAnimator != null)
            hexAnimator.SetBool("HasProfile", playerImage.sprite != null);
    }
}
