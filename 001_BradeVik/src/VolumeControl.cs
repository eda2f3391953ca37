/*
 * Drives a settings panel of four volume sliders. On Awake it loads the saved master, SFX and
 * music levels from player prefs, using game configuration values as defaults, and maps the voice
 * chat volume onto a ten-step slider. The Adjust methods send slider changes to SoundManager or to
 * the voice chat manager. SaveVolumes hands all three mixer levels to SoundManager, with flush set
 * only on destroy.
 */
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.UI;

public class VolumeControl : MonoBehaviour
{
    public Slider masterVolumeSlider;
    public Slider musicVolumeSlider;
    public Slider sfxVolumeSlider;
    public Slider chatVolumeSlider;

    private int totalChatVolumeRange = 50;
    private int totalChatSliderSteps = 10;
    int chatStepIncrement;

    private VoiceChatManager voiceChatManager { get { return GameManager.GMInstance.voiceChatManager; } }

    private void Awake()
    {

        float masterVol = PlatformPlayerPrefs.GetFloat(SoundManager.PLAYER_PREF_MASTER_VOLUME_KEY, GameLogic.Game.gameConfiguration.defaultSFXAudioVolume);
        float sfxVol = PlatformPlayerPrefs.GetFloat(SoundManager.PLAYER_PREF_SFX_VOLUME_KEY, GameLogic.Game.gameConfiguration.defaultSFXSFXAudioVolume);
        float musicVol = PlatformPlayerPrefs.GetFloat(SoundManager.PLAYER_PREF_MUSIC_VOLUME_KEY, GameLogic.Game.gameConfiguration.defaultSFXMusicAudioVolume);

        masterVolumeSlider.value = masterVol;
        sfxVolumeSlider.value = sfxVol;
        musicVolumeSlider.value = musicVol;

        // 50 / 10 gives 5 chat volume units per slider step.
        chatStepIncrement = totalChatVolumeRange / totalChatSliderSteps;
        chatVolumeSlider.minValue = 0;
        chatVolumeSlider.maxValue = totalChatSliderSteps;
        SetChatSlider();
        SaveVolumes(false);
    }

    void SetChatSlider()
    {
        // Shifts the chat volume up by 30, so -30 maps to slider 0. For example, volume -5 gives
        // 25, and 25 / 50 * 10 = 5 on the slider.
        int voiceChatVolume = voiceChatManager.volume - -30;

        float value = ((float)voiceChatVolume / totalChatVolumeRange) * totalChatSliderSteps;
        chatVolumeSlider.value = value;
    }

    public void AdjustVolumeMaster(float sliderVal)
    {
        SoundManager.AdjustVolume(SoundManager.MIXER_MASTER_VOLUME_KEY, sliderVal);
    }

    public void AdjustVolumeSFX(float sliderVal)
    {
        SoundManager.AdjustVolume(SoundManager.MIXER_SFX_VOLUME_KEY, sliderVal);
    }

    public void AdjustVolumeMusic(float sliderVal)
    {
        SoundManager.AdjustVolume(SoundManager.MIXER_MUSIC_VOLUME_KEY, sliderVal);
    }

    public void AdjustChatVolume(float sliderVal)
    {
        // The cast truncates the slider value before multiplying, so 3.7 becomes 3 * 5 = 15 and
        // volume -15. Slider 10 gives volume 20.
        int increment = (int)sliderVal * chatStepIncrement;
        int adjustedVolume = -30 + increment;
        voiceChatManager.volume = adjustedVolume;
    }

    public void SaveVolumes(bool flush = false)
    {
        SoundManager.AdjustVolume(masterVolumeSlider.value, sfxVolumeSlider.value, musicVolumeSlider.value, flush);
    }

    void OnDestroy()
    {
        // Passes true as flush, unlike the call in Awake.
        SaveVolumes(true);
    }
}
