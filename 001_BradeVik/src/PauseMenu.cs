/*
 * Shows and hides an in-match pause overlay by fading its CanvasGroup with unscaled time. Show
 * records the match type, activates the object and picks the input-tip map for the last device
 * used by input slot 0. When voice is enabled, Show also rebuilds one teammate entry per matching
 * voice channel member and links the entries into controller navigation between the last volume
 * slider and the mute and exit buttons. Hide saves volumes and fades out, after which the object
 * is deactivated. ExitMatchClicked shows a quit alert for ranked matches and otherwise raises
 * OnExitMatchClicked.
 */
using GameLogic;
using GameSparks.Core;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Extensions = GameLogic.Utility.Extensions.Extensions;

public class PauseMenu : MonoBehaviour
{
    public VolumeControl volumeControl;

    public GameObject teamMemberPrefab;
    public GameObject teamMembersContainer;
    public GameObject chatVolumeContainer;
    public Selectable lastVolumeSlider;
    public Selectable sfxVolumeSlider;
    public Button exitMatchButton;
    public Toggle muteSelfToggle;
    public Image muteIcon;
    public Sprite mutedSprite;
    public Sprite notMutedSprite;

    private CanvasGroup canvasGroup;

    public delegate void OnExitMatchClickedEvent();
    /// <summary>
    /// Raised by ExitMatch after volumes are saved and the exit button is disabled.
    /// </summary>
    public event OnExitMatchClickedEvent OnExitMatchClicked;

    public ControllerMap tipSwitchPro;
    public ControllerMap tipSwitchJoycon;
    public ControllerMap tipSwitchHandheld;
    public ControllerMap tipXbox;
    public ControllerMap tipPS4;
	public ControllerMap tipGeneric;
	public KeyboardMap tipKeyboard;

	/// <summary>
	/// Length of a full fade between alpha 0 and 1, in unscaled seconds.
	/// </summary>
	private const float FadeDurationSeconds = 0.2f;

    private GameManager gameManager;

    private AvatarManager avatarManager;
    
    [HideInInspector]
    public bool inFade;

    /// <summary>
    /// Set from the game state in Show and checked in ExitMatchClicked; it is None until the first
    /// Show.
    /// </summary>
    private MatchType matchType;
   	
    [SerializeField]
    private RankedMatchQuitAlert rankedMatchQuitAlert = null;

	private void Awake()
	{
        matchType = MatchType.None;
        canvasGroup = GetComponent<CanvasGroup>();

        gameObject.SetActive(false);
        gameManager = GameManager.GMInstance;
        // The sprites this creates are released through DestroySprites in OnDestroy.
        avatarManager = new AvatarManager(gameManager.avatarCache);
	}
	
	// Enables the pause menu and sets up volume sliders for first input
    public void Show(Game game)
	{
        matchType = game.gameState.matchType;
        // These two steps run before the demo early return, so they happen even when the menu
        // stays hidden.
        rankedMatchQuitAlert.ResetTriggers();

        if (Game.gameConfiguration.gameParams.switchDemo) return;

        if (inFade)
		{
			// The string must match the coroutine method name exactly for the stop to work.
			// Stopping the fade-out keeps it from deactivating the object after this Show.
			StopCoroutine("FadeOutCoroutine");
			inFade = false;
		}

		Debug.developerConsoleVisible = true;

        gameObject.SetActive(true);

        SetControllerMap();

        var gm = GameManager.GMInstance;

		if (gm.cvars.voiceEnabled)
		{
            var voiceChatManager = GameManager.GMInstance.voiceChatManager;

			muteSelfToggle.isOn = voiceChatManager.muteSelfPreference;
			UpdateMuteIcon();

			// Clean up any old entries from last game
			for (var i = 0; i < teamMembersContainer.transform.childCount; i++)
			{
				// Destroy is deferred to the end of the frame, so childCount and the child indices
				// stay stable during this loop.
				Destroy(teamMembersContainer.transform.GetChild(i).gameObject);
			}

            var tcvs = voiceChatManager.currentChannelVoiceSettings;

			var firstOne = true;
			// Entries are rebuilt only when volumeControl has children and the channel lists at
			// least one member. Otherwise the existing navigation links are left unchanged.
			if (volumeControl.transform.childCount > 0 && tcvs.Count > 0)
            {
				Selectable lastEntry = null;

                for (var j = 0; j < tcvs.Count; j++)
				{
                    VoiceChatManager.PlayerVoiceSettings tcv = tcvs[j];
					GameLogic.Player playerObj = null;

					// Takes the first player whose id starts with the member's voice id, whose
					// input slot is 0 and who belongs to another client. The local client and
					// players on other input slots therefore get no entry.
					for (var k = 0; k < gm.currentClient.gameLogic.gameState.playerCount; k++)
					{
                        var player = gm.currentClient.gameLogic.gameState.players[k];
                        if (!Extensions.IsNullOrWhitespace(player.playerId) && player.playerId.StartsWith(tcv.vivoxId) && player.inputID == 0 && player.actorNr != gm.currentClient.actorNr)
                        {
							playerObj = player;
							break;
						}
					}

					if (playerObj != null)
					{
						var obj = Instantiate(teamMemberPrefab, teamMembersContainer.transform);
                        var teamMember = obj.GetComponent<PauseMenuTeamMember>();
                        teamMember.Init(gameManager.profileCache, avatarManager, playerObj, tcv.vivoxId, tcv.muted);

                        // build navigation links
                        var sel = obj.GetComponent<Selectable>();
                        var navigation = sel.navigation;
                        navigation.selectOnUp = lastVolumeSlider;
                        navigation.selectOnDown = muteSelfToggle;

                        if (lastEntry != null)
						{
                            // complete the left chain
                            var lastEntryNav = lastEntry.navigation;
                            lastEntryNav.selectOnRight = sel;
                            lastEntry.navigation = lastEntryNav;

                            navigation.selectOnLeft = lastEntry;
						}

                        sel.navigation = navigation;

						// The first entry created becomes the target of down from the last volume
						// slider.
						if (firstOne)
						{
                            var lastVolNav = lastVolumeSlider.navigation;
                            lastVolNav.selectOnDown = sel;
                            lastVolumeSlider.navigation = lastVolNav;
							firstOne = false;
						}

						lastEntry = sel;
                    }
				}

				if (lastEntry != null)
				{
                    // set up bottom navigation links
                    var exitNav = exitMatchButton.navigation;
                    // Up from both bottom buttons lands on the last entry created.
                    exitNav.selectOnUp = lastEntry;
					exitMatchButton.navigation = exitNav;

                    var muteNav = muteSelfToggle.navigation;
                    muteNav.selectOnUp = lastEntry;
					muteSelfToggle.navigation = muteNav;
				}
				else
				{
					// No teammate matched: the links to the entries destroyed above go back to the
					// slider and the buttons below it.
					var lastVolNav = lastVolumeSlider.navigation;
					lastVolNav.selectOnDown = muteSelfToggle;
					lastVolumeSlider.navigation = lastVolNav;

					var exitNav = exitMatchButton.navigation;
					exitNav.selectOnUp = lastVolumeSlider;
					exitMatchButton.navigation = exitNav;

					var muteNav = muteSelfToggle.navigation;
					muteNav.selectOnUp = lastVolumeSlider;
					muteSelfToggle.navigation = muteNav;
				}
			}
		}
		else
		{
			// With voice off, the mute toggle's parent and the chat volume group are hidden, and
			// the SFX slider and the exit button are linked directly to each other.
			muteSelfToggle.transform.parent.gameObject.SetActive(false);
            chatVolumeContainer.SetActive(false);

			var sfxVolNav = sfxVolumeSlider.navigation;
            sfxVolNav.selectOnDown = exitMatchButton;
			sfxVolumeSlider.navigation = sfxVolNav;

			var exitNav = exitMatchButton.navigation;
            exitNav.selectOnUp = sfxVolumeSlider;
			exitMatchButton.navigation = exitNav;
		}

        FadeIn();
	}

	// Disables the pause menu
	public void Hide()
	{
        // Does nothing when already inactive, so repeated calls do not restart the fade-out.
        if(gameObject.activeSelf)
		{
			if (inFade)
			{
				// The string must match the method name, spelling included, for a running fade-in
				// to be stopped.
				StopCoroutine("FadeInCouroutine");
				inFade = false;
			}

			Debug.developerConsoleVisible = false;

            volumeControl.SaveVolumes();

            FadeOut();
        }
    }

    /// <summary>
    /// Hides every tip map, then shows one chosen from the last active controller of input id 0.
    /// For a joystick, the choice follows the type of that player's first joystick, and
    /// unrecognized types use the generic map. Any other device, or no active controller, shows the
    /// keyboard map. SetInputs then fills the chosen map from that player.
    /// </summary>
    private void SetControllerMap()
    {
        LayoutMap currentMap = null;
        tipSwitchPro.gameObject.SetActive(false);
        tipSwitchJoycon.gameObject.SetActive(false);
        tipSwitchHandheld.gameObject.SetActive(false);
        tipXbox.gameObject.SetActive(false);
        tipKeyboard.gameObject.SetActive(false);
        tipPS4.gameObject.SetActive(false);
        tipGeneric.gameObject.SetActive(false);

        var inputManager = GameManager.GMInstance.inputManager;
        var player = inputManager.GetRewiredPlayerByInputId(0);
        var controller = player.controllers.GetLastActiveController();
        if (controller != null && controller.type == ControllerType.Joystick)
        {
            switch (inputManager.CheckSupportedController(player.controllers.Joysticks[0]))
            {
                case InputManager.SupportedControllerTypes.SwitchPro:
                    currentMap = tipSwitchPro;
                    break;
                case InputManager.SupportedControllerTypes.JoyConL:
                case InputManager.SupportedControllerTypes.JoyConR:
                case InputManager.SupportedControllerTypes.JoyConDual:
                    currentMap = tipSwitchJoycon;
                    break;
                case InputManager.SupportedControllerTypes.SwitchConsole:
                    currentMap = tipSwitchHandheld;
                    break;
                case InputManager.SupportedControllerTypes.Xbox360:
                case InputManager.SupportedControllerTypes.XboxOne:
                    currentMap = tipXbox;
                    break;
                case InputManager.SupportedControllerTypes.DualShock4:
                    currentMap = tipPS4;
                    break;
				case InputManager.SupportedControllerTypes.Generic:
				default:
				    currentMap = tipGeneric;
					break;
            }
        }

        if (currentMap == null)
        {
            currentMap = tipKeyboard;
        }

        if (currentMap != null)
        {
            currentMap.gameObject.SetActive(true);
            currentMap.SetInputs(player);
        }
    }

    /// <summary>
    /// Stores the toggle value as the voice chat manager's mute preference and refreshes the icon.
    /// </summary>
    public void OnMuteSelfChanged(bool muted)
    {
        GameManager.GMInstance.voiceChatManager.muteSelfPreference = muted;
        UpdateMuteIcon();
    }

    private void UpdateMuteIcon()
    {
        if (muteSelfToggle.isOn)
        {
            muteIcon.sprite = mutedSprite;
        }
        else
        {
            muteIcon.sprite = notMutedSprite;
        }
    }

    public void ExitMatchClicked()
    {
        SoundManager.EndLevelSequence();

        // The level sound sequence is ended before this branch, so it also ends when the ranked
        // alert is shown.
        if (matchType == MatchType.Ranked)
        {
            rankedMatchQuitAlert.Show();
            return;
        }

        ExitMatch();
    }

    public void ExitMatch()
    {
        gameManager.ClearNextLevelSprites();
        volumeControl.SaveVolumes();
        // With the button disabled, a second press cannot raise the event again.
        exitMatchButton.enabled = false;
        OnExitMatchClicked();
    }

    #region Fades
    private void FadeIn()
    {
        StartCoroutine("FadeInCouroutine");
    }

    private IEnumerator FadeInCouroutine()
    {
        // Input stays blocked until the fade-in completes. The master volume slider is then
        // selected both directly and through the EventSystem.
        canvasGroup.interactable = false;
        canvasGroup.blocksRaycasts = false;
        yield return Fade(0f, 1f, FadeDurationSeconds);
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;

        volumeControl.masterVolumeSlider.Select();
        EventSystem.current.SetSelectedGameObject(volumeControl.masterVolumeSlider.gameObject);
    }

    private void FadeOut()
    {
        StartCoroutine("FadeOutCoroutine");
    }

    private IEnumerator FadeOutCoroutine()
    {
        yield return Fade(1f, 0f, FadeDurationSeconds);
        // Selection is cleared before deactivating, so no hidden control stays selected.
        EventSystem.current.SetSelectedGameObject(null);
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Moves alpha toward end by the elapsed fraction of duration each frame and clamps it to 0..1,
    /// so the loop stops exactly when the clamp reaches end. At 60 fps, a 0.0167 s frame over 0.2 s
    /// adds about 0.083 per frame, or about 12 frames. Unscaled time keeps the fade running when
    /// Time.timeScale is 0.
    /// </summary>
    private IEnumerator Fade(float start, float end, float duration)
    {
        inFade = true;
        canvasGroup.alpha = start;
        var step = UnityEngine.Mathf.Sign(end - start);
        while (canvasGroup.alpha != end)
        {
            var a = canvasGroup.alpha + step * (Time.unscaledDeltaTime / duration);
            a = GameLogic.Mathf.Clamp(a, 0f, 1f);
            canvasGroup.alpha = a;
            yield return null;
        }
        inFade = false;
    }
    #endregion

    private void OnDestroy()
    {
        // Releases the avatar sprites loaded for the teammate entries.
        avatarManager.DestroySprites();
    }
}
