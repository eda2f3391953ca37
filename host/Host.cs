// The host program: it plays the engine's part for the client (001) on the engine stand-in (stubs/UnityEngine),
// as the editor plays the scene that is open. It opens LaunchLogic, or the scene its command line names first,
// with GameManager in it; builds each scene the game loads, and the blank prefabs the code reaches into, from the
// tables below; and runs frames of 1/60 s until the game quits or --frames N have run (without a limit, in real
// time). Its command line is the process's own, which GameManager.ParseCommandLine reads; --level N is the
// direct launch level the editor keeps in PlayerPrefs for a start in TiledScene. Keys typed on the console reach
// the game as keyboard taps. Scene loads and the match's progress and end are printed through the game's logger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BradeVik.KillerQueenX;
using GameLogic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Logger = BradeVik.KillerQueenX.Utility.Logger;

public static class Host
{
	public const float FrameTime = 1f / 60f;

	// A part is a path and the script it gets (or null). The path's "/" steps are children, made when missing;
	// its "." steps are serialized fields of the scripts there ("*": every serialized reference), each set when
	// empty to a blank of the field's type (a child named after the field, or a blank prefab for a field named
	// *Prefab or that the prefabs table names); a number after a list is its element (an array grows to hold it, the
	// element left null). A list left blank is empty.
	private static readonly (string, Type)[] matchScene =
	{
		("Canvas/Container/Content", null),
		("Canvas/Container/Overlay", null),
		("MatchManager", typeof(MatchManager)),
		("MatchManager.runnerPrefab", null),
		("MatchManager.warriorPrefab", null),
		("MatchManager.queenPrefab", null),
		("MatchManager.rankedWarningForReconnectAlertPrefab.bodyText.*", null),
	};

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
			("BlueTeam", null),
			("GoldTeam", null),
			("RankedTeam", null),
			("WinnerText", typeof(DropShadowText)),
			("NextGameInText", typeof(DropShadowText)),
			("NextGameInCountdownText", typeof(DropShadowText)),
		}).ToArray() },
		{ GameManager.SceneNameRoleSelect, matchScene },
		{ GameManager.SceneNameSkinSelect, matchScene.Concat(new (string, Type)[]
		{
			("SkinSelection", typeof(SkinSelectUI)),
			("SkinSelection.*", null),
		}).ToArray() },
	};

	// The parts of blank prefabs, by the path they are loaded by, that the code reaches into at once.
	private static readonly Dictionary<string, (string, Type)[]> prefabs = new Dictionary<string, (string, Type)[]>
	{
		{ "Assets/Prefabs/UI/NavMenu.prefab", new (string, Type)[] { ("", typeof(UIMenuManager)), ("", typeof(CanvasGroup)), (".*", null) }
			.Concat(Enumerable.Range(1, 5).SelectMany(i => new (string, Type)[] { ("Buttons/Btn_" + i, typeof(Button)), ("Buttons/Btn_" + i, typeof(DropShadowText)), ("Buttons/Btn_" + i + ".*", null) })).ToArray() },
		{ "Assets/Tiled2Unity/Prefabs/TestScene.prefab", new (string, Type)[] { ("ThreeWaysToWinHive", null) } },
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
			("", typeof(GenericPopupPrompt)), (".*", null), (".titleText.*", null), (".bodyText.*", null),
			(".confirmButton", typeof(DropShadowText)), (".cancelButton", typeof(DropShadowText)),
		} },
		{ "Assets/Prefabs/UI/FindMatch.prefab", new (string, Type)[] { ("", typeof(UIView)), ("", typeof(FindMatchUI)), (".*", null), (".statusText.*", null), (".cancelContainer.*", null) } },
		// The single layout, and a row for each of up to four party members.
		{ "Assets/Prefabs/UI/RoleSelect.prefab", new (string, Type)[] { ("", typeof(UIView)), ("", typeof(RoleSelectUI)) }.Concat(RoleChoices(".roles"))
			.Concat(Enumerable.Range(0, 4).Select(i => ".partyRows/" + i).SelectMany(row => RoleChoices(row + "/Roles").Concat(new (string, Type)[]
			{
				(row, typeof(Animator)), (row + "/Spotlight", typeof(Image)), (row + "/Name/Shadow", typeof(TextMeshProUGUI)), (row + "/Name/Shadow/Top", typeof(TextMeshProUGUI)),
			}))).ToArray() },
		// UIManager's ranked reconnect alert, with its two buttons.
		{ "reconnectAlertPrefab", new (string, Type)[]
		{
			("", typeof(ReconnectAlert)), (".alertUI.*", null), (".alertUI.buttonContainer/Reconnect", typeof(Button)), (".alertUI.buttonContainer/Dismiss", typeof(Button)),
		} },
		{ "Assets/Prefabs/UI/PostMatch/PlayerStats.prefab", new (string, Type)[] { ("", typeof(PlayerStatsUI)), (".*", null) } },
		// UIManager's alert, with the button it adds.
		{ "alertPrefab", new (string, Type)[] { ("", typeof(AlertUI)), (".*", null), (".cancelButtonPrefab", typeof(Button)), (".cancelButtonPrefab", typeof(DropShadowText)) } },
		{ "Assets/Prefabs/UI/Notification.prefab", new (string, Type)[] { ("", typeof(Notification)), (".*", null) } },
		{ "Assets/Prefabs/UI/Profile.prefab", new (string, Type)[] { ("", typeof(ProfileView)), (".*", null) } },
		{ "Assets/Prefabs/UI/PartyInvitationPrompt.prefab", new (string, Type)[] { ("", typeof(PartyInvitationPrompt)), (".*", null) } },
		// Its regions' buttons follow the container's first child.
		{ "Assets/Prefabs/UI/RegionSelect.prefab", new (string, Type)[]
		{
			("", typeof(RegionSelect)), (".*", null), (".regionsContainer/Cancel", typeof(Button)), (".inviteButtonPrefab", typeof(Button)), (".inviteButtonPrefab", typeof(DropShadowText)),
		} },
	};

	private static readonly Logger log = new Logger("Host");
	private static bool prefabsBuilt;
	private static string report;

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
	}

	private static void Build(Scene scene)
	{
		// GameManager lives in the scene the game starts in, and wakes first there.
		if (GameManager.GMInstance == null)
		{
			new GameObject("GameManager").AddComponent<GameManager>();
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
		}
		(string, Type)[] parts;
		if (scenes.TryGetValue(scene.name, out parts))
		{
			foreach ((string path, Type script) in parts)
			{
				AddPart(null, path, script);
			}
			Camera camera = UnityEngine.Object.FindObjectOfType<Camera>();
			if (camera != null)
			{
				camera.tag = "MainCamera";
			}
		}
	}

	// A part of a prefab, or of the scene being built when root is null (its first step is then a root object).
	private static void AddPart(GameObject root, string path, Type script)
	{
		GameObject go = root;
		foreach (string step in path.Split('/'))
		{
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
				if (owner is IList && int.TryParse(names[i], out index))
				{
					if (owner is Array && ((Array)owner).Length <= index)
					{
						ownerField.SetValue(ownerScript, owner = Array.CreateInstance(owner.GetType().GetElementType(), index + 1));
					}
					IList list = (IList)owner;
					while (list.Count <= index)
					{
						GameObject element = new GameObject(names[i - 1] + list.Count);
						element.transform.SetParent(go.transform, false);
						list.Add(element.AddComponent(list.GetType().GetGenericArguments()[0]));
					}
					owner = list[index];
				}
				else
				{
					object[] owners = owner is GameObject ? go.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.gameObject == go).ToArray() : new[] { owner };
					foreach (object behaviour in owners)
					{
						foreach (FieldInfo field in behaviour.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
						{
							if (field.Name == names[i] || names[i] == "*" && IsSerializedReference(field))
							{
								owner = SetBlank(go, behaviour, field);
								ownerScript = behaviour;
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
	}

	private static bool IsSerializedReference(FieldInfo field)
	{
		bool serialized = field.IsPublic && !field.IsDefined(typeof(HideInInspector), false) || field.IsDefined(typeof(SerializeField), false);
		return serialized && (field.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(field.FieldType) || typeof(IList).IsAssignableFrom(field.FieldType));
	}

	private static object SetBlank(GameObject go, object script, FieldInfo field)
	{
		object value = field.GetValue(script);
		if (value == null && typeof(IList).IsAssignableFrom(field.FieldType))
		{
			value = field.FieldType.IsArray ? Array.CreateInstance(field.FieldType.GetElementType(), 0) : Activator.CreateInstance(field.FieldType);
			field.SetValue(script, value);
		}
		else if (value == null || value.Equals(null))
		{
			bool prefab = field.Name.EndsWith("Prefab") || prefabs.ContainsKey(field.Name);
			GameObject blank = prefab ? Resources.Load<GameObject>(field.Name) : new GameObject(field.Name);
			if (!prefab)
			{
				blank.transform.SetParent(go.transform, false);
			}
			value = field.FieldType == typeof(GameObject) ? blank : (object)(blank.GetComponent(field.FieldType) ?? blank.AddComponent(field.FieldType));
			field.SetValue(script, value);
		}
		return value;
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

	// The console's keys, each a tap of its key.
	private static void ReadKeys()
	{
		int c;
		while ((c = Console.In.Read()) >= 0)
		{
			KeyCode key = c == '\n' ? KeyCode.Return : (KeyCode)char.ToLowerInvariant((char)c);
			if (c != '\r' && Enum.IsDefined(typeof(KeyCode), key))
			{
				Engine.QueueKeyDown(key);
				Engine.QueueKeyUp(key);
			}
		}
	}
}
