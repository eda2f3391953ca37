using System;
using System.IO;
using System.Text.Json;
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// The main menu's Options as a player works it with the keyboard: its tabs, a volume set and kept.
    /// </summary>
    public class OptionsTests
    {
        // The SFX level that the sound manager of the menu gave the mixer, in decibels.
        private static float SfxMixerLevel()
        {
            float level;
            Assert.True(UnityEngine.Object.FindObjectOfType<SoundManager>().GetComponent<AudioSource>().outputAudioMixerGroup.audioMixer.GetFloat(SoundManager.MIXER_SFX_VOLUME_KEY, out level));
            return level;
        }

        [Fact]
        public void OptionsOpensByKeysItsTabsSwitchAndAVolumeLoweredIsSavedByEscapeAndKeptAfterARestart()
        {
            string dataPath = Engine.PersistentDataPath;
            Engine.PersistentDataPath = Path.Combine(Path.GetTempPath(), "OptionsTests-" + Guid.NewGuid());
            // The player's saved SFX volume is the configuration's default.
            MiteVik.BumblePrefs.SetFloat(SoundManager.PLAYER_PREF_SFX_VOLUME_KEY, 0.8f);
            Host.Open(new string[0]);
            try
            {
                MenuTests.BootToMenu();
                foreach (string label in new[] { "Spectate", "Profile", "Options" })
                {
                    MenuTests.Tap(KeyCode.S, () => MenuTests.Selected() == label);
                }
                MenuTests.Tap(KeyCode.Return, () => MenuTests.Selected() == "resolutionDropdown" && UIManager.Instance.CanInteract);
                Options options = UnityEngine.Object.FindObjectOfType<Options>();

                // E and Q step through the tabs; the Controls tab shows the keyboard's bindings of each category.
                MenuTests.Tap(KeyCode.E, () => options.contentGameObjects[1].activeSelf && MenuTests.Selected() == "connectToVoiceToggle");
                MenuTests.Tap(KeyCode.E, () => options.contentGameObjects[2].activeSelf && !options.contentGameObjects[1].activeSelf);
                KeyboardMap_Control[] bindings = options.contentGameObjects[2].GetComponentsInChildren<KeyboardMap_Control>();
                Assert.Contains(bindings, c => c.actionText.GetText() == "Attack / Dash" && c.inputText.text == "J");
                Assert.Contains(bindings, c => c.actionText.GetText() == "Dive" && c.inputText.text == "L");
                MenuTests.Tap(KeyCode.Q, () => options.contentGameObjects[1].activeSelf);
                MenuTests.Tap(KeyCode.Q, () => options.contentGameObjects[0].activeSelf && MenuTests.Selected() == "resolutionDropdown");

                // Down to the SFX volume, the last setting, then A lowers it a step, on the mixer at once.
                for (int i = 0; i < 5; i++)
                {
                    GameObject before = EventSystem.current.currentSelectedGameObject;
                    MenuTests.Tap(KeyCode.S, () => EventSystem.current.currentSelectedGameObject != before);
                }
                VolumeControl volumes = options.GetComponent<VolumeControl>();
                Assert.Same(volumes.sfxVolumeSlider.gameObject, EventSystem.current.currentSelectedGameObject);
                MenuTests.Tap(KeyCode.A, () => volumes.sfxVolumeSlider.value < 0.75f);
                Assert.Equal(20f * Mathf.Log10(0.7f), SfxMixerLevel(), 3);

                // Escape saves and returns to the main menu; the volume is in the preferences' file.
                MenuTests.Tap(KeyCode.Escape, () => UIManager.Instance.OnMainMenu && MenuTests.Selected() == "Play" && options == null);
                JsonElement floats = JsonDocument.Parse(File.ReadAllText(Path.Combine(Engine.PersistentDataPath, "PlayerPrefs.json"))).RootElement.GetProperty("floats");
                Assert.Equal(0.7f, floats.GetProperty(SoundManager.PLAYER_PREF_SFX_VOLUME_KEY).GetSingle(), 3);

                // The next boot gives the mixer the volume set.
                Engine.Shutdown();
                Host.Open(new string[0]);
                MenuTests.BootToMenu();
                Assert.Equal(20f * Mathf.Log10(0.7f), SfxMixerLevel(), 3);
            }
            finally
            {
                Engine.Shutdown();
                Directory.Delete(Engine.PersistentDataPath, true);
                Engine.PersistentDataPath = dataPath;
            }
        }
    }
}
