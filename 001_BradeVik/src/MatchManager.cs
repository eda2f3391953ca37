/*
 * Mirrors a client-side game simulation into Unity objects for one match. Each frame, Update reads
 * the current MatchClient and diffs its newest GameState against the last one applied. It then
 * creates, replaces or queues removal of GameObjects keyed by entity id. Input from every active
 * local player becomes LocalCommand values for the IMatchGameMode chosen in Initialize from the
 * server's game mode, and that mode also receives each state change. The singleton deactivates
 * itself in Awake and stays inactive until Initialize turns it on. Pausing, the pause or spectate
 * menu, alerts and emotes, the reconnect warning and debug hotkeys all run from the same Update
 * pass.
 */
using System.Collections.Generic;
using System.IO;
using DG.Tweening;
using GameLogic;
using GameLogic.ServerCommands;
using GameLogic.Stats;
using GameLogic.Utility;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Extensions;
using BradeVik.KillerQueenX.Utility;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using MiteVik;
using System;
using MatchType = GameLogic.MatchType;
using Mathf = UnityEngine.Mathf;
using Player = GameLogic.Player;

public class MatchManager : MonoBehaviour
{

    /// <summary>
    /// Pairs the Unity object built for an entity with its EntityState component, which is null for
    /// objects without one. CommitEntityRemovals uses that component to return its cache to
    /// entityStateCachePool.
    /// </summary>
    public class GameObjectEntry
    {
        public GameObject gameObject;
        public EntityState entityState;
    }

    /// <summary>
    /// Result of GetEntityRelation. ThisPlayer takes precedence over the team checks, and None
    /// covers entities that have no team and aren't the local actor's.
    /// </summary>
    public enum EntityRelation { None, ThisPlayer, SameTeam, OpposingTeam }

    /// <summary>
    /// Intents handed to IMatchGameMode.ProcessLocalCommand together with the actor number and
    /// input id. Update raises them from button edges, and Submit, PlayAgain and Cancel can also
    /// come from UI clicks through ProcessUIClick.
    /// </summary>
    public enum LocalCommand
    {
        Pause,
        Tab,
        TertiaryAction,
        Cancel,
        Submit,
        PlayAgain,

        LeftAlert,
        RightAlert,
        TopAlert,
        BottomAlert,
        LeftEmote,
        RightEmote,
        TopEmote,
        BottomEmote,

        SelectLeft,
        SelectRight,
        SelectUp,
        SelectDown
    }

    public static byte version = 1;

    /// <summary>
    /// Chosen in Initialize from the server's game mode. It receives local commands, each applied
    /// state change and a per-frame Update call.
    /// </summary>
    public IMatchGameMode matchGameMode;

    /// <summary>
    /// Display objects keyed by entity id. Entries are added in ConfigureEntityRef and removed only
    /// by CommitEntityRemovals or ClearLocalGameState, so a stale id keeps its object until one of
    /// those runs.
    /// </summary>
    public Dictionary<uint, GameObjectEntry> gameObjects;
    /// <summary>
    /// Ids queued by RemoveGameObjectByEntityID. Nothing is destroyed until CommitEntityRemovals
    /// drains the list, so objects queued while UpdateEntities runs are destroyed right after it
    /// returns, in the same frame.
    /// </summary>
    public List<uint> entityIDsToRemove;
    /// <summary>
    /// Last snapshot applied to the display. UpdateLocalGameState diffs against it, and
    /// ReceiveGameState overwrites it with CopyTo afterwards.
    /// </summary>
    public GameState currentGameState;
    public bool showCurrentGameState = false;
    public AIGraphVisualizer aiGraphVisualizer;
    public WorldVisualizer worldVisualizer;
    public MatchScoreUI matchScoreUI;
    public Spectate spectateUI;

    public ObjectPool objectPool;
    public GameObject runnerPrefab;
    public GameObject warriorPrefab;
    public GameObject queenPrefab;
    public InMatchPingScreen inMatchPingScreen;
    /// <summary>
    /// Found by name in Initialize. canvasContainer and overlayContainer are its Container/Content
    /// and Container/Overlay children, and menus and score UI are parented under them.
    /// </summary>
    [HideInInspector]
    public GameObject canvas;
    [HideInInspector]
    public GameObject canvasContainer;

    [HideInInspector]
    private GameObject overlayContainer;
    private AudioEvent bumpEvent;

    /// <summary>
    /// Proxies GameManager.currentClient, so Update notices a client switch made elsewhere through
    /// previousClient.
    /// </summary>
    public BradeVik.KillerQueenX.MatchClient currentClient
    {
        get
        {
            return gameManager.currentClient;
        }
        set
        {
            gameManager.currentClient = value;
        }
    }

    /// <summary>
    /// Pause is read straight from Time.timeScale, and any non-zero scale counts as unpaused.
    /// Setting false restores a scale of exactly 1 rather than any earlier value.
    /// </summary>
    public bool isPaused
    {
        get
        {
            return Time.timeScale == 0;
        }
        set
        {
            Time.timeScale = value ? 0 : 1;
        }
    }
    /// <summary>
    /// Last seen value of clientState.paused. Update compares against it so the pause menu is shown
    /// or hidden only when the flag changes, not every frame.
    /// </summary>
    private bool inMenu = false;

    public PauseMenu pauseMenu = null;
    private Spectate_PauseMenu spectatePause = null;

    /// <summary>
    /// Local Match instance
    /// </summary>
    private static MatchManager matchManager;

    /// <summary>
    /// Singleton Instance
    /// </summary>
    public static MatchManager Instance => matchManager;

    /// <summary>
    /// SnailGate components created in UpdateLocalGameState, in creation order. ClearLocalGameState
    /// empties this list together with gameObjects.
    /// </summary>
    public List<SnailGate> snailGates = new List<SnailGate>();

    private ServerTimeDisplay serverTimeDisplay;

    /// <summary>
    /// Client seen on the previous Update. A mismatch with GameManager.currentClient means the
    /// displayed objects belong to another simulation, so they are cleared.
    /// </summary>
    private BradeVik.KillerQueenX.MatchClient previousClient;

    private GameManager gameManager;

    private InputManager inputManager;

    #region **** DEBUG ****

    /// <summary>
    /// DEBUG USAGE -- Handle DEBUG only click and hotkey events
    /// </summary>
    private void DEBUGHandleDebugInput()
    {
        // While the developer console is open, keystrokes belong to it, so none of the hotkeys
        // below fire.
        if (DevConView.Instance.IsOpen) return;

        // ---- Visualization Controls	
        if (Input.GetKeyUp(KeyCode.V)) // Interpolants
            currentClient.visualizeInterpolants = !currentClient.visualizeInterpolants;

        // The configuration and recording hotkeys are skipped while the debug camera is on, but
        // the V interpolant toggle above still works.
        if (!gameManager.cvars.debugCam)
        {
            DEBUGHandleGameConfigurationUpdate();
            DEBUGHandleRecordingInput();
        }
    }

    /// <summary>
    /// Writes the local simulation's stat tracker to MatchStats.json in the working directory,
    /// replacing any earlier file of that name.
    /// </summary>
    public void DEBUGExportStats()
    {
        Tracker statTracker = gameManager.localSim.game.statTracker;
        File.WriteAllBytes("MatchStats.json", statTracker.Serialize());
    }

    /// <summary>
    /// L exports the game configuration, and K loads it from disk and sends it to the server. Quote
    /// and Semicolon do the same for the animation configuration. In the editor the export is
    /// skipped, and the load reads the project asset path instead of the working directory.
    /// </summary>
    private void DEBUGHandleGameConfigurationUpdate()
    {
        if (Input.GetKeyUp(KeyCode.L))
        {
            if (Application.isEditor)
            {
                Debug.Log("Exporting GameConfiguration to root of project is not required when running the Unity editor.  Edit the Assets/Resources/JSON/GameConfiguration.json directly to make changes");
            }
            else
            {
                SerializerUtility.ExportResourceToFile(Game.staticPlatform, "GameConfiguration", "GameConfiguration.json");
                Debug.Log("Exported Game Configuration");
            }
        }

        if (Input.GetKeyUp(KeyCode.K))
        {
            // A missing file is only logged. Other exceptions from LoadFile or SendCommand are not
            // caught here.
            try
            {
                byte[] bytes;
                if (Application.isEditor)
                {
                    // In the editor the audio configuration is reloaded as well before the game
                    // configuration bytes are read and sent.
                    AudioConfig.Reload(Game.staticPlatform);
                    bytes = currentClient.gameLogic.platform.LoadFile(AssetSystem.GameConfigurationPath);
                }
                else
                {
                    bytes = currentClient.gameLogic.platform.LoadFile("GameConfiguration.json");
                }
                ServerCommand command = new ServerCommand();
                command.type = ServerCommand.Type.DEBUGUpdateGameConfiguration;
                command.command = bytes;
                // The raw file bytes travel as the command payload with reliable delivery, tagged
                // DEBUGUpdateGameConfiguration.
                currentClient.networkManager.SendCommand(command, SendCommandFlags.Reliable);

            }
            catch (FileNotFoundException)
            {
                Debug.Log("Could not find GameConfiguration.json");
            }
        }

        if (Input.GetKeyUp(KeyCode.Quote))
        {
            if (Application.isEditor)
            {
                Debug.Log("Exporting AnimationConfig to root of project is not required when running the Unity editor.  Edit the Assets/Resources/JSON/AnimationConfig.json directly to make changes");
            }
            else
            {
                SerializerUtility.ExportResourceToFile(Game.staticPlatform, "AnimationConfig", "AnimationConfig.json");
                Debug.Log("Exported Animation Configuration");
            }
        }

        if (Input.GetKeyUp(KeyCode.Semicolon))
        {
            try
            {
                byte[] animationBytes;
                if (Application.isEditor)
                {
                    animationBytes = currentClient.gameLogic.platform.LoadFile("Assets/Resources/JSON/AnimationConfig.json");
                }
                else
                {
                    animationBytes = currentClient.gameLogic.platform.LoadFile("AnimationConfig.json");
                }
                ServerCommand command = new ServerCommand();
                command.type = ServerCommand.Type.DEBUGUpdateAnimationConfig;
                command.command = animationBytes;
                Debug.Log("Loaded AnimationConfig");
                currentClient.networkManager.SendCommand(command, SendCommandFlags.Reliable);

            }
            catch (FileNotFoundException)
            {
                Debug.Log("Could not find AnimationConfig.json");
            }
        }
    }

    /// <summary>
    /// R toggles recording and T toggles playback, and each is refused while the other is active.
    /// The arrow keys scrub a loaded recording by restarting playback at a shifted tick.
    /// </summary>
    private void DEBUGHandleRecordingInput()
    {
        if (Input.GetKeyDown(KeyCode.R))
            if (!currentClient.recordState.isPlaying)
                if (!currentClient.recordState.isRecording)
                {
                    Debug.Log("Recording started");
                    currentClient.DEBUGStartRecording();
                }
                else
                {
                    Debug.Log("Recording stopped");
                    currentClient.DEBUGStopRecording();
                }

        if (Input.GetKeyDown(KeyCode.T))
            if (!currentClient.recordState.isRecording)
                if (!currentClient.recordState.isPlaying)
                {
                    Debug.Log("Playback started");
                    currentClient.DEBUGStartPlayback();
                }
                else
                {
                    Debug.Log("Playback stopped");
                    currentClient.DEBUGEStopPlayback();
                }

        // Recording scrubbing when playing a recording
        if (gameManager.isPlayingDebugRecording)
        {
            var interval = gameManager.cvars.playbackScrubbingInterval;

            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                var currentTick = gameManager.localSim.game.GetServerActor().simTick;
                var currentRecordingName = gameManager.localSim.game.debugGameRecorder.loadedRecording.name;

                // With an interval of 30, tick 100 restarts playback at tick 70. At tick 20 the
                // key press is ignored rather than clamped to the start.
                if (currentTick >= interval) // Don't rewind below tick 0
                {
                    var rewindCommand = new DEBUGRecordingCommand();
                    rewindCommand.recordingType = DEBUGRecordingCommand.Type.StartPlayback;
                    rewindCommand.recordingName = currentRecordingName;
                    rewindCommand.startTick = currentTick - interval;
                    rewindCommand.endTick = 0;

                    GameManager.GMInstance.networkManager.SendCommand(rewindCommand.Pack(), SendCommandFlags.Reliable);
                }
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                var currentTick = gameManager.localSim.game.GetServerActor().simTick;
                var currentRecordingName = gameManager.localSim.game.debugGameRecorder.loadedRecording.name;

                // Forward scrubbing applies no bound of its own: from tick 100 with an interval of
                // 30 it requests playback from tick 130.
                var skipAheadCommand = new DEBUGRecordingCommand();
                skipAheadCommand.recordingType = DEBUGRecordingCommand.Type.StartPlayback;
                skipAheadCommand.recordingName = currentRecordingName;
                skipAheadCommand.startTick = currentTick + interval;
                skipAheadCommand.endTick = 0;

                GameManager.GMInstance.networkManager.SendCommand(skipAheadCommand.Pack(), SendCommandFlags.Reliable);
            }
        }
    }

    #endregion

    /// <summary>
    /// Vibrates every joystick assigned to the Rewired player mapped to inputId, using the motor,
    /// intensity and duration from the game configuration. Joysticks without vibration support or
    /// motors are skipped, and a player with no joysticks gets nothing.
    /// </summary>
    public void VibrateForPlayer(int inputId)
    {
        IList<Joystick> joysticks = GameManager.GMInstance.inputManager.GetRewiredPlayerByInputId(inputId).controllers.Joysticks;
        foreach (var joystick in joysticks)
        {
            if (joystick.supportsVibration && joystick.vibrationMotorCount > 0)
            {
                joystick.SetVibration(
                    Game.gameConfiguration.vibrationParams.motor,
                    Game.gameConfiguration.vibrationParams.intensity,
                    Game.gameConfiguration.vibrationParams.duration
                );
            }
        }
    }

    #region Monobehaviour

    /// <summary>
    /// Keeps the first MatchManager as the singleton, and a second one destroys its whole
    /// GameObject. The survivor deactivates itself so its Update cannot run before Initialize has
    /// set gameManager and inputManager.
    /// </summary>
    void Awake()
    {
        if (matchManager != null && matchManager != this)
        {
            Destroy(this.gameObject);
            return;
        }

        matchManager = this;
        snailGates = new List<SnailGate>();

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Activates the manager, wires it to GameManager and InputManager, creates the bookkeeping
    /// collections and finds the canvas. Only when a client exists does it pick the game mode,
    /// build the level, decorations and menus, and start the mode. The level is looked up from
    /// gameManager.levelId.
    /// </summary>
    public void Initialize(int levelID)
    {
        if(!Game.gameConfiguration.gameParams.switchDemo)
        {
            Cursor.visible = true;
        }
        gameObject.SetActive(true);
        gameManager = GameManager.GMInstance;
        inputManager = gameManager.inputManager;
        inputManager.OnControllerDisconnect += ControllerDisconnected;
        inputManager.OnControllerReconnect += ControllerReconnected;

        gameObjects = new Dictionary<uint, GameObjectEntry>();
        // Every pooled cache is constructed with the same history length from
        // EntityInterpolater.EntityHistoryLengthRequired().
        entityStateCachePool = new ObjectPool<EntityState_Cache>(() => { return new EntityState_Cache(EntityInterpolater.EntityHistoryLengthRequired()); });
        entityIDsToRemove = new List<uint>();
        currentGameState = new GameState(); // Create a dummy game state so the first update is handled like delta data
        // The scene needs an object named Canvas with Container/Content and Container/Overlay
        // children; otherwise the lookups below hit a null reference.
        canvas = GameObject.Find("Canvas");
        canvasContainer = canvas.transform.Find("Container/Content").gameObject;
        overlayContainer = canvas.transform.Find("Container/Overlay").gameObject;

        // The reconnect warning starts hidden. CheckRankedWarningReconnectAlert shows and hides it
        // later.
        rankedWarningForReconnectAlert = Instantiate(rankedWarningForReconnectAlertPrefab, overlayContainer.transform);
        rankedWarningForReconnectAlert.gameObject.SetActive(false);

        // A GraphicRaycaster is added when missing, because Unity UI needs one on the canvas for
        // pointer clicks to reach its buttons.
        if (canvas.GetComponent<GraphicRaycaster>() == null)
        {
            canvas.AddComponent<GraphicRaycaster>();
        }

        // Any scene load clears every display object before the new scene starts.
        gameManager.OnLoadSceneStart += SceneLoadStart;
        
        if (currentClient != null)
        {
            GameState.GameMode gameMode = currentClient.gameLogic.gameState.gameMode;
            gameManager.lastMatchType = currentClient.gameLogic.gameState.matchType;
            // Level id 999 always uses NullMatchGameMode, whatever the server's game mode. Game
            // modes without a case below leave matchGameMode as it was.
            if (gameManager.levelId == 999)
            {
                matchGameMode = new NullMatchGameMode();
            }
            else
            {
                switch (gameMode)
                {
                    case GameState.GameMode.None:
                    case GameState.GameMode.WaitingForConnections:
                        {
                            matchGameMode = new NullMatchGameMode();
                            break;
                        }
                    case GameState.GameMode.TeamSelectionGallery:
                        {
                            matchGameMode = new TeamSelectionGalleryGameMode();
                            break;
                        }
                    case GameState.GameMode.SkinSelection:
                        {
                            matchGameMode = new SkinSelectionGameMode();
                            break;
                        }
                    // Match, NextLevel and Tutorial share MatchGameMode, and only the tutorial
                    // also turns name tags on.
                    case GameState.GameMode.Match:
                    case GameState.GameMode.NextLevel:
                    case GameState.GameMode.Tutorial:
                        {
                            matchGameMode = new MatchGameMode(inMatchPingScreen);
                            if (gameMode == GameState.GameMode.Tutorial)
                            {
                                currentClient.clientState.nameTagsOn = true;
                            }
                            break;
                        }
                    case GameState.GameMode.PostMatch:
                        {
                            // Entering PostMatch clears the client's pause flag, so Update hides
                            // any open pause menu on the next frame.
                            currentClient.clientState.paused = false;
                            matchGameMode = new PostMatchGameMode();
                            break;
                        }
                    case GameState.GameMode.RoleSelect:
                        {
                            matchGameMode = new RoleSelectGameMode();
                            break;
                        }
                    case GameState.GameMode.CustomMatchLobby:
                        {
                            matchGameMode = new CustomMatchLobbyGameMode();
                            break;
                        }
                }
            }

            // GetLevelById may return null, and then no level prefab or level-specific decoration
            // is created.
            GameLogic.Level level = GameLogic.Level.GetLevelById(gameManager.levelId);

            if (level != null && level.tiledLevel)
            {
                LoadTiledLevel(level);
                // The cast relies on the switch above having created a MatchGameMode for NextLevel
                // and Tutorial.
                if (currentClient.gameLogic.gameState.gameMode == GameState.GameMode.NextLevel || currentClient.gameLogic.gameState.gameMode == GameState.GameMode.Tutorial)
                    ((MatchGameMode)matchGameMode).InitNextLevel(this);
            }

            // Per-level decorations: snail temple gets smoke, star gets hut lights and a star
            // controller, and ids 101, 102 and 108 get a tutorial controller whose role is Runner,
            // Warrior or Queen respectively. Each is parented under a path inside TiledMap, the
            // name LoadTiledLevel gives the level root.
            if (level != null && level.id == GameLogic.Level.GetLevelByShortHand("snailTemple").id)
            {
                GameObject temple = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("SmokeAnimation", "Assets/Prefabs/BGElements/SmokeAnimation.prefab"));
                GameObject parentObject = GameObject.Find("TiledMap/BGElements/smokeAnimation/TileObject");

                temple.transform.SetParent(parentObject.transform, false);
                temple.transform.localPosition = Vector3.zero;
                temple.transform.localScale = new Vector3(22, 22, 22);
            }
            if (level != null && level.id == GameLogic.Level.GetLevelByShortHand("star").id)
            {
                GameObject HutLights = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("HutLights", "Assets/Prefabs/BGElements/HutLights.prefab"));
                GameObject parentObject = GameObject.Find("TiledMap/Trees2");

                HutLights.transform.SetParent(parentObject.transform, false);
                HutLights.transform.localPosition = Vector3.zero;
                HutLights.transform.localScale = new Vector3(22, 22, 22);

                GameObject StarController = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("StarController", "Assets/Prefabs/BGElements/StarController.prefab"));
                GameObject stars = GameObject.Find("TiledMap/Stars");

                StarController.transform.SetParent(stars.transform, false);
                StarController.transform.localPosition = Vector3.zero;
            }
            if (level != null && (level.id == 101 || level.id == 102 || level.id == 108))
            {
                GameObject Controller = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("Controller", "Assets/Prefabs/Tutorial/Controller.prefab"));
                GameObject parentObject = GameObject.Find("TiledMap/Controller");
                TutorialControllerPlacement TCP = Controller.GetComponent<TutorialControllerPlacement>();
                if (level.id == 101) TCP.role = Entity.EntityType.Runner;
                if (level.id == 102) TCP.role = Entity.EntityType.Warrior;
                if (level.id == 108) TCP.role = Entity.EntityType.Queen;
                TCP.transform.SetParent(parentObject.transform, false);
                TCP.transform.localPosition = Vector3.zero;
                TCP.transform.localScale = new Vector3(22, 22, 22);
            }
            
            // Spectators playing back a recording get the spectate pause menu, and everyone else
            // gets the normal one, whose exit button is routed to OnExitMatchClicked. Update
            // chooses between the two menus by the same isPlayingSpectateRecording flag.
            if (gameManager.isPlayingSpectateRecording)
            {
                GameObject spectatePauseObj = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("SpectatePause", "Assets/Prefabs/UI/SpectatePause.prefab"));
                spectatePause = spectatePauseObj.GetComponent<Spectate_PauseMenu>();
                spectatePause.transform.localPosition = Vector3.zero;
                spectatePause.transform.localScale = Vector3.one;
                // SetParent with worldPositionStays false keeps the local position and scale set
                // above, now relative to the overlay.
                spectatePause.transform.SetParent(overlayContainer.transform, false);
            }
            else
            {
                GameObject pauseMenuObj = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("PauseMenu", "Assets/Prefabs/UI/PauseMenu.prefab"));
                pauseMenu = pauseMenuObj.GetComponent<PauseMenu>();
                pauseMenu.transform.localPosition = Vector3.zero;
                pauseMenu.transform.localScale = Vector3.one;
                pauseMenu.transform.SetParent(overlayContainer.transform, false);
                pauseMenu.OnExitMatchClicked += OnExitMatchClicked;
            }

            // Controls are switched to the mode's scheme before the mode's Start runs.
            EnableControlsForCurrentGameMode();

            matchGameMode.Start(this);

            // Reports the current game state to the platform client for in-game presence.
            gameManager.platformClient.UpdateInGamePresence(currentClient.gameLogic.gameState);

            GameObject s = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("ServerTimeDisplay"));
            serverTimeDisplay = s.GetComponent<ServerTimeDisplay>();

            // Loaded once here and played in UpdateLocalGameState for every head bounce event.
            bumpEvent = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.warriorBump);

            if (aiGraphVisualizer != null)
            {
                aiGraphVisualizer.Initialize();
            }
        }
    }

    /// <summary>
    /// Routes the pause menu's exit by match type. In a Client match, the party leader unpauses and
    /// sends EndMatch, except in the lobby or skin selection, where the leader quits like any other
    /// member. In an Online match, the player sends LeaveMatch and then the remote connection is
    /// told it is disconnecting. In any other match type, the tutorial returns to tutorial
    /// selection and anything else quits.
    /// </summary>
    private void OnExitMatchClicked()
    {
        switch(currentClient.gameLogic.gameState.matchType)
        {
            case MatchType.Client:
                {
                    if (currentClient.IsPartyLeader() && currentClient.gameLogic.gameState.gameMode != GameState.GameMode.CustomMatchLobby && currentClient.gameLogic.gameState.gameMode != GameState.GameMode.SkinSelection)
                    {
                        currentClient.clientState.paused = false;
                        SendEndMatchCommand();
                    }
                    else
                    {
                        GameManager.GMInstance.Quit();
                    }
                    break;
                }
            case MatchType.Online:
                {
                    SendLeaveMatchCommand();
                    GameManager.GMInstance.remoteNetworkManager.ServerDisconnecting();
                    break;
                }
            default:
                {
                    if(currentClient.gameLogic.gameState.gameMode == GameState.GameMode.Tutorial)
                    {
                        GameManager.GMInstance.StartTutorialSelection();
                    }
                    else
                    {
                        GameManager.GMInstance.Quit();
                    }
                    break;
                }

        }
    }

    private void SendLeaveMatchCommand()
    {
        var endMatchCommand = new ServerCommand() { type = ServerCommand.Type.LeaveMatch };
        GameManager.GMInstance.networkManager.SendCommand(endMatchCommand, SendCommandFlags.Reliable);
    }

    private void SendEndMatchCommand()
    {
        var endMatchCommand = new ServerCommand() { type = ServerCommand.Type.EndMatch };
        GameManager.GMInstance.networkManager.SendCommand(endMatchCommand, SendCommandFlags.Reliable);
    }

    /// <summary>
    /// Hooked to GameManager.OnLoadSceneStart in Initialize and unhooked in OnDestroy.
    /// </summary>
    private void SceneLoadStart()
    {
        ClearLocalGameState();
    }

    /// <summary>
    /// Undoes the subscriptions made in Initialize. Each is guarded because a duplicate destroyed
    /// in Awake, or a manager that was never initialized, has none of them set.
    /// </summary>
    void OnDestroy()
    {
        if (inputManager != null)
        {
            inputManager.OnControllerDisconnect -= ControllerDisconnected;
            inputManager.OnControllerReconnect -= ControllerReconnected;
        }

        if (gameManager != null)
        {
            gameManager.OnLoadSceneStart -= SceneLoadStart;
        }

        if (matchGameMode != null)
        {
            matchGameMode.OnDestroy();
        }

        if(pauseMenu != null)
        {
            pauseMenu.OnExitMatchClicked -= OnExitMatchClicked;
        }
    }

    private bool sceneInitialized = false;

    /// <summary>
    /// Per-frame pipeline. Nothing runs while a scene loads or when there is no client. Otherwise
    /// it runs, in order: a clear on client change, the reconnect warning, pause menu transitions,
    /// visualizers and the server time display. From the second frame on, while the game runs, it
    /// then does state diffing, entity history, prediction, local input and entity updates.
    /// </summary>
    void Update()
    {
        if (gameManager.loadingScene) return;

        if (gameManager.currentClient == null)
        {
            return;
        }
        // When the client object changes, the existing objects belong to the old simulation, so
        // they are destroyed and the diff restarts from a fresh state.
        if (previousClient != gameManager.currentClient)
        {
            ClearLocalGameState();

        }

        previousClient = currentClient;

        Game game = currentClient.gameLogic;

        // The reconnect warning is checked only in online matches while in the Match game mode.
        if (game.gameState.matchType == MatchType.Online && game.gameState.gameMode == GameState.GameMode.Match)
        {
            CheckRankedWarningReconnectAlert(game);
        }

        // Pausing gives the main controller UI controls, and unpausing restores the controller
        // scheme of the current game mode.
        if (inMenu != currentClient.clientState.paused)
        {
            inMenu = currentClient.clientState.paused;
            if (inMenu)
            {
                inputManager.EnableUIControlsForMainController();
                if (gameManager.isPlayingSpectateRecording)
                {
                    spectatePause.Show();
                }
                else
                {
                    pauseMenu.Show(game);
                }
            }
            else
            {
                EnableControlsForCurrentGameMode();
                if (gameManager.isPlayingSpectateRecording)
                {
                    spectatePause.Hide();
                }
                else
                {
                    pauseMenu.Hide();
                }
            }
        }

        if (aiGraphVisualizer != null)
        {
            aiGraphVisualizer.currentClient = currentClient;
            aiGraphVisualizer.currentGameState = currentGameState;
        }

        if (worldVisualizer != null && worldVisualizer.activated && currentClient != null)
        {
            worldVisualizer.game = currentClient.gameLogic;
        }

        // The server time display refreshes every frame, including the first one before the scene
        // block below runs.
        serverTimeDisplay.UpdateStats(game, currentClient.actorNr, gameManager.isSpectator);

        // sceneInitialized is set only at the end of Update, so the first frame after activation
        // skips this block.
        if (sceneInitialized && gameManager.running)
        {
            // The tick pair decides the work. A lower current tick means a rollback, so the state
            // is cleared rather than diffed, and a higher one means a new state is applied. An
            // equal tick applies no state, but history, prediction and entity updates still run.
            if (currentClient.currSimTick < currentClient.prevSimTick)
            {
                // We rolled all the way back! GameState delta will be meaningless, clear out game state to the empty state
                ClearLocalGameState();
            }
            else
            if (currentClient.currSimTick > currentClient.prevSimTick)
            {
                // Process required game state before updating display entities
                ReceiveGameState(currentClient.gameLogic.gameState);
            }

            // Entity position history - must be updated every frame for accurate interpolation
            currentClient.SaveEntityHistory(this);

            // Predicted input response
            if (currentClient.predictedInputEnabled)
            {
                currentClient.PredictInput(this);
            }
            #region Local Actor and Input Commands

            // Once any win condition is set, the client is unpaused every frame, and the Start
            // check below refuses to pause again.
            if (game.gameState.matchState.endGameState.winCondition != GameState.WinCondition.None)
            {
                currentClient.clientState.paused = false;
            }

            // Each active local player is handled in turn. Commands carry the client's actor
            // number plus that player's inputId, so the game mode can tell local players apart.
            List<InputManager.PlayerMap> players = inputManager.ActivePlayers();

            for (int i = 0; i < players.Count; i++)
            {
                InputManager.PlayerMap pm = players[i];

                // Only inputId 0 can toggle pause, on release of Start, and never after a win or
                // in PostMatch.
                if (game.gameState.matchState.endGameState.winCondition == GameState.WinCondition.None &&
                    inputManager.GetButtonUp(pm, InputButton.Start) &&
                    pm.inputId == 0 && game.gameState.gameMode != GameState.GameMode.PostMatch)
                {
                    currentClient.clientState.paused = !currentClient.clientState.paused;
                }

                if (inputManager.GetButtonUp(pm, InputButton.CycleTab))
                {
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.Tab, currentClient.actorNr, pm.inputId);
                }

                // In the switch demo, quitting needs three pairs held for 3 seconds at once:
                // Accept or AcceptHold, DashHold or Cancel, and ChargeHold or action id 40. The
                // pairs are joined with the non-short-circuit &, so every check is evaluated each
                // frame.
                if (Game.gameConfiguration.gameParams.switchDemo)
                {
                    var switchHoldTime = 3.0f;
                    bool demoQuit = (inputManager.GetButtonHeld(pm, InputButton.AcceptHold, switchHoldTime) || inputManager.GetButtonHeld(pm, InputButton.Accept, switchHoldTime))
                        & (inputManager.GetButtonHeld(pm, InputButton.DashHold, switchHoldTime) || inputManager.GetButtonHeld(pm, InputButton.Cancel, switchHoldTime))
                        & (inputManager.GetButtonHeld(pm, InputButton.ChargeHold, switchHoldTime) || inputManager.GetButtonHeld(pm, 40, switchHoldTime));

                    if (demoQuit)
                    {
                        gameManager.Quit();
                    }
                }

                // Alerts take priority: if any alert fires for this player this frame, emotes and
                // the HiveTunnelHold tertiary action are skipped. Several alert directions can
                // still fire in the same frame.
                var responseInProgress = false;

                if (Game.gameConfiguration.nonVerbalCommunication.alertsEnabled)
                {
                    var emoteButtonHeld = inputManager.GetButton(pm, InputButton.AlertMenu);
                    // A direction counts only when it came from the keyboard or while the alert
                    // menu button is held, so controller directions alone never fire alerts.
                    if( inputManager.GetButtonDown(pm, InputButton.AlertUp) && (pm.player.IsCurrentInputSource(InputButton.AlertUp, ControllerType.Keyboard) || emoteButtonHeld))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.TopAlert, currentClient.actorNr, pm.inputId);
                        responseInProgress = true;
                    }
                        
                    if (inputManager.GetButtonDown(pm, InputButton.AlertRight) && (pm.player.IsCurrentInputSource(InputButton.AlertRight, ControllerType.Keyboard) || emoteButtonHeld))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.RightAlert, currentClient.actorNr, pm.inputId);
                        responseInProgress = true;
                    }

                    if (inputManager.GetButtonDown(pm, InputButton.AlertLeft) && (pm.player.IsCurrentInputSource(InputButton.AlertLeft, ControllerType.Keyboard) || emoteButtonHeld))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.LeftAlert, currentClient.actorNr, pm.inputId);
                        responseInProgress = true;
                    }

                    if (inputManager.GetButtonDown(pm, InputButton.AlertDown) && (pm.player.IsCurrentInputSource(InputButton.AlertDown, ControllerType.Keyboard) || emoteButtonHeld))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.BottomAlert, currentClient.actorNr, pm.inputId);
                        responseInProgress = true;
                    }
                }

                var emoteSelected = false;

                // Don't listen for emote commands if player is in the middle of an alert response, or similar

                if (!responseInProgress && Game.gameConfiguration.nonVerbalCommunication.emotesEnabled)
                {
                    // Same rule as for alerts, with the emote menu button as the modifier.
                    var emoteButtonHeld = inputManager.GetButton(pm, InputButton.EmoteMenu);
                    if( inputManager.GetButtonDown(pm, InputButton.EmoteTop) && (pm.player.IsCurrentInputSource(InputButton.EmoteTop, ControllerType.Keyboard) || emoteButtonHeld) )
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.TopEmote, currentClient.actorNr, pm.inputId);
                        emoteSelected = true;
                    }

                    if (inputManager.GetButtonDown(pm, InputButton.EmoteRight) && (pm.player.IsCurrentInputSource(InputButton.EmoteRight, ControllerType.Keyboard) || emoteButtonHeld))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.RightEmote, currentClient.actorNr, pm.inputId);
                        emoteSelected = true;
                    }

                    if (inputManager.GetButtonDown(pm, InputButton.EmoteLeft) && (pm.player.IsCurrentInputSource(InputButton.EmoteLeft, ControllerType.Keyboard) || emoteButtonHeld))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.LeftEmote, currentClient.actorNr, pm.inputId);
                        emoteSelected = true;
                    }

                    if (inputManager.GetButtonDown(pm, InputButton.EmoteBottom) && (pm.player.IsCurrentInputSource(InputButton.EmoteBottom, ControllerType.Keyboard) || emoteButtonHeld))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.BottomEmote, currentClient.actorNr, pm.inputId);
                        emoteSelected = true;
                    }
                }

                // Fires once on the press edge of HiveTunnelHold, when it is held now but wasn't
                // in the previous frame. Act0 below raises the same command independently, so both
                // can fire in one frame.
                if (!responseInProgress && !emoteSelected &&
                !inputManager.GetButtonPrev(pm, InputButton.HiveTunnelHold) &&
                inputManager.GetButton(pm, InputButton.HiveTunnelHold))
                {
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.TertiaryAction, currentClient.actorNr, pm.inputId);
                }

                // In SkinSelection and CustomMatchLobby, Cancel acts on press. In every other mode it must be
                // held for 2, or come from a UI click.
                if (game.gameState.gameMode == GameState.GameMode.SkinSelection || game.gameState.gameMode == GameState.GameMode.CustomMatchLobby)
                {
                    if (inputManager.GetButtonDown(pm, InputButton.Cancel))
                    {
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.Cancel, currentClient.actorNr, pm.inputId);
                    }
                }
                else
                {
                    // A click flag is cleared by the first player whose check sees it, so one UI
                    // click yields one command, attributed to that player's inputId. With no
                    // active players the flags stay set until a player appears.
                    if (inputManager.GetButtonHeld(pm, InputButton.Cancel, 2) || cancelClicked)
                    {
                        cancelClicked = false;
                        matchGameMode.ProcessLocalCommand(this, LocalCommand.Cancel, currentClient.actorNr, pm.inputId);
                    }
                }

                if (inputManager.GetButtonDown(pm, InputButton.Act0))
                {
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.TertiaryAction, currentClient.actorNr, pm.inputId);
                }

                // A controller press and a UI rematch click both end in Submit.
                if (inputManager.GetButtonDown(pm, InputButton.Accept) || rematchClicked)
                {
                    rematchClicked = false;
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.Submit, currentClient.actorNr, pm.inputId);
                }
                if (inputManager.GetButtonDown(pm, InputButton.Dash) || replayClicked)
                {
                    replayClicked = false;
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.PlayAgain, currentClient.actorNr, pm.inputId);
                }

                // Positive Horizontal selects right and negative selects left; positive Vertical
                // selects up and negative selects down.
                if (inputManager.GetButtonDown(pm, InputButton.Horizontal))
                {
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.SelectRight, currentClient.actorNr, pm.inputId);
                }

                if (inputManager.GetNegativeButtonDown(pm, InputButton.Horizontal))
                {
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.SelectLeft, currentClient.actorNr, pm.inputId);
                }

                if (inputManager.GetButtonDown(pm, InputButton.Vertical))
                {
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.SelectUp, currentClient.actorNr, pm.inputId);
                }

                if (inputManager.GetNegativeButtonDown(pm, InputButton.Vertical))
                {
                    matchGameMode.ProcessLocalCommand(this, LocalCommand.SelectDown, currentClient.actorNr, pm.inputId);
                }
            }
            #endregion

            // Entities update before removals are committed, so anything queued during
            // UpdateEntities is destroyed in this frame. The game mode updates last with the
            // frame's delta time.
            if (!gameManager.loadingScene)
            {
                currentClient.UpdateEntities(this);
                CommitEntityRemovals();
                matchGameMode.Update(Time.deltaTime);
            }
        }


        sceneInitialized = true;
    }

    private bool cancelClicked = false;
    private bool replayClicked = false;
    private bool rematchClicked = false;

    /// <summary>
    /// Lets UI buttons stand in for controller buttons. The int is compared with InputButton values
    /// and sets a flag that the next Update consumes. Values other than Accept, Dash and Cancel are
    /// ignored.
    /// </summary>
    public void ProcessUIClick(int action)
    {
        switch(action)
        {
            case (int)InputButton.Accept:
                rematchClicked = true;
                break;
            case (int)InputButton.Dash:
                replayClicked = true;
                break;
            case (int)InputButton.Cancel:
                cancelClicked = true;
                break;
        }
    }
    #endregion
    #region Utility


    /// <summary>
    /// Team colours come from currentGameState, the last applied snapshot. Example: an entity of
    /// actor 3 viewed by actor 3 is ThisPlayer regardless of team. A teamed entity of actor 5 is
    /// SameTeam only if actor 3 has the same colour, otherwise OpposingTeam.
    /// </summary>
    public EntityRelation GetEntityRelation(Entity entity)
    {
        EntityRelation relation = EntityRelation.None;

        // Your entity
        if (entity.actorNr == currentClient.actorNr)
        {
            relation = EntityRelation.ThisPlayer;
        }
        else
        // Entity on your team
        if (entity.teamColor != Team.None)
        {
            if (currentGameState.GetActorTeamColor(currentClient.actorNr) == entity.teamColor)
            {
                relation = EntityRelation.SameTeam;
            }
            else
            {
                // On the opposite team
                relation = EntityRelation.OpposingTeam;
            }
        }

        return relation;
    }
    #endregion

    /// <summary>
    /// Prefab for the reconnect warning. Initialize instantiates it once under the overlay.
    /// </summary>
    [SerializeField]
    private RankedWarningForReconnectAlert rankedWarningForReconnectAlertPrefab;
    public RankedWarningForReconnectAlert rankedWarningForReconnectAlert;
    /// <summary>
    /// Counts players in the first playerCount slots, where anyone not on Red counts as blue. When
    /// a side has nobody, the warning is shown for that side, Blue when both are empty. It is
    /// hidden once both sides have someone. Example: 3 red and 0 blue shows Blue, and a later 3 red
    /// and 1 blue hides it.
    /// </summary>
    void CheckRankedWarningReconnectAlert(Game game)
    {
        int teamBlueCount = 0, teamRedCount = 0;
        for (int i = 0; i < game.gameState.playerCount; i++)
        {
            if (game.gameState.players[i].team == Team.Red) teamRedCount++;
            else teamBlueCount++;
        }

        if (!rankedWarningForReconnectAlert.gameObject.activeSelf)
        {
            if (teamBlueCount == 0 || teamRedCount == 0)
            {
                Team.Color teamColor = teamBlueCount == 0 ? Team.Color.Blue : Team.Color.Red;
                rankedWarningForReconnectAlert.Show(teamColor);
            }
        }
        else
        {
            if (teamBlueCount != 0 && teamRedCount != 0)
                rankedWarningForReconnectAlert.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Returns null for ids with no entry. An id queued for removal still returns its object until
    /// CommitEntityRemovals runs.
    /// </summary>
    public GameObject GetGameObjectByEntityID(uint entityID)
    {
        GameObject gameObject = null;
        GameObjectEntry entry = null;
        gameObjects.TryGetValue(entityID, out entry);
        if (entry != null)
        {
            gameObject = entry.gameObject;
        }

        return gameObject;
    }

    /// <summary>
    /// Only ids with an entry are queued. The same id can be queued twice, and the second copy is
    /// skipped in CommitEntityRemovals because the entry is already gone by then.
    /// </summary>
    public void RemoveGameObjectByEntityID(uint entityID)
    {
        GameObjectEntry entry = null;
        gameObjects.TryGetValue(entityID, out entry);
        if (entry != null)
        {
            entityIDsToRemove.Add(entityID);
        }
    }

    /// <summary>
    /// For each queued id still present, it returns the EntityState cache to the pool, destroys the
    /// object and drops the entry. The queue is then emptied.
    /// </summary>
    private void CommitEntityRemovals()
    {
        foreach (uint entityID in entityIDsToRemove)
        {
            GameObjectEntry entry = null;
            gameObjects.TryGetValue(entityID, out entry);
            if (entry != null)
            {
                EntityState entityState = entry.entityState;
                if (entityState != null)
                {
                    entityStateCachePool.Free(entityState.cache);
                }
                Destroy(entry.gameObject);
                gameObjects.Remove(entityID);
            }
        }
        entityIDsToRemove.Clear();
    }

    /// <summary>
    /// Instantiates the level prefab from the Tiled2Unity path, sets its x and y to fixed values
    /// while keeping its z, and renames it TiledMap so Initialize can find decoration parents by
    /// path. Every child of ThreeWaysToWinHive must carry a SpriteMask, whose custom range is
    /// switched on with the ThreeWaysBackground layer as its front.
    /// </summary>
    private void LoadTiledLevel(GameLogic.Level level)
    {
        string levelAssetPath = "Assets/Tiled2Unity/Prefabs/" + level.assetName + ".prefab";
        GameObject levelPrefab = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>(level.assetName, levelAssetPath));
        var offset = levelPrefab.transform.position;
        var halfXDimension = 21.818182f;
        levelPrefab.transform.position = new Vector3(0.0f - halfXDimension, 12.27f, offset.z); // Automatically adjust x offset
        levelPrefab.name = "TiledMap";
        Transform threeWaysToWinHive = levelPrefab.transform.Find("ThreeWaysToWinHive");
        for(int i = 0; i < threeWaysToWinHive.transform.childCount; i++)
        {
            var sMask = threeWaysToWinHive.GetChild(i).GetComponent<SpriteMask>();
            sMask.isCustomRangeActive = true;
            sMask.frontSortingLayerID = SortingLayer.NameToID("ThreeWaysBackground");
        }
    }

    /// <summary>
    /// Returns the team of the first player in currentGameState whose actor number matches the
    /// client, or Team.Color.None when the actor isn't listed.
    /// </summary>
    public Team.Color GetCurrentActorTeam()
    {
        foreach (Player player in currentGameState.players)
        {
            if (player.actorNr == currentClient.actorNr)
            {
                return player.team;
            }
        }
        return Team.Color.None;
    }

    /// <summary>
    /// Same lookup as GetCurrentActorTeam but returns the display nickname, with a fixed
    /// placeholder string when the actor isn't listed.
    /// </summary>
    public string GetCurrentPlayerName()
    {
        foreach (Player player in currentGameState.players)
        {
            if (player.actorNr == currentClient.actorNr)
            {
                return player.displayNickname;
            }
        }
        return "no player found";
    }
    /// <summary>
    /// Scratch lists reused by every UpdateLocalGameState call. Their contents are valid only until
    /// the next call.
    /// </summary>
    List<Entity> entitiesAdded = new List<Entity>();
    List<Entity> entitiesReplaced = new List<Entity>();

    /// <summary>
    /// Compares the first 500 entity slots of two states slot by slot. A slot counts as added when
    /// it is newly in use or now holds a different id. The same id in use in both with a changed
    /// type counts as both added and replaced. Slots that fall out of use are not reported.
    /// Example: slot 7 holding id 12 as a Berry, then id 12 as a Warrior, lands in both lists;
    /// holding id 15 instead lands only in added.
    /// </summary>
    private void GetEntityEvents(List<Entity> entitiesAdded, List<Entity> entitiesReplaced, GameState newGameState, GameState oldGameState)
    {
        entitiesAdded.Clear();
        entitiesReplaced.Clear();

        for (int i = 0; i < 500; i++)
        {
            Entity newEntity = newGameState.entities[i];
            Entity oldEntity = oldGameState.entities[i];

            if ((newEntity.inUse && (newEntity.id != oldEntity.id)) ||
                (newEntity.inUse && !oldEntity.inUse))
            {
                entitiesAdded.Add(newGameState.entities[i]);
            }
            else if (newEntity.inUse && oldEntity.inUse)
            {
                if (newEntity.entityType != oldEntity.entityType)
                {
                    entitiesAdded.Add(newGameState.entities[i]);
                    entitiesReplaced.Add(newGameState.entities[i]);
                }
            }
        }
    }

    /// <summary>
    /// Updates the local game state from a received game state.
    /// </summary>
    /// <param name="newGameState"></param>
    public void UpdateLocalGameState(GameState newGameState)
    {
        // Keeps the sound system's mute state matching the state's audioEnabled flag, acting only
        // when the two differ.
        if (newGameState.audioEnabled && SoundManager.IsMuted())
        {
            SoundManager.EnableSoundImmediate();
        }
        else if (!newGameState.audioEnabled && !SoundManager.IsMuted())
        {
            SoundManager.DisableSoundImmediate();
        }

        GetEntityEvents(entitiesAdded, entitiesReplaced, newGameState, currentGameState);

        // Replaced ids are removed and committed before the adds, because an add is skipped while
        // a live entry exists for the id. Example: id 12 turning from Berry to Warrior loses its
        // Berry object here, so the loop below can build the Warrior.
        foreach (Entity entity in entitiesReplaced)
        {
            if (gameObjects.ContainsKey(entity.id) && (gameObjects[entity.id] != null))
            {
                RemoveGameObjectByEntityID(entity.id);
            }
        }

        CommitEntityRemovals();

        foreach (Entity entity in entitiesAdded)
        {
            bool okToAdd = true;
            // An entry that is null is dropped and rebuilt, while a live entry means the object
            // already exists and nothing is created.
            if (gameObjects.ContainsKey(entity.id))
            {
                if (gameObjects[entity.id] == null)
                {
                    gameObjects.Remove(entity.id);
                }
                else
                {
                    okToAdd = false;
                }
            }
            if (okToAdd)
            {
                GameObject go = null;
                // Most types load a prefab by asset name, while the player roles come from
                // ObjectPool.Spawn. Death animations, laser shots and wall blasts are placed at
                // the entity position here. Types with no case create nothing.
                switch (entity.entityType)
                {
                    case Entity.EntityType.Runner:
                        go = CreateRunnerPrefab(entity);
                        break;
                    case Entity.EntityType.Warrior:
                        go = CreateWarriorPrefab(entity);
                        break;
                    case Entity.EntityType.Queen:
                        go = CreateQueenPrefab(entity);
                        break;
                    case Entity.EntityType.Berry:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("Berry"));
                        break;
                    case Entity.EntityType.BerryStack:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("BerryStack"));
                        break;
                    case Entity.EntityType.BerryDeposit:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("BerryDeposit"));
                        break;
                    case Entity.EntityType.TransformGate:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("TransformGate", "Assets/Prefabs/TransformGate.prefab"));
                        break;
                    case Entity.EntityType.Snail:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("Snail", "Assets/Prefabs/Snail.prefab"));
                        break;
                    case Entity.EntityType.SnailGate:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("SnailGate", "Assets/Prefabs/SnailGate.prefab"));
                        // Gates are also collected in snailGates alongside their gameObjects
                        // entry.
                        snailGates.Add(go.GetComponent<SnailGate>());
                        break;
                    case Entity.EntityType.BaseAlert:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("BaseAlert"));
                            break;
                        }
                    case Entity.EntityType.StartGate:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("StartGate"));
                            break;
                        }
                    case Entity.EntityType.DeathAnimationWarrior:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("WarriorDeathAnimation", "Assets/Prefabs/WarriorDeathAnimation.prefab"));
                            go.transform.position = entity.pos.ToUnityV2();
                        }
                        break;
                    case Entity.EntityType.DeathAnimationRunner:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("RunnerDeathAnimation", "Assets/Prefabs/RunnerDeathAnimation.prefab"));
                            go.transform.position = entity.pos.ToUnityV2();
                        }
                        break;
                    case Entity.EntityType.DeathAnimationQueen:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("QueenDeathAnimation", "Assets/Prefabs/QueenDeathAnimation.prefab"));
                            go.transform.position = entity.pos.ToUnityV2();
                        }
                        break;
                    case Entity.EntityType.LaserShot:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("LaserShot", "Assets/Prefabs/LaserShot.prefab"));
                            go.transform.position = entity.pos.ToUnityV2();
                        }
                        break;
                    case Entity.EntityType.LaserWallBlast:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("LaserWallBlast"));
                        go.transform.position = entity.pos.ToUnityV2();
                        break;
                    case Entity.EntityType.QueenSpawn:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("QueenSpawn", "Assets/Prefabs/QueenSpawn.prefab"));
                        }
                        break;
                    case Entity.EntityType.HitBox:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("HitBox"));
                        }
                        break;
                    case Entity.EntityType.AttackVolume:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("AttackVolume", "Assets/Prefabs/AttackVolume.prefab"));
                        }
                        break;
                    case Entity.EntityType.Dust:
                        {
                            go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("Dust", "Assets/Prefabs/Dust.prefab"));
                        }
                        break;
                    case Entity.EntityType.LaserMuzzleFlash:
                        go = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("LaserMuzzleFlash"));
                        break;
                    // The effect is placed at the entity and rotated from radians to degrees, so
                    // π/2 becomes 90. Because go stays null, it gets no gameObjects entry, and no
                    // code in this class ever removes it.
                    case Entity.EntityType.GlanceEvent:
                        {
                            GameObject glanceEffect;
                            if (entity.glanceType == Entity.GlanceType.Bump)
                            {
                               glanceEffect = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("GlanceEffectBump"));
                            }
                            else
                            {
                                glanceEffect = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("GlanceEffectNormal"));
                            }
                            glanceEffect.transform.position = entity.pos.ToUnityV2();
                            glanceEffect.transform.rotation = Quaternion.Euler(0, 0, entity.rotationInRadians * 180 / Mathf.PI);
                            break;
                        }
                    case Entity.EntityType.HeadBounceEvent:
                    {
                        // A head bounce only plays the bump sound, passing the entity's x position
                        // divided by 22, and creates no object.
                        SoundManager.PlaySFX(
                            bumpEvent,
                            entity.pos.ToUnityV2().x / 22f // Only care about the x axis
                        );
                        break;
                    }
                    default:
                        break;
                }
                // Registers the object under the entity id, overwriting any existing entry for
                // that id.
                if (go != null)
                {
                    ConfigureEntityRef(entity, go);
                }
            }
        }
    }

    /// <summary>
    /// Wraps the object in an entry. When it has an EntityState, the method takes a cache from the
    /// pool, tags it with the entity id, and hands the state this client, the id and the cache. The
    /// cache goes back to the pool in CommitEntityRemovals.
    /// </summary>
    private void ConfigureEntityRef(Entity entity, GameObject go)
    {
        GameObjectEntry entry = new GameObjectEntry();
        entry.gameObject = go;
        entry.entityState = go.GetComponent<EntityState>();

        if (entry.entityState != null)
        {
            var cache = entityStateCachePool.New();
            cache.Init(entity.id);
            entry.entityState.matchClient = currentClient;
            entry.entityState.entityID = entity.id;
            entry.entityState.Init(cache);
        }
        gameObjects[entity.id] = entry;
    }

    /// <summary>
    /// Player role objects come from ObjectPool.Spawn with the prefab assigned in the inspector.
    /// </summary>
    private GameObject CreateWarriorPrefab(Entity entity)
    {
        return ObjectPool.Spawn(warriorPrefab);
    }

    private GameObject CreateRunnerPrefab(Entity entity)
    {
        return ObjectPool.Spawn(runnerPrefab);
    }

    private GameObject CreateQueenPrefab(Entity entity)
    {
        return ObjectPool.Spawn(queenPrefab);
    }

    /// <summary>
    /// The order matters: the display diff and the game mode both see currentGameState as the
    /// previous state, and only then is the new state copied into it. Copying first would leave
    /// every slot identical and the diff empty.
    /// </summary>
    public void ReceiveGameState(GameState gameState)
    {
        // Using entity ID to compare game states is irrelevant due to entities being reused
        // start with local game state representing empty game
        UpdateLocalGameState(gameState);
        matchGameMode.ReceiveGameState(gameManager, this, currentGameState, gameState);
        gameState.CopyTo(currentGameState);
    }

    /// <summary>
    /// Destroys every tracked object, empties the map and snailGates, and starts over from a new
    /// GameState, so the next ReceiveGameState diffs against that fresh state. It runs on scene
    /// load, client change, rollback and actor switch.
    /// </summary>
    public void ClearLocalGameState()
    {
        Debug.Log("Clearing local game state");
        foreach (GameObjectEntry entry in gameObjects.Values)
        {
            Destroy(entry.gameObject);
        }
        gameObjects.Clear();

        snailGates.Clear();

        currentGameState = new GameState();
    }

    #region UI Display

    /// <summary>
    /// Builds the points UI, fills it from the given state, and places it first under the content
    /// container, so later siblings draw over it. The parameter shadows the field of the same name.
    /// </summary>
    public void InitMatchScoreUI(GameState currentGameState)
    {
        GameObject uiObject = Instantiate(GameManager.GMInstance.assetSystem.LoadAsset<GameObject>("PostMatchPoints", "Assets/Prefabs/UI/PostMatchPoints.prefab"));

        matchScoreUI = uiObject.GetComponent<MatchScoreUI>();
        matchScoreUI.Init();
        matchScoreUI.Populate(currentGameState);
        uiObject.transform.SetParent(canvasContainer.transform, false);
        uiObject.transform.SetAsFirstSibling();
    }

    /// <summary>
    /// Destroys the score UI within this call rather than at the end of the frame, and does nothing
    /// if none was created.
    /// </summary>
    public void DestroyMatchScoreUI()
    {
        if (matchScoreUI != null)
        {
            DestroyImmediate(matchScoreUI.gameObject);
        }
    }

    #endregion

    /// <summary>
    /// Created in Initialize. It supplies EntityState caches in ConfigureEntityRef and takes them
    /// back in CommitEntityRemovals.
    /// </summary>
    private ObjectPool<EntityState_Cache> entityStateCachePool;

    /// <summary>
    /// Dispatches on the communication type to ProcessAlert or ProcessEmote. Unknown types are
    /// logged and ignored.
    /// </summary>
    public void ShowNonVerbalCommunication(Game game, NonVerbalCommunication communication)
    {
        NonVerbalCommunication.Type type = (NonVerbalCommunication.Type)communication.type;
        switch(type)
        {
            case NonVerbalCommunication.Type.Alert:
                {
                    ProcessAlert(communication);
                    break;
                }
            case NonVerbalCommunication.Type.Emote:
                {
                    ProcessEmote(communication);
                    break;
                }
            default:
                Debug.Log("---- RECEIVED UNHANDLED NONVERBAL COMM: " + type + " ----");
                break;
        }
    }

    /// <summary>
    /// Plays the alert on the sender's own emote when its entity has an object, then highlights
    /// every matching world entity. Snail and gate alerts pass Team.Color.None, which matches any
    /// team. Base alerts pick the base by colour, with GoldBase mapped to Red.
    /// </summary>
    private void ProcessAlert(NonVerbalCommunication communication)
    {
        Emote emote = GetEmoteForPlayer(communication.actorNr, communication.inputID);
        if (emote != null)
        {
            emote.PlayAlert(communication);
        }

        NonVerbalCommunication.Alert alertType = (NonVerbalCommunication.Alert)communication.value;
        switch(alertType)
        {
            case NonVerbalCommunication.Alert.Snail:
                ShowAlertsForEntityTypeAndTeamColor(Entity.EntityType.Snail, Team.Color.None);
                break;
            case NonVerbalCommunication.Alert.Gate:
                ShowAlertsForEntityTypeAndTeamColor(Entity.EntityType.TransformGate, Team.Color.None);
                break;
            case NonVerbalCommunication.Alert.BlueBase:
                ShowAlertsForEntityTypeAndTeamColor(Entity.EntityType.BaseAlert, Team.Color.Blue);
                break;
            case NonVerbalCommunication.Alert.GoldBase:
                ShowAlertsForEntityTypeAndTeamColor(Entity.EntityType.BaseAlert, Team.Color.Red);
                break;
        }
    }

    /// <summary>
    /// Scans the first 500 slots of currentGameState for in-use entities of the given type, and of
    /// the given colour unless team is None. Each match that has a tracked object must carry an
    /// Alert component somewhere in its children.
    /// </summary>
    private void ShowAlertsForEntityTypeAndTeamColor(Entity.EntityType entityType, Team.Color team)
    {
        for (int i = 0; i < 500; i++)
        {
            Entity entity = currentGameState.entities[i];
            if (entity.inUse)
            {
                if(entity.entityType == entityType)
                {
                    if( team == Team.Color.None || entity.teamColor == team)
                    {
                        if(gameObjects.ContainsKey(entity.id))
                        {
                            gameObjects[entity.id].gameObject.GetComponentInChildren<Alert>().PlayAlert();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Nothing plays when the sender has no entity or its entity has no object yet.
    /// </summary>
    private void ProcessEmote(NonVerbalCommunication communication)
    {
        Emote emote = GetEmoteForPlayer(communication.actorNr, communication.inputID);
        if(emote != null)
        {
            emote.PlayEmote(communication);
        }
    }

    /// <summary>
    /// Maps the mode's controller scheme to input maps for every controller. It does nothing before
    /// a mode exists or for schemes other than Game and UI.
    /// </summary>
    private void EnableControlsForCurrentGameMode()
    {
        if(matchGameMode != null)
        {
            var inputScheme = matchGameMode.GetControllerScheme();
            switch (inputScheme)
            {
                case ControllerScheme.Game:
                    inputManager.EnableGameControlsForAllControllers();
                    break;
                case ControllerScheme.UI:
                    inputManager.EnableUIControlsForAllControllers();
                    break;
            }
        }
    }

    /// <summary>
    /// Finds the entity for an actor and input id in currentGameState and returns the emote from
    /// its PlayerVisuals. Returns null when there is no entity or no tracked object for it.
    /// </summary>
    public Emote GetEmoteForPlayer(int actorNr, int inputID)
    {
        Emote emote = null;
        Entity entity = currentGameState.GetEntityByActorNr(actorNr, inputID);

        if ( entity != null)
        {
            if (gameObjects.ContainsKey(entity.id))
            {
                emote = gameObjects[entity.id].gameObject.GetComponent<PlayerVisuals>().emote;
            }
        }

        return emote;
    }

    /// <summary>
    /// Switches which actor the client represents. The display is cleared first, then the actor
    /// number changes and interpolation restarts, so the next applied state rebuilds every object.
    /// </summary>
    public void SetCurrentClientToActor(int actorNr)
    {
        ClearLocalGameState();
        currentClient.networkManager.actorNr = actorNr;
        currentClient.ResetInterpolation();
    }

    private void ControllerDisconnected(int inputId)
    {
    }

    private void ControllerReconnected()
    {
    }
}
