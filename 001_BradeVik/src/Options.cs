/*
 * Runs a tabbed options screen. Start locks the main menu, builds the resolution list and selects
 * the first video control. Update switches tabs or closes the screen on input from every active
 * player. Every tab change goes through SetTabActive, which shows one content object and recolors
 * the tab labels by index, so the Tab enum order must match contentGameObjects and tabText.
 * Player-name, resolution and fullscreen choices are written to PlatformPlayerPrefs whenever their
 * properties are set, and are flushed in OnDestroy. While a control-remapping popup is open,
 * pollingForCustomInput stops Update from reacting to back and tab buttons.
 */
using BradeVik.KillerQueenX.Utility;
using BradeVik.KillerQueenX;
using Rewired;
using Rewired.Platforms;
using Rewired.UI;
using Rewired.UI.ControlMapper;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Options : MonoBehaviour
{
    #region Properties

    #region Public
    public CanvasGroup backButtonCanvasGroup;

    public CanvasGroup partyCanvasGroup;

    public UIView uiView;

    /// <summary>
    /// End equals the tab count (4). It bounds the loop in SetTabActive and the index check in
    /// Update, and is never shown as a tab.
    /// </summary>
    public enum Tab
    {
        Settings,
        Voice,
        Controls,
        Credits,
        End
    }

    public DropShadowText[] tabText;

    public GameObject[] contentGameObjects;

    public Color activeTabFontColor;

    public Color inactiveTabFontColor;

    public VoiceOptions voiceOptions;

    /// <summary>
    /// Each assignment writes 1 or 0 under "AlwaysShowPlayerNames" at once; the prefs reach storage
    /// only when OnDestroy calls Save.
    /// </summary>
    public bool alwaysShowPlayerNamesPreference
    {
        get { return _alwaysShowPlayerNamesPreference; }
        set
        {
            _alwaysShowPlayerNamesPreference = value;
            int val = value ? 1 : 0;
            PlatformPlayerPrefs.SetInt("AlwaysShowPlayerNames", val);
        }
    }

    /// <summary>
    /// Components are cast to int before storing, so a value of 1920.7 would be kept as 1920.
    /// </summary>
    public Vector2 resolution
    {
        get { return _resolution; }
        set
        {
            _resolution = value;

            PlatformPlayerPrefs.SetInt("ResolutionX", (int)value.x);
            PlatformPlayerPrefs.SetInt("ResolutionY", (int)value.y);
        }
    }

    public bool fullScreen
    {
        get { return _fullScreen; }
        set
        {
            _fullScreen = value;
            int val = value ? 1 : 0;
            PlatformPlayerPrefs.SetInt("Fullscreen", val);
        }
    }
    #endregion

    #region Private

    [SerializeField]
    private TMP_Dropdown resolutionDropdown = null;

    /// <summary>
    /// Filled from Screen.resolutions in SetResolutionDropdown. SetResolution indexes it with the
    /// dropdown value, so the array and the dropdown options must stay in the same order.
    /// </summary>
    private Resolution[] resolutions;

    [SerializeField]
    private GameObject fullScreenObj = null;

    [SerializeField]
    private GameObject resolutionObj = null;

    [SerializeField]
    private GameObject videoHeader = null;

    [SerializeField]
    private Toggle fullScreenToggle = null;

	private InputManager inputManager;

    private Tab activeTab;

	private CustomControlMapping customControlMapping;

	/// <summary>
	/// Set between the remapper's popup opened and closed events; while true, Update skips back and
	/// tab handling.
	/// </summary>
	private bool pollingForCustomInput = false;

	[SerializeField]
	private Selectable firstVideoSelectable = null;

    [SerializeField]
    private Selectable firstAudioSelectable = null;

    [SerializeField]
    private Selectable lastSelectable = null;

    /// <summary>
    /// Null until Start assigns it, so the Settings branch of SetTabActive checks it before
    /// selecting.
    /// </summary>
    private Selectable firstSelectable;

    private CanvasGroup navMenuCanvasGroup;

    [SerializeField]
    private CancelContainer cancelContainer;

    #region Credits

    [SerializeField]
    private Credits credits;

    #endregion

    #region Input Images
    [SerializeField]
    private Image navImageLeft;

    [SerializeField]
    private Image navImageRight;

    [SerializeField]
    private Image navInputImageLeft;

    [SerializeField]
    private Image navInputImageRight;
    #endregion

    #region PublicSettings
    public Toggle alwaysShowNamesToggle;
    #endregion

    private bool _alwaysShowPlayerNamesPreference;

    private Vector2 _resolution;

    private bool _fullScreen;
    #endregion
    #endregion

    #region MonoBehaviorFunctions

    private void Awake()
    {
        // player names
        int val = PlatformPlayerPrefs.GetInt("AlwaysShowPlayerNames", 1);
        // A missing key falls back to 1, so names are shown by default.
        alwaysShowPlayerNamesPreference = val == 1;
    }

    private void Start()
    {
        // Lock the main menu
        UIManager.Instance.ToggleMainMenuInteractable(false);

        if (GameManager.GMInstance.inputManager.ControllersConnected() > 0)
        {
            backButtonCanvasGroup.interactable = false;
        }

        inputManager = GameManager.GMInstance.inputManager;

        // Set content to Settings tab
        SetTabActive(Tab.Settings);

		// Index 2 is Tab.Controls. The two subscriptions made here are removed again in OnDestroy.
		customControlMapping = contentGameObjects[2].GetComponent<CustomControlMapping>();
		customControlMapping.rewiredControlMapper.PopupWindowOpenedEvent += CustomInputPollingStarted;
		customControlMapping.rewiredControlMapper.PopupWindowClosedEvent += CustomInputPollingEnded;

		// Make sure the settings elements can be seen
		resolutionObj.gameObject.SetActive(true);
        fullScreenObj.gameObject.SetActive(true);
        videoHeader.gameObject.SetActive(true);

        // Set the resolution dropdown menu for the settings content
        SetResolutionDropdown();

        // Set the fullscreen toggle to the correct value
        fullScreenToggle.isOn = Screen.fullScreen;

        firstSelectable = firstVideoSelectable;

        // Set down navigation of the last settings element to go to the first
        var navigation = lastSelectable.navigation;
        // Pressing down on the last video setting wraps to the first.
        navigation.selectOnDown = firstSelectable;
        lastSelectable.navigation = navigation;

        // Select the first setting element to highlight it
        firstSelectable.Select();

        // If voice chat is disabled, remove the greyout tab option
        if (!GameManager.GMInstance.cvars.voiceEnabled)
        {
            // GameObject.Find returns only active objects, so the tab shadow must be active in the
            // scene to be found here.
            GameObject tabContainer = GameObject.Find("VoiceChatShadow");
            tabContainer.gameObject.SetActive(false);
        }

        // Awake runs before Start, so the preference is already loaded when the toggle is synced.
        alwaysShowNamesToggle.isOn = alwaysShowPlayerNamesPreference;

        SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect));
    }

    private void OnDestroy()
	{
		// Lets teardown continue when the UI manager has already been destroyed, for example while
		// the scene unloads.
		if (UIManager.Instance != null)
		{
            UIManager.Instance.ToggleMainMenuInteractable(true);
		}
		customControlMapping.rewiredControlMapper.PopupWindowOpenedEvent -= CustomInputPollingStarted;
		customControlMapping.rewiredControlMapper.PopupWindowClosedEvent -= CustomInputPollingEnded;

		// Flushes the writes made through the preference properties.
		PlatformPlayerPrefs.Save();
	}

	private void CustomInputPollingStarted()
	{
		pollingForCustomInput = true;
	}

	private void CustomInputPollingEnded()
	{
		pollingForCustomInput = false;
	}
	#endregion

	#region VideoSet-up

	private void SetResolutionDropdown()
    {
        resolutions = Screen.resolutions;
        resolutionDropdown.ClearOptions();

        List<string> options = new List<string>();

        int currentResolutionIndex = 0;
        for (int i = 0; i < resolutions.Length; i++)
        {
            // Produces labels such as "1920 x 1080 60Hz".
            string option = resolutions[i].width + " x " + resolutions[i].height + " " + resolutions[i].refreshRate + "Hz";
            options.Add(option);

            // Only width and height are compared. When the current size is listed at several
            // refresh rates, the last one in the array is selected. With no match, index 0 stays
            // selected.
            if (resolutions[i].width == Screen.width && resolutions[i].height == Screen.height)
            {
                currentResolutionIndex = i;
            }
        }

        resolutionDropdown.AddOptions(options);
        resolutionDropdown.value = currentResolutionIndex;
        resolutionDropdown.RefreshShownValue();
    }

    /// <summary>
    /// Receives the dropdown index and keeps the current fullscreen mode. It records the size
    /// through the resolution property so the size is persisted.
    /// </summary>
    public void SetResolution(int index)
    {
        Resolution res = resolutions[index];
        Screen.SetResolution(res.width, res.height, Screen.fullScreen);

        resolution = new Vector2((float)res.width, (float)res.height);
    }

    public void SetFullScreen(bool isFullScreen)
    {
        Screen.fullScreen = isFullScreen;
        fullScreen = isFullScreen;
    }

	/// <summary>
	/// Saves Rewired user data, calls PopToFront on the UI manager and plays the escape sound.
	/// </summary>
	public void SaveAndClose()
	{
		ReInput.userDataStore.Save();
		UIManager.Instance.PopToFront();
		SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.simpleNotifyEscape));
	}

    #endregion

    #region Update and Navigation

    private void Update()
    {
        // toggle the controller/keyboard UI
        cancelContainer.ToggleInputType(ReInput.controllers.GetLastActiveControllerType());

        // The cancel prompt update above runs before this check, so it follows the last used
        // device even while input is blocked.
        if (!UIManager.Instance.CanInteract) return;

        ToggleTabs(ReInput.controllers.GetLastActiveControllerType());
        //if the rewired ui isn't open and a back button is pressed, close the page or page tab
        if (!pollingForCustomInput)
        {
            foreach (var mapping in GameManager.GMInstance.inputManager.ActivePlayers())
			{
                // Back is ignored while the resolution dropdown is expanded, so pressing it then
                // does not close the screen.
                if (inputManager.GetButtonDown(mapping, RewiredConsts.Action.UIBack) && !resolutionDropdown.IsExpanded)
				{
					SaveAndClose();
				}

				// -1 means this player's input changes no tab this frame.
				int newTab = -1;
                // Tab order is Settings, Voice, Controls, Credits. With voice disabled, a step
                // that lands on Voice moves one further in the same direction.
                var voiceEnabled = GameManager.GMInstance.cvars.voiceEnabled;
                // With voice disabled, pressing right on Settings (0) gives 1, which is bumped to
                // Controls (2). Pressing left on Controls gives 1, which is bumped to Settings
                // (0).
                if (inputManager.GetButtonDown(mapping, RewiredConsts.Action.PageTabRight))
                {
                    newTab = (int)activeTab + 1;
                    if (!voiceEnabled && newTab == (int)Tab.Voice) newTab++;
                }

                if (inputManager.GetButtonDown(mapping, RewiredConsts.Action.PageTabLeft))
                {
                    newTab = (int)activeTab - 1;
                    if (!voiceEnabled && newTab == (int)Tab.Voice) newTab--;
                }

                // Steps before Settings or after Credits are dropped, so the tabs do not wrap
                // around.
                if (newTab >= 0 && newTab < (int)Tab.End)
                {
                    SetTabActive(newTab);
                }
            }
        }
    }

    /// <summary>
    /// Activates only the content object at the given index and gives its label activeTabFontColor,
    /// while all others get the inactive color. It then prepares the chosen tab: Settings clears
    /// the slider highlights and reselects the first control, Voice focuses the voice options,
    /// Controls reloads the mappings and Credits resets.
    /// </summary>
    public void SetTabActive(int intActiveTab)
    {
        activeTab = (Tab)intActiveTab;
        for (int i = 0; i < (int)Tab.End; i++)
        {
            if (i == (int)activeTab)
            {
                contentGameObjects[i].SetActive(true);
                tabText[i].SetTopColor(activeTabFontColor);
            }
            else
            {
                contentGameObjects[i].SetActive(false);
                tabText[i].SetTopColor(inactiveTabFontColor);
            }
        }

        switch (activeTab)
        {
            case Tab.Settings:
                // The sliders are found by path only after the Settings content is activated
                // above, because Find ignores inactive objects.
                GameObject.Find("SFXVolume/SliderContainer/Slider").gameObject.GetComponent<ButtonUI>().OnDeselect();
                GameObject.Find("MusicVolume/SliderContainer/Slider").gameObject.GetComponent<ButtonUI>().OnDeselect();
                if (firstSelectable != null)
                {
                    firstSelectable.Select();
                }

                break;

            case Tab.Voice:
                voiceOptions.Focus();
                break;

            case Tab.Controls:
                // Start's first SetTabActive(Tab.Settings) call runs before customControlMapping
                // is assigned. Only this case uses the field, so that first call is unaffected.
                customControlMapping.Load();
                break;

            case Tab.Credits:
                credits.Reset();
                break;
        }
    }

    private void SetTabActive(Tab tab)
    {
        SetTabActive((int)tab);
    }

    /// <summary>
    /// For a joystick, the page arrows are shown at full scale, with the right one mirrored by a
    /// negative x scale, and the input images are hidden. For any other device, both arrows are
    /// scaled to zero.
    /// </summary>
    private void ToggleTabs(ControllerType type)
    {
        if (type == ControllerType.Joystick)
        {
            navImageLeft.transform.localScale = Vector3.one;
            navImageRight.transform.localScale = new Vector3(-1, 1, 1);

            navInputImageLeft.gameObject.SetActive(false);
            navInputImageRight.gameObject.SetActive(false);
        }
        else
        {
            navImageLeft.transform.localScale = Vector3.zero;
            navImageRight.transform.localScale = Vector3.zero;
        }
    }

    #endregion

    #region PublicSettings

    public void ShowPlayerNamesChanged(bool value)
    {
        alwaysShowPlayerNamesPreference = value;
    }

    #endregion

    #region CancelContainer
    public void IntroCancelContainer()
    {
        cancelContainer.PlayAnim("Intro");
    }

    public void OutroCancelContainer()
    {
        cancelContainer.PlayAnim("Outro");
    }
    #endregion
}
