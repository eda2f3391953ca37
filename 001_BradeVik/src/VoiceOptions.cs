/*
 * Backs the voice settings panel. Toggle handlers write preferences into the game manager's voice
 * chat manager, and Focus copies those preferences back into the controls. UpdateUIControls
 * enables the connect toggle only when the platform reports voice as available, and forces it off
 * otherwise. The push-to-talk, volume and overlay controls follow the connect toggle's state, and
 * colors are reapplied on each refresh so disabled controls look dimmed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BradeVik.KillerQueenX;

public class VoiceOptions : MonoBehaviour
{
    #region FIELDS
    public TextMeshProUGUI connectToVoiceText;
    public TextMeshProUGUI pushToTalkText;
    public TextMeshProUGUI chatVolumeText;
    public TextMeshProUGUI inGameOverlayText;
    public Toggle connectToVoiceToggle;
    public Toggle pushToTalkToggle;
    public Toggle inGameOverlayToggle;
    public Slider chatVolumeSlider;
    public Color disabledColor;
    public Color enabledColor;
    public Color enabledToggleColor;
    public Image chatVolumeFillImage;
    #endregion

    #region PROPERTIES
    /// <summary>
    /// Resolved through the game manager on every access rather than stored.
    /// </summary>
    private VoiceChatManager voiceChatManager
    {
        get
        {
            return GameManager.GMInstance.voiceChatManager;
        }
    }
    #endregion

    #region OPTIONS_METHODS
    public void ConnectToChatChanged(bool value)
    {
        voiceChatManager.connectToVoicePreference = value;
        // Only the connect preference affects other controls, so only this handler refreshes them.
        UpdateUIControls();
    }

    public void PushToTalkChanged(bool value)
    {
        voiceChatManager.pushToTalkPreference = value;
    }

    public void InGameOverlayChanged(bool value)
    {
        voiceChatManager.inGameOverlayPreference = value;
    }
    #endregion

    #region PUBLIC_METHODS
    public void Focus()
    {
        connectToVoiceToggle.isOn = voiceChatManager.connectToVoicePreference;
        pushToTalkToggle.isOn = voiceChatManager.pushToTalkPreference;
        inGameOverlayToggle.isOn = voiceChatManager.inGameOverlayPreference;
        UpdateUIControls();

        // Clears highlight state on these controls before focus is chosen below.
        pushToTalkToggle.OnDeselect(null);
        chatVolumeSlider.OnDeselect(null);

        // UpdateUIControls has just set this flag, so the connect toggle gets focus only when
        // voice is available.
        if (connectToVoiceToggle.enabled)
        {
            connectToVoiceToggle.Select();
        }
        else
        {
            connectToVoiceToggle.OnDeselect(null);
        }    
    }
    #endregion

    #region PRIVATE_METHODS
    private void UpdateUIControls()
    {
        if (GameManager.GMInstance.platformClient.voiceAccess == VoiceAccess.Available)
        {
            connectToVoiceToggle.enabled = true;
        }
        else
        {
            // The toggle is turned off before it is disabled, so the dependent controls below end
            // up disabled too.
            connectToVoiceToggle.isOn = false;
            connectToVoiceToggle.enabled = false;
        }

        SetToggleStyle(connectToVoiceToggle, connectToVoiceText);

        // These controls follow the toggle's value after the availability check, not the stored
        // preference.
        pushToTalkToggle.enabled = connectToVoiceToggle.isOn;
        chatVolumeSlider.enabled = connectToVoiceToggle.isOn;
        inGameOverlayToggle.enabled = connectToVoiceToggle.isOn;

        SetToggleStyle(pushToTalkToggle, pushToTalkText);
        SetToggleStyle(inGameOverlayToggle, inGameOverlayText);

        if (chatVolumeSlider.enabled)
        {
            chatVolumeText.color = enabledColor;
            chatVolumeFillImage.color = enabledColor;
        }
        else
        {
            chatVolumeText.color = disabledColor;
            chatVolumeFillImage.color = disabledColor;
        }
    }

    private void SetToggleStyle(Toggle toggle, TextMeshProUGUI text)
    {
        if (toggle.enabled)
        {
            // The checkmark graphic gets its own enabled color, while the target graphic and label
            // share enabledColor.
            toggle.graphic.color = enabledToggleColor;
            toggle.targetGraphic.color = enabledColor;
            text.color = enabledColor;
        }
        else
        {
            toggle.graphic.color = disabledColor;
            toggle.targetGraphic.color = disabledColor;
            text.color = disabledColor;
        }
    }
    #endregion
}
