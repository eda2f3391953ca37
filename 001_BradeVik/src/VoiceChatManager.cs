/*
 * Voice preferences live in PlatformPlayerPrefs under fixed "voice." keys, and each getter
 * supplies a default, so nothing is stored until a setter runs. Every channel call is an empty
 * method, ConnectedToTeamChat always returns false, and VoiceEnabled just reports the enabled
 * field, which starts false. Nothing in the class raises its two events or adds to
 * currentChannelVoiceSettings; SetMutedStatus only edits entries already in that list.
 */
using System.Collections.Generic;
using BradeVik.KillerQueenX;

/// <summary>
/// Party and team voice chat. The voice service (Vivox) is not part of this build, so voice is
/// unavailable: no channel is ever joined and the member list stays empty, while the player's voice
/// preferences are still kept. Initialize reports VoiceSetupComplete so loading goes on.
/// </summary>
public class VoiceChatManager
{
    public class PlayerVoiceSettings
    {
        public string vivoxId;
        public bool muted;
    }

    public delegate void VoiceSessionMemberSpeaking(string vivoxId, bool speaking);
    public delegate void VoiceSessionMemberLeft(PlayerVoiceSettings voiceSettings);

    /// <summary>
    /// Empty handlers as initial values let the events be raised without a null check.
    /// </summary>
    public event VoiceSessionMemberSpeaking OnVoiceSessionMemberSpeaking = (vivoxId, speaking) => { };
    public event VoiceSessionMemberLeft OnVoiceSessionMemberLeft = (voiceSettings) => { };

    /// <summary>
    /// Public, so other code can set it; this class never does.
    /// </summary>
    public bool enabled = false;
    public List<PlayerVoiceSettings> currentChannelVoiceSettings = new List<PlayerVoiceSettings>();

    private const string ConnectToVoiceKey = "voice.connectToVoice";
    private const string PushToTalkKey = "voice.pushToTalk";
    private const string InGameOverlayKey = "voice.inGameOverlay";
    private const string MuteSelfKey = "voice.muteSelf";
    private const string VolumeKey = "voice.volume";

    public bool connectToVoicePreference
    {
        // When never saved, connecting and the overlay default to on, while push-to-talk and
        // self-mute default to off.
        get { return PlatformPlayerPrefs.GetBool(ConnectToVoiceKey, true); }
        set { PlatformPlayerPrefs.SetBool(ConnectToVoiceKey, value); }
    }

    public bool pushToTalkPreference
    {
        get { return PlatformPlayerPrefs.GetBool(PushToTalkKey, false); }
        set { PlatformPlayerPrefs.SetBool(PushToTalkKey, value); }
    }

    public bool inGameOverlayPreference
    {
        get { return PlatformPlayerPrefs.GetBool(InGameOverlayKey, true); }
        set { PlatformPlayerPrefs.SetBool(InGameOverlayKey, value); }
    }

    public bool muteSelfPreference
    {
        get { return PlatformPlayerPrefs.GetBool(MuteSelfKey, false); }
        set { PlatformPlayerPrefs.SetBool(MuteSelfKey, value); }
    }

    /// <summary>
    /// Voice volume from -30 to 20, 0 by default.
    /// </summary>
    public int volume
    {
        get { return PlatformPlayerPrefs.GetInt(VolumeKey, 0); }
        // Stores any int; the range in the summary is not checked here.
        set { PlatformPlayerPrefs.SetInt(VolumeKey, value); }
    }

    public void Initialize()
    {
        GameManager.GMInstance.loadingEventManager.SendEvent(LoadingEventManager.LoadEvent.VoiceSetupComplete);
    }

    public bool VoiceEnabled()
    {
        return enabled;
    }

    public bool ConnectedToTeamChat()
    {
        return false;
    }

    public void ConnectToPartyVoiceChannel(Party party)
    {
    }

    public void ConnectToTeamVoiceChannel(string channelName)
    {
    }

    public void DisconnectFromPartyVoiceChannel()
    {
    }

    public void SetMutedStatus(string vivoxId, bool muted)
    {
        // Changes every entry with a matching vivoxId, so duplicate entries all update; an unknown
        // id or an empty list changes nothing.
        foreach (PlayerVoiceSettings voiceSettings in currentChannelVoiceSettings)
        {
            if (voiceSettings.vivoxId == vivoxId)
            {
                voiceSettings.muted = muted;
            }
        }
    }
}
