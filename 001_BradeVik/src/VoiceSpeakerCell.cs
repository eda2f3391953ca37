/*
 * Represents one entry in the in-game voice overlay, tied to a voice id. It recolors itself when
 * the voice chat manager reports that id speaking, and it shows the player's avatar. InitCell must
 * run first, because it stores the manager and subscribes to the speaking event; OnDestroy
 * unsubscribes from that stored manager. Avatar requests go through the avatar manager, guarded by
 * a flag so repeated calls don't overlap, and the animator's HasProfile flag tracks whether a
 * sprite is set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameLogic;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;

public class VoiceSpeakerCell : MonoBehaviour
{
    #region FIELDS
    public string vivoxId;
    public Color activeHexFrameColor;
    public Color activeNameColor;
    public Color activePlayerHexColor;
    public Color activeBaseOverlayColor;
    public Color inactiveHexFrameColor;
    public Color inactiveNameColor;
    public Color inactivePlayerHexColor;
    public Color inactiveBaseOverlayColor;
    public TextMeshProUGUI nameText;
    public Image hexFrameImage;
    public Image playerHexImage;
    public Image nameBackgroundImage;
    
    private VoiceSpeakerOverlay voiceSpeakerOverlay;
    private VoiceChatManager voiceChatManager;
    [SerializeField] private Animator hexAnimator;
    /// <summary>
    /// Set from the avatar request until its callback runs, which blocks duplicate requests.
    /// </summary>
    private bool avatarFetchInProgress;
    #endregion

    #region PUBLIC_METHODS
    public void InitCell(Player player, VoiceChatManager.PlayerVoiceSettings voiceSettings, VoiceChatManager voiceChatManager)
    {
        vivoxId = voiceSettings.vivoxId;
        this.voiceChatManager = voiceChatManager;
        // Every cell receives every speaking event and filters by id in UpdateSpeakingEvent.
        this.voiceChatManager.OnVoiceSessionMemberSpeaking += UpdateSpeakingEvent;

        nameText.text = player.displayNickname;
        
        // The cell starts in the not-speaking colors until an event reports speech.
        UpdateSpeaking(false);
        CheckHasImage();
    }

    public void UpdatePlayerAvatar(AvatarManager avatarManager, ProfileCache profileCache)
    {
        if (!avatarFetchInProgress)
        {
            // The profile is looked up by voice id. A missing profile leaves the flag clear, so a
            // later call retries.
            Profile profile = profileCache.GetProfileFromCache(vivoxId);

            if (profile != null)
            {
                avatarFetchInProgress = true;

                avatarManager.GetAvatar(profile, playerHexImage, () =>
                {
                    // The callback runs after the sprite is assigned, so CheckHasImage sees it.
                    avatarFetchInProgress = false;
                    CheckHasImage();
                });
            }
        }
    }
    #endregion

    #region PRIVATE_METHODS
    private void OnDestroy()
    {
        voiceChatManager.OnVoiceSessionMemberSpeaking -= UpdateSpeakingEvent;
        voiceChatManager = null;
        voiceSpeakerOverlay = null;
    }

    private void UpdateSpeakingEvent(string vivoxId, bool speaking)
    {
        if (this.vivoxId == vivoxId)
        {
            UpdateSpeaking(speaking);
        }
    }

    private void UpdateSpeaking(bool speaking)
    {
        if (speaking)
        {
            nameText.color = activeNameColor;
            nameBackgroundImage.color = activeBaseOverlayColor;
            hexFrameImage.color = activeHexFrameColor;
            playerHexImage.color = activePlayerHexColor;
        }
        else
        {
            nameText.color = inactiveNameColor;
            nameBackgroundImage.color = inactiveBaseOverlayColor;
            hexFrameImage.color = inactiveHexFrameColor;
            playerHexImage.color = inactivePlayerHexColor;
        }
    }
    
    public void CheckHasImage()
    {
        if (hexAnimator != null)
        {
            // Cells without an animator skip this step.
            hexAnimator.SetBool("HasProfile", playerHexImage.sprite != null);
        }
    }
    #endregion
}
