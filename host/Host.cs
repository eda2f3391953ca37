// The host program: it plays the engine's part for the client (001) on the engine stand-in (stubs/UnityEngine),
// as the editor plays the scene that is open. It opens LaunchLogic, or the scene its command line names first,
// with GameManager in it; builds each scene the game loads, and the blank prefabs the code reaches into, from the
// tables below; and runs frames of 1/60 s until the game quits or --frames N have run (without a limit, in real
// time). Its command line is the process's own, which GameManager.ParseCommandLine reads; --level N is the
// direct launch level the editor keeps in PlayerPrefs for a start in TiledScene. GameManager's usePlatformClient
// cvar is set as the scenes' Inspector sets it: on for the game's own start (SteamClient), off in the PostMatch
// scene and, with --test-accounts, for the testers' client (TestClient, whose accounts are TestData.json's, else
// TestData.json.sample's, in the working directory; --account-name picks one). Keys typed on the console reach
// the game as keyboard taps. Scene loads and the match's progress and end are printed through the game's logger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BradeVik.KillerQueenX;
using GameLogic;
using Rewired.Integration.UnityUI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Logger = BradeVik.KillerQueenX.Utility.Logger;

public static class Host
{
	public const float FrameTime = 1f / 60f;

	// A part is a path and the script it gets (or null). The path's "/" steps are children, made when missing;
	// its "." steps are serialized fields of the components there ("*": every serialized reference), each set when
	// empty to a blank of the field's type (a child named after the field, a blank prefab for a field named *Prefab
	// or that the prefabs table names, a blank asset for an asset); a field step ending in "=" is set to the object's
	// own component of its type instead, and one ending in "=a/b" to the component (or the object) at that path below
	// the object; a field of a plain type (a bool, a number) ending in "=value" is set to the value the data give it
	// (".m_IsOn=true"); a number after a list is its element (an array grows to hold it, the elements up to it that are
	// empty get blanks named after the list, or, with "=a/b", the one at that path). A list left blank is empty. A
	// path ending in "#Tag" tags the object it reaches, one ending in "!" leaves it inactive. A ".." step is the parent.
	private static readonly (string, Type)[] matchScene =
	{
		("Canvas/Container/Content", null),
		("Canvas/Container/Overlay", null),
		("MatchManager", typeof(MatchManager)),
		("MatchManager.runnerPrefab", null),
		("MatchManager.warriorPrefab", null),
		("MatchManager.queenPrefab", null),
		("MatchManager.rankedWarningForReconnectAlertPrefab.bodyText.*", null),
		// The pause menu's and the post match's buttons answer keys; the exit from the pause menu stops the level's sounds.
		("EventSystem", typeof(EventSystem)),
		("EventSystem", typeof(RewiredStandaloneInputModule)),
		("SoundManager", typeof(AudioSource)),
		("SoundManager", typeof(SoundManager)),
		("SoundManager.outputAudioMixerGroup", null),
		// The players' views, with the bubble that plays their alerts and emotes; the list that Tab shows.
		("MatchManager.runnerPrefab", typeof(PlayerVisuals)),
		("MatchManager.runnerPrefab.emote.animator=", null),
		("MatchManager.warriorPrefab", typeof(PlayerVisuals)),
		("MatchManager.warriorPrefab.emote.animator=", null),
		("MatchManager.queenPrefab", typeof(PlayerVisuals)),
		("MatchManager.queenPrefab.emote.animator=", null),
		("MatchManager.inMatchPingScreen.pingText", null),
	};

	// The custom lobby's seats, by the CustomMatchUI field that holds them: four a team (the queen's first), eight unassigned.
	private static readonly (string, int)[] lobbySeats = { ("blueSlots", 4), ("goldSlots", 4), ("unselectedSlots", 8) };

	// The marker of a snail, gate or base view that flashes on an alert.
	private static readonly (string, Type)[] alertMarker = { ("Alert", typeof(Alert)), ("Alert.animator=", null) };

	// A character slot of the skin selection, which the scene's SkinSelectUI holds as a prefab; its animator controllers
	// are indexed by skin (the last is 4).
	private static readonly (string, Type)[] skinSelectElement =
	{
		("", typeof(SkinSelectCharacterElement)), ("", typeof(Animator)), (".*", null), (".nameText.*", null), (".controller", typeof(ControllerUI)), (".controller.*", null),
		(".blueControllers.4", null), (".goldControllers.4", null), (".arrowsContainer/RightArrow", typeof(Image)), (".arrowsContainer/LeftArrow", typeof(Image)),
	};

	// The three choices of a role select layout, under the container at the path, as RoleSelectionControl finds them.
	private static IEnumerable<(string, Type)> RoleChoices(string container)
	{
		return new[] { "Worker", "Either", "Queen" }.Select(role => container + "/" + role).SelectMany(role => new (string, Type)[]
		{
			(role, typeof(Role)), (role, typeof(Animator)), (role, typeof(Button)), (role + "/Selected/Icon/Highlight", typeof(Image)),
			(role + "/Selected/NameControllerContainer/Controller", typeof(ControllerUI)), (role + "/Selected/NameControllerContainer/Controller.*", null),
			(role + "/Selected/NameControllerContainer/Name", null), (role + "/Unselected", null), (role + "/Spotlight", null),
		}).Append((container, typeof(CanvasGroup)));
	}

	// The objects the code looks up in each scene, by name or as a singleton, with the scripts it names there.
	private static readonly Dictionary<string, (string, Type)[]> scenes = new Dictionary<string, (string, Type)[]>
	{
		{ GameManager.SceneNameLaunchLogic, new (string, Type)[]
		{
			("LoadingBar", typeof(LoadingBarScript)),
			("LoadingBar.sliderBar", null),
			("LoadingBar.minorText", null),
			("GameSparksCustomInitializer", typeof(GameSparksCustomInitializer)),
		} },
		{ GameManager.SceneNameMainMenu, new (string, Type)[]
		{
			("EventSystem", typeof(EventSystem)),
			("EventSystem", typeof(RewiredStandaloneInputModule)),
			("SoundManager", typeof(AudioSource)),
			("SoundManager", typeof(SoundManager)),
			("SoundManager.outputAudioMixerGroup", null),
			("UIManager", typeof(UIManager)),
			("UIManager.*", null),
			("UIManager.overlayUI.*", null),
			("UIManager.controllerPanel.*", null),
			("UIManager.controllerPanel.partyControls", typeof(CanvasGroup)),
			("UIManager.controllerPanel.keyboardPartyControls.*", null),
			("UIManager.controllerPanel.controllerPartyControls.*", null),
			("UIManager.controllerPanel.newsTicker.*", null),
			("UIManager.controllerPanel.partyWidget.*", null),
			("UIManager.controllerPanel.partyWidget.newsTicker.*", null),
			("UIManager.controllerPanel.partyWidget.hexIcons.0", typeof(Button)),
			("UIManager.controllerPanel.partyWidget.hexIcons.1", typeof(Button)),
			("UIManager.controllerPanel.partyWidget.hexIcons.2", typeof(Button)),
			("UIManager.controllerPanel.partyWidget.alertViewPrefab", typeof(AlertUI)),
			("UIManager.controllerPanel.partyWidget.alertViewPrefab.*", null),
			("UIManager.controllerPanel.partyWidget.alertViewPrefab.cancelButtonPrefab", typeof(Button)),
			("UIManager.controllerPanel.partyWidget.alertViewPrefab.cancelButtonPrefab", typeof(DropShadowText)),
		} },
		{ GameManager.SceneNameLoading, new (string, Type)[]
		{
			("LoadingOverlay", typeof(LoadingOverlay)),
			("LoadingOverlay.postMatchOverlay", null),
			("LoadingOverlay.nextLevelBG", null),
		} },
		{ GameManager.SceneNameTiledScene, matchScene.Append(("Main Camera", typeof(Camera))).ToArray() },
		{ GameManager.SceneNamePostMatch, matchScene.Concat(new (string, Type)[]
		{
			("PostMatch", typeof(TeamScoreUI)),
			("PostMatch.*", null),
			("PostMatch.cancelContainer.*", null),
			("PostMatch/BlueTeam", null),
			("PostMatch/GoldTeam", null),
			("PostMatch/RankedTeam", null),
			("PostMatch/WinnerText", typeof(DropShadowText)),
			("PostMatch/NextGameInText", typeof(DropShadowText)),
			("PostMatch/NextGameInCountdownText", typeof(DropShadowText)),
		}).ToArray() },
		{ GameManager.SceneNameRoleSelect, matchScene },
		// The lobby's seats (four a team, eight unassigned) are its buttons; its friends list opens on demand; its settings
		// button, below the start button, opens the map select, whose map toggle is on, as the lobby's maps start in the pool.
		{ GameManager.SceneNameCustomMatch, matchScene.Concat(new (string, Type)[]
		{
			("EventSystem", typeof(EventSystem)), ("EventSystem", typeof(RewiredStandaloneInputModule)), ("CustomMatch", typeof(CustomMatchUI)), ("CustomMatch._friendsList!", null),
			("CustomMatch.*", null), ("CustomMatch.cancelContainer.*", null), ("CustomMatch.optionsInputContainer.*", null), ("CustomMatch.skinSelectUI.*", null),
			("CustomMatch.startButton", typeof(Button)), ("CustomMatch.settingsButton", typeof(Button)), ("CustomMatch._options.botButton", typeof(DropShadowText)), ("CustomMatch._options.playerButton", typeof(DropShadowText)),
			("CustomMatch._mapSelect.mapToggles.0", null), ("CustomMatch._mapSelect.mapToggles.0.m_IsOn=true", null),
		}).Concat(lobbySeats.SelectMany(column => Enumerable.Range(0, column.Item2).Select(i => "CustomMatch." + column.Item1 + "." + i))
			.SelectMany(slot => new (string, Type)[] { (slot, typeof(ButtonUI)), (slot + ".button=", null), (slot + ".*", null) })).ToArray() },
		{ GameManager.SceneNameSkinSelect, matchScene.Concat(new (string, Type)[]
		{
			("SkinSelection", typeof(SkinSelectUI)),
			("SkinSelection.*", null),
		}).ToArray() },
		// One button per tutorial level (the configuration has one), each with the Animator that plays its completion; the
		// selection is a screen (UIView) whose start selects its first button.
		{ GameManager.SceneNameTutorial, new (string, Type)[]
		{
			("EventSystem", typeof(EventSystem)),
			("EventSystem", typeof(RewiredStandaloneInputModule)),
			("TutorialSelection", typeof(TutorialSelection)),
			("TutorialSelection", typeof(UIView)),
			("TutorialSelection.levelButtons.0#FirstSelectable", typeof(Animator)),
		} },
	};

	// The parts of blank prefabs, by the path they are loaded by, that the code reaches into at once.
	private static readonly Dictionary<string, (string, Type)[]> prefabs = new Dictionary<string, (string, Type)[]>
	{
		{ "Assets/Prefabs/UI/NavMenu.prefab", new (string, Type)[] { ("", typeof(UIMenuManager)), ("", typeof(CanvasGroup)), (".animator=", null), (".*", null) }
			.Concat(Enumerable.Range(1, 5).SelectMany(i => new (string, Type)[] { ("Buttons/Btn_" + i, typeof(Button)), ("Buttons/Btn_" + i, typeof(DropShadowText)), ("Buttons/Btn_" + i + ".*", null) }))
			.Append(("Buttons/Btn_1#FirstSelectable", null)).Append((".rankedTimeoutNotice.uiMenuManager=..", null)).Append((".rankedTimeoutNotice.*", null)).ToArray() },
		{ "Assets/Tiled2Unity/Prefabs/TestScene.prefab", new (string, Type)[] { ("ThreeWaysToWinHive", null), ("Controller", null) } },
		// The controller diagram of a tutorial level, with one child per role.
		{ "Assets/Prefabs/Tutorial/Controller.prefab", new (string, Type)[] { ("", typeof(TutorialControllerPlacement)), ("Runner", null), ("Warrior", null), ("Queen", null) } },
		{ "Assets/Prefabs/UI/PostMatchPoints.prefab", new (string, Type)[]
		{
			("", typeof(MatchScoreUI)), ("", typeof(Animator)), (".*", null), (".baseSnapshot", typeof(Animator)), (".baseSnapshot.*", null),
			(".goldScore/1", typeof(Image)), (".goldScore/2", typeof(Image)), (".goldScore/3", typeof(Image)),
			(".blueScore/1", typeof(Image)), (".blueScore/2", typeof(Image)), (".blueScore/3", typeof(Image)),
			(".snapShotPrefabs.thatsAmore", typeof(BasicSnapshot)), (".snapShotPrefabs.thatsAmore.*", null),
			(".snapShotPrefabs.familyPortrait", typeof(FamilyPortrait)), (".snapShotPrefabs.familyPortrait.*", null),
			(".snapShotPrefabs.nonStopSnail", typeof(BasicSnapshot)), (".snapShotPrefabs.nonStopSnail.*", null),
			(".snapShotPrefabs.hesOnFire", typeof(BasicSnapshot)), (".snapShotPrefabs.hesOnFire.*", null),
			(".snapShotPrefabs.headShot", typeof(BasicSnapshot)), (".snapShotPrefabs.headShot.*", null),
			(".snapShotPrefabs.hatTrick", typeof(BasicSnapshot)), (".snapShotPrefabs.hatTrick.*", null),
		} },
		{ "queenPlayerGameObject", skinSelectElement },
		{ "runnerPlayerGameObject", skinSelectElement },
		{ "Assets/Prefabs/UI/GenericPrompt.prefab", new (string, Type)[]
		{
			("", typeof(GenericPopupPrompt)), ("", typeof(UIView)), (".titleText.*", null), (".bodyText.*", null),
			(".confirmButton#FirstSelectable", typeof(DropShadowText)), (".cancelButton", typeof(DropShadowText)),
		} },
		{ "alertPrefab", new (string, Type)[]
		{
			("", typeof(AlertUI)), (".titleText.*", null), (".bodyText.*", null), (".buttonContainer", null),
			(".cancelButtonPrefab", typeof(Button)), (".cancelButtonPrefab", typeof(DropShadowText)),
		} },
		// With the keyboard, its cancel is a button; FindMatchUI's animator is the screen's.
		{ "Assets/Prefabs/UI/FindMatch.prefab", new (string, Type)[]
		{
			("", typeof(UIView)), ("", typeof(FindMatchUI)), (".animator=", null), (".*", null), (".statusText.*", null), (".cancelContainer.*", null), (".cancelContainer.mouseContainer/Cancel#FirstSelectable", typeof(Button)),
		} },
		// The single layout, and a row for each of up to four party members.
		{ "Assets/Prefabs/UI/RoleSelect.prefab", new (string, Type)[] { ("", typeof(UIView)), ("", typeof(RoleSelectUI)) }.Concat(RoleChoices(".roles"))
			.Concat(Enumerable.Range(0, 4).Select(i => ".partyRows/" + i).SelectMany(row => RoleChoices(row + "/Roles").Concat(new (string, Type)[]
			{
				(row, typeof(Animator)), (row + "/Spotlight", typeof(Image)), (row + "/Name/Shadow", typeof(TextMeshProUGUI)), (row + "/Name/Shadow/Top", typeof(TextMeshProUGUI)),
			}))).ToArray() },
		// UIManager's ranked reconnect alert, an alert with two buttons.
		{ "reconnectAlertPrefab", new (string, Type)[]
		{
			("", typeof(ReconnectAlert)), ("", typeof(AlertUI)), (".alertUI=", null), (".*", null), (".titleText.*", null), (".bodyText.*", null),
			(".buttonContainer/Reconnect", typeof(Button)), (".buttonContainer/Dismiss", typeof(Button)),
		} },
		// Its buttons one above another; the first is selected when it first shows, and stays selected after Resume.
		{ "Assets/Prefabs/UI/SpectatePause.prefab", new (string, Type)[]
		{
			("", typeof(Spectate_PauseMenu)), ("", typeof(UIView)), ("Resume#FirstSelectable", typeof(Button)), ("NextMatch", typeof(Button)), ("Quit", typeof(Button)),
		} },
		{ "Assets/Prefabs/UI/PostMatch/PlayerStats.prefab", new (string, Type)[] { ("", typeof(PlayerStatsUI)), (".*", null) } },
		{ "Assets/Prefabs/UI/Notification.prefab", new (string, Type)[] { ("", typeof(Notification)), (".*", null) } },
		{ "Assets/Prefabs/UI/Profile.prefab", new (string, Type)[] { ("", typeof(ProfileView)), (".*", null) } },
		// The friends list: in its layout, the online friends' toggle above their cells, then the offline friends'; beside it
		// the submenu of the friend pressed, hidden until then, its options Invite and Remove (for a friend online) and Profile.
		{ "Assets/Prefabs/UI/FriendsList.prefab", new (string, Type)[]
		{
			("", typeof(FriendsList)), (".scrollRect=List", typeof(VerticalLayoutGroup)), (".onlineButton=List/OnlineToggle", typeof(ButtonUI)), (".onlineLayoutGroup=List/Online", null),
			(".offlineButton=List/OfflineToggle", typeof(ButtonUI)), (".offlineLayoutGroup=List/Offline", null), (".submenu=Submenu!", null), (".*", null), (".nameText.*", null),
			("List/OnlineToggle._toggle=", null), ("List/OnlineToggle.friendsList=../..", null), ("List/OnlineToggle.content=../Online", null), ("List/OnlineToggle.*", null),
			("List/OfflineToggle._toggle=", null), ("List/OfflineToggle.friendsList=../..", null), ("List/OfflineToggle.content=../Offline", null), ("List/OfflineToggle.*", null),
			("Submenu.friendsList=..", null), ("Submenu.inviteButton=OnlineOptions/Invite", null), ("Submenu.removeButton=OnlineOptions/Remove", null),
			("Submenu.onlineOptions=OnlineOptions", null), ("Submenu.profileButton=OfflineOptions/Profile", null), ("Submenu.offlineOptions=OfflineOptions", null),
			("Submenu.submenuRect=", null), ("Submenu.canvasGroup=", null),
		} },
		// A friend's cell in the list, a button.
		{ "friendCell", new (string, Type)[] { ("", typeof(FriendListCell)), (".button=", null), (".*", null), (".nameText.*", null), (".playerCountSprites.4", null) } },
		{ "Assets/Prefabs/UI/PartyInvitationPrompt.prefab", new (string, Type)[]
		{
			("", typeof(PartyInvitationPrompt)), ("", typeof(UIView)), (".*", null), ("Accept#FirstSelectable", typeof(Button)), ("Decline", typeof(Button)),
		} },
		{ "Assets/Prefabs/TransformGate.prefab", alertMarker },
		{ "Assets/Prefabs/Snail.prefab", alertMarker },
		{ "BaseAlert", alertMarker },
		// The chat volume's slider sits in its container, the mute toggle in one of its own; the last volume slider is the chat's.
		// The ranked match's quit alert is a screen with Confirm and Cancel side by side.
		{ "Assets/Prefabs/UI/PauseMenu.prefab", new (string, Type)[]
		{
			("", typeof(PauseMenu)), ("", typeof(CanvasGroup)), (".volumeControl.chatVolumeSlider=chatVolumeContainer/chatVolumeSlider", null), (".volumeControl.*", null),
			(".chatVolumeContainer=volumeControl/chatVolumeContainer", null), (".lastVolumeSlider=volumeControl/chatVolumeContainer/chatVolumeSlider", null),
			(".sfxVolumeSlider=volumeControl/sfxVolumeSlider", null), (".muteSelfToggle=muteSelf/muteSelfToggle", null), (".*", null),
			(".rankedMatchQuitAlert.animator=", null), (".rankedMatchQuitAlert.pauseMenu=..", null), (".rankedMatchQuitAlert", typeof(UIView)),
			(".rankedMatchQuitAlert/Confirm#FirstSelectable", typeof(Button)), (".rankedMatchQuitAlert/Cancel", typeof(Button)), (".tipKeyboard.*", null),
		} },
		// Its regions' buttons follow the container's first child.
		{ "Assets/Prefabs/UI/RegionSelect.prefab", new (string, Type)[]
		{
			("", typeof(RegionSelect)), (".*", null), (".regionsContainer/Cancel", typeof(Button)), (".inviteButtonPrefab", typeof(Button)), (".inviteButtonPrefab", typeof(DropShadowText)),
		} },
		// Its tabs' contents are Settings, Voice, Controls and Credits; the volume sliders (Master as Music and SFX are)
		// belong to its VolumeControl, the chat volume's to VoiceOptions too; the Controls tab shows the keyboard map,
		// a slot for each of its 23 bindings.
		{ "Assets/Prefabs/UI/Options.prefab", new (string, Type)[]
		{
			("", typeof(UIView)), ("", typeof(Options)), ("", typeof(VolumeControl)), (".uiView=", null),
			(".contentGameObjects.0=Settings", null), (".contentGameObjects.1=Voice", null), (".contentGameObjects.2=Controls", typeof(CustomControlMapping)), (".contentGameObjects.3=Credits", null),
			(".resolutionDropdown=Settings/resolutionDropdown", null), (".firstVideoSelectable=Settings/resolutionDropdown", null),
			(".fullScreenToggle=Settings/fullScreenToggle", null), (".alwaysShowNamesToggle=Settings/alwaysShowNamesToggle", null),
			(".masterVolumeSlider=Settings/MasterVolume/SliderContainer/Slider", typeof(ButtonUI)), (".musicVolumeSlider=Settings/MusicVolume/SliderContainer/Slider", typeof(ButtonUI)),
			(".sfxVolumeSlider=Settings/SFXVolume/SliderContainer/Slider", typeof(ButtonUI)), (".lastSelectable=Settings/SFXVolume/SliderContainer/Slider", null),
			(".voiceOptions=Voice", null), ("Voice.*", null), ("Voice.connectToVoiceToggle.*", null), ("Voice.pushToTalkToggle.*", null), ("Voice.inGameOverlayToggle.*", null),
			(".chatVolumeSlider=Voice/chatVolumeSlider", null), (".credits=Credits", null), ("Credits.content", null), ("Controls.*", null), (".*", null), (".cancelContainer.*", null),
		}
			.Concat(Enumerable.Range(0, 4).Select(i => (".tabText." + i + ".*", (Type)null)))
			.Concat(Enumerable.Range(0, 23).SelectMany(i => new (string, Type)[] { ("Controls.keyboardMap.controls." + i + ".*", null), ("Controls.keyboardMap.controls." + i + ".actionText.*", null) })).ToArray() },
	};

	// The listeners that the prefabs and scenes give their selectables in the Inspector, by prefab path or scene name:
	// the selectable's part, the script called (the nearest of its type at or above the part) and its method. A Button
	// calls it when clicked, a Toggle or a Slider when its value changes (with the value, when the method takes one);
	// a method written with an argument ("ToggleMap(0)") is called with that argument, which the data fix.
	private static readonly Dictionary<string, (string, Type, string)[]> listeners = new Dictionary<string, (string, Type, string)[]>
	{
		{ "Assets/Prefabs/UI/NavMenu.prefab", new[] { (".quitButton", typeof(UIMenuManager), "ApplicationQuit") } },
		{ "Assets/Prefabs/UI/PartyInvitationPrompt.prefab", new[] { ("Accept", typeof(PartyInvitationPrompt), "Accept"), ("Decline", typeof(PartyInvitationPrompt), "Decline") } },
		{ "Assets/Prefabs/UI/FriendsList.prefab", new[]
		{
			("Submenu/OnlineOptions/Invite", typeof(FriendsList_Submenu), "Invite"), ("Submenu/OnlineOptions/Remove", typeof(FriendsList_Submenu), "RemoveFromParty"),
			("Submenu/OfflineOptions/Profile", typeof(FriendsList_Submenu), "ViewProfile"),
		} },
		{ "Assets/Prefabs/UI/FindMatch.prefab", new[] { (".cancelContainer.mouseContainer/Cancel", typeof(FindMatchUI), "CancelQuickMatch") } },
		{ "Assets/Prefabs/UI/RegionSelect.prefab", new[] { (".regionsContainer/Cancel", typeof(RegionSelect), "Cancel") } },
		{ "reconnectAlertPrefab", new[] { (".buttonContainer/Reconnect", typeof(ReconnectAlert), "Reconnect"), (".buttonContainer/Dismiss", typeof(ReconnectAlert), "Dismiss") } },
		{ "Assets/Prefabs/UI/SpectatePause.prefab", new[]
		{
			("Resume", typeof(Spectate_PauseMenu), "ResumeClicked"), ("NextMatch", typeof(Spectate_PauseMenu), "NextMatchClicked"), ("Quit", typeof(Spectate_PauseMenu), "QuitClicked"),
		} },
		{ GameManager.SceneNameCustomMatch, new[]
		{
			("CustomMatch.startButton", typeof(CustomMatchUI), "StartSkinSelectClicked"), ("CustomMatch._options.botButton", typeof(CustomMatchUI), "AddBot"),
			("CustomMatch._options.playerButton", typeof(CustomMatchUI), "AddPlayer"), ("CustomMatch.settingsButton", typeof(CustomMatchUI), "ToggleMapSelect"),
			("CustomMatch._mapSelect.mapToggles.0", typeof(CustomMatch_MapSelect), "ToggleMap(0)"),
		} },
		{ "Assets/Prefabs/UI/Options.prefab", new[]
		{
			("Settings/fullScreenToggle", typeof(Options), "SetFullScreen"), ("Settings/alwaysShowNamesToggle", typeof(Options), "ShowPlayerNamesChanged"),
			("Settings/MasterVolume/SliderContainer/Slider", typeof(VolumeControl), "AdjustVolumeMaster"), ("Settings/MusicVolume/SliderContainer/Slider", typeof(VolumeControl), "AdjustVolumeMusic"),
			("Settings/SFXVolume/SliderContainer/Slider", typeof(VolumeControl), "AdjustVolumeSFX"), ("Voice/chatVolumeSlider", typeof(VolumeControl), "AdjustChatVolume"),
			("Voice/connectToVoiceToggle", typeof(VoiceOptions), "ConnectToChatChanged"), ("Voice/pushToTalkToggle", typeof(VoiceOptions), "PushToTalkChanged"),
			("Voice/inGameOverlayToggle", typeof(VoiceOptions), "InGameOverlayChanged"),
		} },
		{ "Assets/Prefabs/UI/PauseMenu.prefab", new[]
		{
			(".volumeControl.masterVolumeSlider", typeof(VolumeControl), "AdjustVolumeMaster"), (".volumeControl.musicVolumeSlider", typeof(VolumeControl), "AdjustVolumeMusic"),
			(".volumeControl.sfxVolumeSlider", typeof(VolumeControl), "AdjustVolumeSFX"), (".volumeControl.chatVolumeSlider", typeof(VolumeControl), "AdjustChatVolume"),
			(".muteSelfToggle", typeof(PauseMenu), "OnMuteSelfChanged"), (".exitMatchButton", typeof(PauseMenu), "ExitMatchClicked"),
			(".rankedMatchQuitAlert/Confirm", typeof(RankedMatchQuitAlert), "Confirm"), (".rankedMatchQuitAlert/Cancel", typeof(RankedMatchQuitAlert), "Cancel"),
		} },
	};

	// The navigation that the prefabs' layouts give selectables side by side, which the input module can't work out
	// without a layout, by prefab path or scene name: the left part and the right part.
	private static readonly Dictionary<string, (string, string)[]> neighbours = new Dictionary<string, (string, string)[]>
	{
		{ "Assets/Prefabs/UI/GenericPrompt.prefab", new[] { (".confirmButton", ".cancelButton") } },
		{ "Assets/Prefabs/UI/PartyInvitationPrompt.prefab", new[] { ("Accept", "Decline") } },
		// The lobby's rows: a blue seat, an unassigned one, a gold one; the start button right of the gold queen's seat.
		{ GameManager.SceneNameCustomMatch, Enumerable.Range(0, 4).SelectMany(i => new[]
		{
			("CustomMatch.blueSlots." + i, "CustomMatch.unselectedSlots." + i), ("CustomMatch.unselectedSlots." + i, "CustomMatch.goldSlots." + i),
		}).Append(("CustomMatch.goldSlots.0", "CustomMatch.startButton")).ToArray() },
		{ "Assets/Prefabs/UI/PauseMenu.prefab", new[] { (".muteSelfToggle", ".exitMatchButton"), (".rankedMatchQuitAlert/Confirm", ".rankedMatchQuitAlert/Cancel") } },
		{ GameManager.SceneNamePostMatch, new[] { ("PostMatch.rematchSelectableKeyboard", "PostMatch.shuffleSelectableKeyboard"), ("PostMatch.rematchSelectableController", "PostMatch.shuffleSelectableController") } },
	};

	// The navigation that the prefabs' layouts give selectables one above another, by prefab path or scene name: columns
	// of parts, top to bottom.
	private static readonly Dictionary<string, string[][]> columns = new Dictionary<string, string[][]>
	{
		{ "Assets/Prefabs/UI/Options.prefab", new[]
		{
			new[] { "Settings/resolutionDropdown", "Settings/fullScreenToggle", "Settings/alwaysShowNamesToggle", "Settings/MasterVolume/SliderContainer/Slider", "Settings/MusicVolume/SliderContainer/Slider", "Settings/SFXVolume/SliderContainer/Slider" },
			new[] { "Voice/connectToVoiceToggle", "Voice/pushToTalkToggle", "Voice/chatVolumeSlider", "Voice/inGameOverlayToggle" },
		} },
		{ "Assets/Prefabs/UI/SpectatePause.prefab", new[] { new[] { "Resume", "NextMatch", "Quit" } } },
		// A friend's options: Invite, or Remove, above Profile.
		{ "Assets/Prefabs/UI/FriendsList.prefab", new[] { new[] { "Submenu/OnlineOptions/Invite", "Submenu/OfflineOptions/Profile" }, new[] { "Submenu/OnlineOptions/Remove", "Submenu/OfflineOptions/Profile" } } },
		// The lobby's start button above its settings button; each team's seats, the queen's first, and the unassigned seats.
		{ GameManager.SceneNameCustomMatch, new[] { new[] { "CustomMatch.startButton", "CustomMatch.settingsButton" } }.Concat(lobbySeats.Select(column => Enumerable.Range(0, column.Item2).Select(i => "CustomMatch." + column.Item1 + "." + i).ToArray())).ToArray() },
		{ "Assets/Prefabs/UI/PauseMenu.prefab", new[] { new[] { ".volumeControl.masterVolumeSlider", ".volumeControl.musicVolumeSlider", ".volumeControl.sfxVolumeSlider", ".volumeControl.chatVolumeSlider", ".muteSelfToggle" } } },
	};

	// The events that the prefabs' and scenes' animation clips send, by prefab path or scene name: the Animator's part
	// (which gets one), the trigger that starts the clip (or a bool parameter and the value it is set to, "Active=false")
	// and the method the clip calls on the scripts there.
	private static readonly Dictionary<string, (string, string, string)[]> animationEvents = new Dictionary<string, (string, string, string)[]>
	{
		{ "Assets/Prefabs/UI/Main Menu.prefab", new[] { ("", "Intro", "SetIntroComplete"), ("", "Outro", "SetOutroComplete") } },
		{ "Assets/Prefabs/UI/NavMenu.prefab", new[] { ("", "Swap", "SetNewButtons"), ("", "Swap", "FullSwapComplete"), ("", "Active=false", "CloseComplete"), ("", "Active=true", "Focus") } },
		// The ranked match's quit alert selects its first button as it shows.
		{ "Assets/Prefabs/UI/PauseMenu.prefab", new[] { (".rankedMatchQuitAlert", "Intro", "FindFirstSelectable") } },
		// The find match screen's own clips: its Intro and Outro end as UIView waits for, its status's SwapText sets the new text.
		{ "Assets/Prefabs/UI/FindMatch.prefab", new[] { ("", "Intro", "SetIntroComplete"), ("", "Outro", "SetOutroComplete"), ("", "SwapText", "SetText") } },
		{ "Assets/Prefabs/UI/Options.prefab", new[] { ("", "Intro", "SetIntroComplete"), ("", "Intro", "IntroCancelContainer"), ("", "Outro", "SetOutroComplete"), ("", "Outro", "OutroCancelContainer") } },
	};

	private static readonly Logger log = new Logger("Host");
	private static bool prefabsBuilt;
	private static bool testAccounts;
	private static string report;
	private static string selection;
	private static string position;
	private static Dictionary<Graphic, string> shown = new Dictionary<Graphic, string>();
	private static HashSet<Component> screens = new HashSet<Component>();

	public static int Main(string[] args)
	{
		int frames = Open(args);
		new Thread(ReadKeys) { IsBackground = true }.Start();
		Stopwatch clock = Stopwatch.StartNew();
		for (int frame = 1; !Engine.QuitRequested && (frames < 0 || frame <= frames); frame++)
		{
			RunFrame();
			int wait = (int)(frame * FrameTime * 1000 - clock.ElapsedMilliseconds);
			if (frames < 0 && wait > 0)
			{
				Thread.Sleep(wait);
			}
		}
		Engine.Shutdown();
		return 0;
	}

	/// <summary>
	/// Opens the scene the command line names (LaunchLogic when it names none) and returns its frame limit, or
	/// -1 for none.
	/// </summary>
	public static int Open(string[] args)
	{
		string sceneName = args.Length > 0 && !args[0].StartsWith("-") ? args[0] : GameManager.SceneNameLaunchLogic;
		int frames = -1;
		testAccounts = args.Contains("--test-accounts");
		for (int i = 0; i + 1 < args.Length; i++)
		{
			if (args[i] == "--frames")
			{
				frames = int.Parse(args[i + 1]);
			}
			else if (args[i] == "--level")
			{
				PlayerPrefs.SetInt("DEBUGLevelIDForDirectLaunch", int.Parse(args[i + 1]));
			}
		}
		prefabsBuilt = false;
		report = null;
		selection = null;
		position = null;
		shown.Clear();
		screens.Clear();
		Engine.SceneBuilder = Build;
		SceneManager.sceneLoaded -= SceneLoaded;
		SceneManager.sceneLoaded += SceneLoaded;
		Engine.OpenScene(sceneName);
		return frames;
	}

	public static void RunFrame()
	{
		Engine.RunFrame(FrameTime);
		ReportMatch();
		ReportPlayer();
		ReportScreens();
		ReportSelection();
	}

	private static void Build(Scene scene)
	{
		// GameManager lives in the scene the game starts in, and wakes first there.
		if (GameManager.GMInstance == null)
		{
			// Its Inspector's cvars, before it wakes: the platform's client for the game's own start, the test client in the
			// PostMatch scene and for test accounts.
			new GameObject("GameManager").AddComponent<GameManager>().cvars.usePlatformClient = scene.name != GameManager.SceneNamePostMatch && !testAccounts;
		}
		if (!prefabsBuilt)
		{
			prefabsBuilt = true;
			foreach (KeyValuePair<string, (string, Type)[]> prefab in prefabs)
			{
				foreach ((string path, Type script) in prefab.Value)
				{
					AddPart(Resources.Load<GameObject>(prefab.Key), path, script);
				}
			}
			foreach (string prefab in listeners.Keys.Concat(neighbours.Keys).Concat(columns.Keys).Concat(animationEvents.Keys).Where(k => !scenes.ContainsKey(k)).Distinct())
			{
				Wire(prefab, Resources.Load<GameObject>(prefab));
			}
		}
		(string, Type)[] parts;
		if (scenes.TryGetValue(scene.name, out parts))
		{
			foreach ((string path, Type script) in parts)
			{
				AddPart(null, path, script);
			}
			Wire(scene.name, null);
			Camera camera = UnityEngine.Object.FindObjectOfType<Camera>();
			if (camera != null)
			{
				camera.tag = "MainCamera";
			}
		}
	}

	// The listeners, neighbours, columns and animation events of a prefab, or of the scene being built when root is null.
	private static void Wire(string prefabOrScene, GameObject root)
	{
		foreach ((string path, Type script, string method) in listeners.GetValueOrDefault(prefabOrScene, new (string, Type, string)[0]))
		{
			GameObject go = AddPart(root, path, null);
			Component target = null;
			for (Transform t = go.transform; target == null && t != null; t = t.parent)
			{
				target = t.gameObject.GetComponent(script);
			}
			Selectable selectable = go.GetComponent<Selectable>();
			UnityEventBase unityEvent = selectable is Button ? ((Button)selectable).onClick : selectable is Toggle ? ((Toggle)selectable).onValueChanged : ((Slider)selectable).onValueChanged;
			string argument = method.Contains('(') ? method.Substring(method.IndexOf('(') + 1).TrimEnd(')') : null;
			string name = argument != null ? method.Remove(method.IndexOf('(')) : method;
			Type argumentType = argument != null ? target.GetType().GetMethod(name).GetParameters()[0].ParameterType : null;
			Engine.AddPersistentListener(unityEvent, target, name, argument != null ? Convert.ChangeType(argument, argumentType, CultureInfo.InvariantCulture) : null);
		}
		IEnumerable<(string, string, bool)> links = neighbours.GetValueOrDefault(prefabOrScene, new (string, string)[0]).Select(pair => (pair.Item1, pair.Item2, false))
			.Concat(columns.GetValueOrDefault(prefabOrScene, new string[0][]).SelectMany(column => column.Skip(1).Select((lower, i) => (column[i], lower, true))));
		foreach ((string first, string second, bool vertical) in links)
		{
			Selectable firstSelectable = AddPart(root, first, null).GetComponent<Selectable>();
			Selectable secondSelectable = AddPart(root, second, null).GetComponent<Selectable>();
			Navigation navigation = firstSelectable.navigation;
			navigation.selectOnRight = vertical ? navigation.selectOnRight : secondSelectable;
			navigation.selectOnDown = vertical ? secondSelectable : navigation.selectOnDown;
			firstSelectable.navigation = navigation;
			navigation = secondSelectable.navigation;
			navigation.selectOnLeft = vertical ? navigation.selectOnLeft : firstSelectable;
			navigation.selectOnUp = vertical ? firstSelectable : navigation.selectOnUp;
			secondSelectable.navigation = navigation;
		}
		foreach ((string path, string trigger, string method) in animationEvents.GetValueOrDefault(prefabOrScene, new (string, string, string)[0]))
		{
			Engine.AddAnimationEvent(AddPart(root, path, typeof(Animator)).GetComponent<Animator>(), trigger, method);
		}
	}

	// A part of a prefab, or of the scene being built when root is null (its first step is then a root object); the
	// object it reaches.
	private static GameObject AddPart(GameObject root, string path, Type script)
	{
		bool inactive = path.EndsWith("!");
		path = path.TrimEnd('!');
		string tag = path.Contains('#') ? path.Substring(path.IndexOf('#') + 1) : null;
		path = tag != null ? path.Remove(path.IndexOf('#')) : path;
		string target = path.Contains('=') ? path.Substring(path.IndexOf('=') + 1) : null;
		path = target != null ? path.Remove(path.IndexOf('=') + 1) : path;
		GameObject go = root;
		foreach (string step in path.Split('/'))
		{
			if (step == "..")
			{
				go = go.transform.parent.gameObject;
				continue;
			}
			string[] names = step.Split('.');
			if (names[0] != "")
			{
				Transform child = go != null ? go.transform.Find(names[0]) : GameObject.Find(names[0])?.transform;
				if (child == null)
				{
					child = new GameObject(names[0]).transform;
					child.SetParent(go?.transform, false);
				}
				go = child.gameObject;
			}
			object owner = go;
			object ownerScript = null;
			FieldInfo ownerField = null;
			for (int i = 1; i < names.Length; i++)
			{
				int index;
				if (owner is IList && int.TryParse(names[i].TrimEnd('='), out index))
				{
					Type elementType = owner is Array ? owner.GetType().GetElementType() : owner.GetType().GetGenericArguments()[0];
					if (owner is Array && ((Array)owner).Length <= index)
					{
						Array grown = Array.CreateInstance(elementType, index + 1);
						((Array)owner).CopyTo(grown, 0);
						ownerField.SetValue(ownerScript, owner = grown);
					}
					IList list = (IList)owner;
					for (int e = 0; e <= index; e++)
					{
						if (e == list.Count)
						{
							list.Add(null);
						}
						if (list[e] == null || list[e].Equals(null))
						{
							list[e] = e == index && target != null ? Own(AddPart(go, target, null), elementType) : Blank(go, names[i - 1] + e, elementType);
						}
					}
					owner = list[index];
				}
				else
				{
					object[] owners = owner is GameObject ? go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go).ToArray() : new[] { owner };
					foreach (object component in owners)
					{
						foreach (FieldInfo field in Fields(component.GetType()))
						{
							if (field.Name == names[i].TrimEnd('=') && names[i].EndsWith("=") && field.FieldType.IsPrimitive)
							{
								field.SetValue(component, Convert.ChangeType(target, field.FieldType, CultureInfo.InvariantCulture));
							}
							else if (field.Name == names[i].TrimEnd('=') || names[i] == "*" && IsSerializedReference(field))
							{
								owner = SetBlank(go, component, field, !names[i].EndsWith("=") ? null : target != "" ? AddPart(go, target, null) : go);
								ownerScript = component;
								ownerField = field;
							}
						}
					}
				}
				go = owner is GameObject ? (GameObject)owner : owner is Component ? ((Component)owner).gameObject : go;
			}
		}
		if (script != null && go.GetComponent(script) == null)
		{
			go.AddComponent(script);
		}
		if (tag != null)
		{
			go.tag = tag;
		}
		if (inactive)
		{
			go.SetActive(false);
		}
		return go;
	}

	// The fields of the type and of its base classes, private ones included.
	private static IEnumerable<FieldInfo> Fields(Type type)
	{
		return type == null ? new FieldInfo[0] : type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Concat(Fields(type.BaseType));
	}

	private static bool IsSerializedReference(FieldInfo field)
	{
		bool serialized = field.IsPublic && !field.IsDefined(typeof(HideInInspector), false) || field.IsDefined(typeof(SerializeField), false);
		return serialized && (field.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(field.FieldType) || typeof(IList).IsAssignableFrom(field.FieldType));
	}

	// The field's value, set when empty to a blank, or to the object own (its component of the field's type) when given.
	private static object SetBlank(GameObject go, object script, FieldInfo field, GameObject own)
	{
		object value = field.GetValue(script);
		if (value == null && typeof(IList).IsAssignableFrom(field.FieldType))
		{
			value = field.FieldType.IsArray ? Array.CreateInstance(field.FieldType.GetElementType(), 0) : Activator.CreateInstance(field.FieldType);
			field.SetValue(script, value);
		}
		else if ((value == null || value.Equals(null)) && own != null)
		{
			value = Own(own, field.FieldType);
			field.SetValue(script, value);
		}
		else if (value == null || value.Equals(null))
		{
			bool prefab = (field.Name.EndsWith("Prefab") || prefabs.ContainsKey(field.Name)) && !IsAsset(field.FieldType);
			value = prefab ? Own(Resources.Load<GameObject>(field.Name), field.FieldType) : Blank(go, field.Name, field.FieldType);
			field.SetValue(script, value);
		}
		return value;
	}

	private static bool IsAsset(Type type)
	{
		return typeof(UnityEngine.Object).IsAssignableFrom(type) && type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type);
	}

	// The object, or its component of the type (added when missing).
	private static object Own(GameObject go, Type type)
	{
		return type == typeof(GameObject) ? go : (object)(go.GetComponent(type) ?? go.AddComponent(type));
	}

	// A blank of the type, named so: an asset, or a child of the parent (its component of the type).
	private static object Blank(GameObject parent, string name, Type type)
	{
		if (IsAsset(type))
		{
			UnityEngine.Object asset = (UnityEngine.Object)Activator.CreateInstance(type, true);
			asset.name = name;
			return asset;
		}
		GameObject blank = new GameObject(name);
		blank.transform.SetParent(parent.transform, false);
		return Own(blank, type);
	}

	private static void SceneLoaded(Scene scene, LoadSceneMode mode)
	{
		log.Info("scene " + scene.name);
		// Kept across loads once it has woken.
		UnityEngine.Object.DontDestroyOnLoad(GameManager.GMInstance);
	}

	// A line when the client's game changes level, mode or score, or a game is won.
	private static void ReportMatch()
	{
		GameManager gameManager = GameManager.GMInstance;
		if (gameManager == null || gameManager.currentClient == null)
		{
			return;
		}
		GameState state = gameManager.currentClient.gameLogic.gameState;
		GameState.EndGameState end = state.matchState.endGameState;
		string line = "level " + state.levelId + ", " + state.gameMode + ", games blue " + state.blueTeam.matchPoints + " red " + state.redTeam.matchPoints;
		if (end.winCondition != GameState.WinCondition.None)
		{
			line += ", won by " + end.team + " (" + end.winCondition + ")";
		}
		if (line != report)
		{
			report = line;
			log.Info(line);
		}
	}

	// A line when the player this client controls (its first input's) moves to another whole unit, or takes or loses a
	// berry: where it is, and whether it holds one.
	private static void ReportPlayer()
	{
		GameManager gameManager = GameManager.GMInstance;
		Entity player = gameManager != null && gameManager.currentClient != null ? gameManager.currentClient.gameLogic.gameState.GetEntityByActorNr(gameManager.currentClient.actorNr, 0) : null;
		string line = player != null ? "player at " + (int)System.Math.Round(player.pos.x) + ", " + (int)System.Math.Round(player.pos.y) + (player.isHoldingBerry ? " with a berry" : "") : null;
		if (line != position && line != null)
		{
			log.Info(line);
		}
		position = line;
	}

	// A line when a screen (a UIView: the menus' screens, alerts and prompts; or the post match) opens or what it
	// shows changes: the texts the game filled in it and the sprites it set (not their shadow copies), named by the
	// part below the screen that holds them, but not its buttons' labels, which the selection shows, nor a change of
	// numbers alone in words or of a lone number (a clock, a countdown), though a count's (a vote's "1/4"); its name
	// alone when it opens showing nothing else.
	private static void ReportScreens()
	{
		Dictionary<Graphic, string> now = new Dictionary<Graphic, string>();
		foreach (Graphic graphic in UnityEngine.Object.FindObjectsOfType(typeof(Graphic)))
		{
			string value = graphic is TMP_Text ? ((TMP_Text)graphic).text : (graphic as Image)?.sprite?.name;
			if (!string.IsNullOrEmpty(value) && !graphic.name.EndsWith("shadow", StringComparison.OrdinalIgnoreCase) && ScreenOf(graphic) != null && graphic.GetComponentInParent<Selectable>() == null)
			{
				now[graphic] = value.Replace('\n', ' ');
			}
		}
		HashSet<Component> open = new HashSet<Component>(UnityEngine.Object.FindObjectsOfType(typeof(UIView)).Concat(UnityEngine.Object.FindObjectsOfType(typeof(TeamScoreUI))).Cast<Component>());
		foreach (Component view in open)
		{
			List<Graphic> changed = now.Keys.Where(g => ScreenOf(g) == view && (!shown.ContainsKey(g) || Regex.Replace(shown[g], "[0-9]", "") != Regex.Replace(now[g], "[0-9]", "")
				|| shown[g] != now[g] && !Regex.IsMatch(now[g], "[A-Za-z]|^[0-9]+$"))).ToList();
			if (changed.Count == 0 && screens.Contains(view))
			{
				continue;
			}
			Transform common = changed.Count > 0 && changed[0].transform != view.transform ? changed[0].transform.parent : view.transform;
			while (changed.Any(g => !g.transform.IsChildOf(common)))
			{
				common = common.parent;
			}
			string label = common.name;
			for (Transform t = common; t != view.transform; t = t.parent)
			{
				label = t.parent.name + "/" + label;
			}
			log.Info("shows " + label.Replace("(Clone)", "") + (changed.Count > 0 ? ": " + string.Join(" | ", changed.Select(g => now[g])) : ""));
		}
		shown = now;
		screens = open;
	}

	// The screen a part is on: its UIView, or the post match's score screen, which has none.
	private static Component ScreenOf(Component part)
	{
		return (Component)part.GetComponentInParent<UIView>() ?? part.GetComponentInParent<TeamScoreUI>();
	}

	// A line when the menus' selection moves or its label changes: the label of the selected button (its name when it
	// has none; for a slider, its path below its screen and its value), while it is shown.
	private static void ReportSelection()
	{
		GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
		current = current != null && current.activeInHierarchy ? current : null;
		string label = current != null ? current.GetComponentInChildren<DropShadowText>(true)?.top?.text : null;
		label = current != null && string.IsNullOrEmpty(label) ? current.name : label;
		Slider slider = current != null ? current.GetComponent<Slider>() : null;
		for (Transform t = slider != null ? current.transform.parent : null; t != null && t.GetComponent<UIView>() == null; t = t.parent)
		{
			label = t.name + "/" + label;
		}
		label = slider != null ? label + " " + slider.value.ToString("0.##") : label;
		if (label != selection && label != null)
		{
			log.Info("selected " + label);
		}
		selection = label;
	}

	// The console's keys, each a tap of its key: from a terminal, key by key (the arrows and Backspace too); from
	// redirected input, its characters, a line's end being Return.
	private static void ReadKeys()
	{
		Dictionary<ConsoleKey, KeyCode> keys = new Dictionary<ConsoleKey, KeyCode>
		{
			{ ConsoleKey.LeftArrow, KeyCode.LeftArrow }, { ConsoleKey.UpArrow, KeyCode.UpArrow }, { ConsoleKey.RightArrow, KeyCode.RightArrow },
			{ ConsoleKey.DownArrow, KeyCode.DownArrow }, { ConsoleKey.Backspace, KeyCode.Backspace },
		};
		while (true)
		{
			KeyCode key;
			if (Console.IsInputRedirected)
			{
				int c = Console.In.Read();
				if (c < 0)
				{
					return;
				}
				key = c == '\n' ? KeyCode.Return : c == '\r' ? KeyCode.None : (KeyCode)char.ToLowerInvariant((char)c);
			}
			else
			{
				ConsoleKeyInfo info = Console.ReadKey(true);
				if (!keys.TryGetValue(info.Key, out key))
				{
					key = (KeyCode)char.ToLowerInvariant(info.KeyChar);
				}
			}
			if (key != KeyCode.None && Enum.IsDefined(typeof(KeyCode), key))
			{
				Engine.QueueKeyDown(key);
				Engine.QueueKeyUp(key);
			}
		}
	}
}
