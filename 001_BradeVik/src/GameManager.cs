/*
 * Runs the application as one persistent Unity component, from startup through scene changes and
 * match play. Awake keeps the first instance in GMInstance and builds the platform client, input,
 * asset, network and cache services. Start then opens a match, a tutorial or a scene load, chosen
 * by the scene that was active at launch. Each Update handles one queued resource request and
 * advances the network managers; while connected it ticks the MatchClients at a fixed frame
 * length, and a lost connection returns to the main menu. Scene changes go through LoadScene,
 * which counts pending loads in loadSceneCount and runs them one at a time using inLoadingScene.
 * Reset clears the network manager, clients and local simulation before menus and new matches.
 */
using BradeVik.KillerQueenX;
using static BradeVik.KillerQueenX.TestData;
using BradeVik.KillerQueenX.Utility;
using GameLogic;
using GameLogic.ServerCommands;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using Version = GameLogic.Utility.Version;
using MatchType = GameLogic.MatchType;

public class GameManager : MonoBehaviour
{
  public delegate void LoadSceneComplete();
  public delegate void LoadSceneStart();

  /// <summary>
  /// Runtime switches. InitializeCVars sets defaults, then ParseCommandLine lets command-line flags
  /// turn some of them on. Being Serializable, they can also hold values set on the component in
  /// the inspector.
  /// </summary>
  [Serializable]
  public class CVars
  {
    public bool debugCam;
    public bool debugDisablePlayerBlinking;
    public bool voiceEnabled;
    public bool usePlatformClient;
    public bool useGameSparks;
    public bool skipRoleSelect;
    public bool autoInviteFriends;
    public bool autoAcceptInvites;
    public bool ranked;
    public bool unranked;
    public bool quickMatch;
    public bool noMainMenuVideo;
    public bool respondToCheckStatus;
    public int botPathInputID;
    public string testAccountName;
    public uint playbackScrubbingInterval;
    public string discordInstance;
  }

  /// <summary>
  /// This stub and the two that follow do nothing. They are handed to the in-process GameServer
  /// built in ThreadProc, so that server reports no errors, records no spectate data and uploads no
  /// stats.
  /// </summary>
  private class ErrorReporterStub : GameLogic.Interfaces.IErrorReporter
  {
    public void ReportError(Exception e)
    {
    }

    public void Stop()
    {
    }
  }

  private class SpectateManagerStub : GameLogic.Interfaces.ISpectateManager
  {
    public void CheckToRecord(GameServer gameServer, int playerCount)
    {
    }

    public void UploadRecording(string recordingId, string recordingName, GameLogic.Stats.Tracker tracker)
    {
    }

    public void Stop()
    {
    }
  }

  private class PlayerStatsUpdaterStub : GameLogic.Interfaces.IPlayerStatsUpdater
  {
    public void UpdateStats(GameServer gameServer, GameLogic.Stats.Tracker tracker)
    {
    }

    public void Stop()
    {
    }
  }

  /// <summary>
  /// Both events start with empty handlers, so invoking them never hits a null delegate even when
  /// nothing has subscribed.
  /// </summary>
  public event LoadSceneStart OnLoadSceneStart = () => { };
  public event LoadSceneComplete OnLoadSceneComplete = () => { };

  public CVars cvars = new CVars();

  public bool seenNewCharacterAlert = false;
  [HideInInspector]
  private Sprite[] _nextLevelSprites = new Sprite[5];
  public Sprite[] nextLevelSprites
  {
    get { return _nextLevelSprites; }
  }

  /// <summary>
  /// Set by the first Awake only. Any later GameManager destroys its own GameObject, so this field
  /// keeps pointing at the first instance.
  /// </summary>
  public static GameManager GMInstance;

  public ServerSettings serverSettings;

  public bool running = false;

  /// <summary>
  /// Created in Awake. The first client shares networkManager, and every later one gets its own
  /// local manager (see AddClient).
  /// </summary>
  public List<MatchClient> clients = null;
  public MatchClient currentClient = null;
  public MatchClient masterClient = null;
  public PartyManager partyManager;
  public IPlatformClient platformClient;
  public InputManager inputManager;
  public VoiceChatManager voiceChatManager;
  public NotificationManager notificationManager;
  public LoadingEventManager loadingEventManager;
  public AvatarCache avatarCache;
  public BradeVik.KillerQueenX.Utility.ProfileCache profileCache;

  public GameLogic.Interfaces.IStringSanitizer stringSanitizer;

  /// <summary>
  /// Raised when a scene load is requested or a delayed-load coroutine starts, and lowered when it
  /// ends. While it is above zero, Update skips TickClients and LoadLevel refuses new loads.
  /// </summary>
  public int loadSceneCount = 0;
  public bool loadingScene
  {
    get { return loadSceneCount > 0; }
  }
  /// <summary>
  /// True while LoadSceneEnumerator is doing its work. Any other load coroutine waits frame by
  /// frame until it clears, so only one load proceeds at a time.
  /// </summary>
  private bool inLoadingScene = false;
  public bool loadingSceneCanOutro = false;

  /// <summary>
  /// The next actor number for CreateLocalNetworkManager. It starts at 1, goes up by one per
  /// manager and is not reset by Reset.
  /// </summary>
  private int nextActorNr = 1;

  private INetworkManager _networkManager = null;
  public INetworkManager networkManager
  {
    get { return _networkManager; }
    // The setter pushes the account display name onto each non-null manager it is given, so
    // platformClient must already exist. Awake creates it before any match can start.
    set
    {
      _networkManager = value;
      if (value != null)
      {
        Account account = platformClient.GetAccount();
        if (account != null)
        {
          _networkManager.SetNickname(account.displayName);
        }
      }
    }
  }
  public bool isSpectator = false;
  public bool isLocalMatch = false;

  public bool isPlayingDebugRecording
  {
    // Both playback checks read false whenever there is no local simulation.
    get { return localSim != null && localSim.game.debugGameRecorder.isPlaying; }
  }

  public bool isPlayingSpectateRecording
  {
    get { return localSim != null && localSim.game.spectateRecorder.isPlaying; }
  }

  [HideInInspector]
  public bool inMatch = false;
  [HideInInspector]
  public bool inGameplay = false;
  [HideInInspector]
  public int levelId;

  public const string SceneNameLaunchLogic = "LaunchLogic";
  public const string SceneNameConfidentiality = "ConfidentialityAgreement";
  public const string SceneNameIntro = "Intro-Load";
  public const string SceneNameMainMenu = "MainMenu";
  public const string SceneNameTiledScene = "TiledScene";
  public const string SceneNamePostMatch = "PostMatch";
  public const string SceneNameSkinSelect = "SkinSelection";
  public const string SceneNameLoading = "Loading";
  public const string SceneNameAttackSystemEditor = "AttackSystemEditor";
  public const string SceneNameSpectate = "Spectate";
  public const string SceneNameCustomMatch = "CustomMatchLobby";
  public const string SceneNameRoleSelect = "RoleSelect";
  public const string SceneNameTutorial = "TutorialSelection";

  public AssetSystem assetSystem;

  public LocalSimulation localSim;
  public RemoteNetworkManager remoteNetworkManager;

  public int debugCamFollowPlayerActorNr;
  public int debugCamFollowPlayerInputID;

  public NetChannelError lastNetworkError = NetChannelError.None;
  public MatchType lastMatchType;

  /// <summary>
  /// Holds unscaled time not yet used up by whole fixed-length ticks in TickClients. The remainder
  /// carries over to the next frame.
  /// </summary>
  private float renderTime = 0;

  /// <summary>
  /// Lets Update tell a connection that dropped apart from one that never connected. It also marks
  /// the first connected frame, which sets running.
  /// </summary>
  private bool wasConnected = false;

  /// <summary>
  /// Refilled with polled input on every ClientTick and handed to the current client.
  /// </summary>
  private List<GameLogic.ServerCommands.InputCommand> inputQueue = new List<GameLogic.ServerCommands.InputCommand>();

  // A blank sheet consisting of the same amount of input commands for buffered input playback.
  // Used to give remote players no input, without making them vanish and reappear.
  private List<GameLogic.ServerCommands.InputCommand> blankInputQueue = new List<GameLogic.ServerCommands.InputCommand>();

  /// <summary>
  /// Any thread may add to this under a lock. ServiceResourceLoadRequests drains it on the main
  /// thread, one request per frame.
  /// </summary>
  private Queue<ResourceLoadRequest> resourceLoadQueue = new Queue<ResourceLoadRequest>();

  [UnityEngine.SerializeField]
  private GameObject steamManagerPrefab;

  /// <summary>
  /// The order matters. CVar defaults come before ParseCommandLine so flags can override them.
  /// CreatePlatformClient reads cvars, and the caches take the platform client. The closing
  /// SetInMatch(false) goes through SetOnlineStatus, which needs platformClient.
  /// </summary>
  private void Awake()
  {
    if (GMInstance == null)
    {
      GMInstance = this;
      // Keeps networking and simulation running when the window loses focus.
      Application.runInBackground = true;

      SetVideoSettings();
      InitializeCVars();
      ParseCommandLine();

      Game.staticPlatform = new GamePlatform();
      Game.LoadGameConfiguration(Game.staticPlatform);
      Game.staticLogger = new BradeVik.KillerQueenX.Utility.Logger("");
      Game.splunkLogger = new GameLogic.Utility.SplunkLogger(new BradeVik.KillerQueenX.Utility.SplunkLogger(), new BradeVik.KillerQueenX.Utility.SplunkFormatter());
      Game.streamFactory = new DefaultStreamFactory();

      AudioConfig.Init(Game.staticPlatform);
      AudioEventConfig.Init(Game.staticPlatform);

      stringSanitizer = CreateStringSanitizer();

      clients = new List<MatchClient>();

      inputManager = new InputManager();
      assetSystem = new AssetSystem();
      remoteNetworkManager = new RemoteNetworkManager();
      notificationManager = new NotificationManager();
      voiceChatManager = new VoiceChatManager();
      loadingEventManager = new LoadingEventManager();

      platformClient = CreatePlatformClient();
      profileCache = new BradeVik.KillerQueenX.Utility.ProfileCache(platformClient);
      avatarCache = new AvatarCache(platformClient);
      partyManager = new PartyManager();

      lastMatchType = MatchType.Unranked;
      SetInMatch(false);
    }
    else
    {
      // A duplicate brought in by a later scene removes itself, leaving GMInstance in charge.
      Destroy(gameObject);
    }
  }

  /// <summary>
  /// Picks the startup path from the scene that was active at launch. The menu and loader scenes
  /// handle themselves, and any other scene name is treated as a level asset name.
  /// </summary>
  private void Start()
  {
    string sceneName = SceneManager.GetActiveScene().name;

    switch (sceneName)
    {
      case SceneNameTiledScene:
        GameLogic.Level level = GetTiledLevelToLoad();
        // Tutorial levels go through StartTutorial, which sends its own start command. Other tiled
        // levels start a local match and ask for the level by command.
        if (TutorialLevel.TutorialLevelWithLevelID(level.id) == null)
        {
          StartLocalMatch();
          SetInMatch(true);
          levelId = level.id;
          SendLoadLevelCommand(level);
        }
        else
        {
          StartTutorial(level.id);
        }
        break;
      case SceneNamePostMatch:
        StartLocalMatch();
        SetInMatch(true);
        // Post-match data is sent before the level command, so the mock tracker arrives ahead of
        // the post-match level load.
        DEBUGSendPostMatchData();
        GameLogic.Level postMatchLevel = GameLogic.Level.GetLevelById((int)LevelId.postMatch);
        SendLoadLevelCommand(postMatchLevel);
        break;
      case SceneNameMainMenu:
        LoadScene((int)LevelId.mainMenu, SceneNameMainMenu);
        break;
      case SceneNameAttackSystemEditor:
      case SceneNameLaunchLogic:
      case SceneNameIntro:
        break;
      default:
        GameLogic.Level asset = GameLogic.Level.GetLevelByAssetName(sceneName);
        LoadLevel(asset.id);
        break;
    }
  }

  /// <summary>
  /// When fullscreen and the largest supported resolution is wider than 2048, this turns fullscreen
  /// off and back on with a frame between each change. It then reapplies the saved settings.
  /// </summary>
  IEnumerator RetinaFix()
  {
    if (Screen.fullScreen)
    {
      var resolutions = Screen.resolutions;
      if (resolutions.Length > 0 && resolutions[resolutions.Length - 1].width > 2048)
      {
        // Force a screen switch to the temporary full screen resolution to get Unity to subsample correctly
        Screen.fullScreen = false;
        yield return null;
        Screen.fullScreen = true;
        yield return null;
      }

      SetVideoSettings();
    }
  }

  public void ForceFullScreen()
  {
    PlayerPrefs.SetInt("Fullscreen", 1);
    SetVideoSettings();
  }

  /// <summary>
  /// A ResolutionX of zero, which is what PlayerPrefs returns for a missing key, means nothing is
  /// saved yet. In that case the current screen settings are written out instead of applied. With
  /// 1920, 1080 and Fullscreen 1 saved, it calls SetResolution(1920, 1080, true).
  /// </summary>
  public void SetVideoSettings()
  {
    int rezX = PlayerPrefs.GetInt("ResolutionX");
    int rezY = PlayerPrefs.GetInt("ResolutionY");
    int isFull = PlayerPrefs.GetInt("Fullscreen");
    if (rezX != 0)
    {
      Screen.SetResolution(rezX, rezY, 1 == isFull);
    }
    else
    {
      PlayerPrefs.SetInt("ResolutionX", Screen.currentResolution.width);
      PlayerPrefs.SetInt("ResolutionY", Screen.currentResolution.height);
      PlayerPrefs.SetInt("Fullscreen", Screen.fullScreen ? 1 : 0);

    }
  }

  /// <summary>
  /// Defaults to the intro tutorial. The PlayerPrefs key, with -1 meaning unset, overrides that
  /// only when it names a level that exists.
  /// </summary>
  private GameLogic.Level GetTiledLevelToLoad()
  {
    GameLogic.Level level = GameLogic.Level.GetLevelById((int)LevelId.introTutorial);
    int levelIDForDebug = PlayerPrefs.GetInt("DEBUGLevelIDForDirectLaunch", -1);
    if (levelIDForDebug != -1)
    {
      GameLogic.Level found = GameLogic.Level.GetLevelById(levelIDForDebug);
      if (found != null)
      {
        level = found;
      }
    }

    return level;
  }

  private void LoginToPlatform()
  {
    // Starts login only while unauthenticated. Success and failure both send LoginComplete, so the
    // loading flow goes on either way.
    if (platformClient.authStatus == AuthStatus.Unauthed && AllowNetworkAccess())
    {
      Action successCallback = () => LoginSuccess();
      Action errorCallback = () => LoginFailure();
      StartCoroutine(platformClient.DoLoginFlow(true, successCallback, errorCallback, onlineServicePrompt: false));
    }
  }

  private void LoginSuccess()
  {
    UnityEngine.Debug.Log("Login success!");
    loadingEventManager.SendEvent(LoadingEventManager.LoadEvent.LoginComplete);
  }

  private void LoginFailure()
  {
    UnityEngine.Debug.Log("Login failure");
    loadingEventManager.SendEvent(LoadingEventManager.LoadEvent.LoginComplete);
  }

  public void AddAuthHeaders(Dictionary<string, string> header)
  {
    platformClient.AddAuthHeaders(header);
    // The version header is written after the platform headers, so it replaces any value they put
    // under that key.
    header[GameLogic.WebService.Model.Auth.versionHeader] = GetVersion();
  }

  public void Log(string message)
  {
    UnityEngine.Debug.Log(message);
  }

  public void QuitApplication()
  {
    Application.Quit();
  }

  private GameLogic.Interfaces.IStringSanitizer CreateStringSanitizer()
  {
    UnityEngine.Debug.Log("---- CREATE PC STRING SANITIZER");
    return new GameLogic.Base.PassthroughStringSanitizer();
  }

  private IPlatformClient CreatePlatformClient()
  {
    // Uses SteamClient when cvars.usePlatformClient is set and TestClient otherwise.
    // InitializeCVars does not touch that flag, so only its serialized value can enable it.
    GameSparksBasePlatformClient client = cvars.usePlatformClient ? new SteamClient(steamManagerPrefab) : new TestClient();
    client.Init();
    return client;
  }

  private void Update()
  {
    ServiceResourceLoadRequests();

    // The console key only works when the game configuration is not a beta build.
    if (!Game.gameConfiguration.gameParams.beta && UnityEngine.Input.GetKeyDown(KeyCode.BackQuote))
    {
      MiteVik.DevConView.Toggle();

      UIManager uimInstance = UIManager.Instance;
      if (uimInstance != null)
      {
        // Disable controls from interacting with the main menu if the debug console is open
        uimInstance.ToggleAllInteractions(!MiteVik.DevConView.Instance.IsOpen);
      }
    }

    partyManager.Update(UnityEngine.Time.unscaledTime);
    platformClient.Update();

    inputManager.UpdateMappingsIfNeeded();

    float deltaTime = UnityEngine.Time.unscaledDeltaTime;
    // Caps the step at two frame lengths. After a 0.5 s hitch at a FrameInSec of 1/60, deltaTime
    // becomes about 0.033, so at most two ticks run.
    deltaTime = Math.Min(deltaTime, GameTime.FrameInSec * 2);

    if(networkManager != null) // this object can be deleted instantly without calling this callback again
    {
      // With clients present, each client's manager is advanced, and the first client's manager is
      // this one. Without clients, the shared manager is advanced directly.
      if(clients.Count > 0)
      { 
        foreach (var client in clients)
        {
          client.networkManager.AdvanceTime(deltaTime);
          client.networkManager.DispatchServerCommands();
        }
      }
      else
      {
        networkManager.AdvanceTime(deltaTime);
        networkManager.DispatchServerCommands();
      }
      // Peeking leaves the error in place, so Reset can later fetch it into lastNetworkError.
      NetChannelError error = networkManager.PeekLastError();

      if (networkManager.connected)
      {
        if (!wasConnected)
        {
          wasConnected = true;
          running = true;
        }

        // Ticking pauses while any scene load is pending, but network time still advances above.
        if(!loadingScene)
        {
          TickClients(deltaTime);
        }

        if (isLocalMatch)
        {
          localSim.EndFrame();
        }
      }
      else if ((wasConnected || error != NetChannelError.None) && loadSceneCount == 0)
      {
        Action successCallback = null;

        // A ranked host quitting while still waiting for connections is treated as a rejoin: the party
        // leader restarts ranked search on return to the menu.
        if (currentClient.gameLogic.IsRankedMatch() && error == NetChannelError.HostQuit
          && currentClient.gameLogic.gameState.gameMode == GameState.GameMode.WaitingForConnections)
        {
          // Assume this is a rejoined ranked match, and the other clients have been disconnected.
          // Return to the quickmatch UI to search again.
          lastMatchType = MatchType.Unranked;
          if (platformClient.authStatus == AuthStatus.Authed)
          {
            // The error is fetched here with GetLastError rather than peeked, before Reset fetches
            // it again into lastNetworkError.
            networkManager.GetLastError();

            if (partyManager.isPartyLeader)
            {
              successCallback = () =>
              {
                UIManager.Instance.StartRankedMatch();
                UIManager.Instance.IntroScene();
              };
            }
          }
        }

        // Refresh user's profile to update ranked status
        if (successCallback == null && platformClient.authStatus == AuthStatus.Authed)
        {
          successCallback = () =>
          {
            platformClient.FetchProfiles(
              "playerIds",
              new List<string>() { platformClient.GetAccount().userId },
              false,
              null,
              null,
              null
            );
            UIManager.Instance.IntroScene();
          };
        }
        LoadMainMenu(null, successCallback);
      }
    }
    else
    {
      // With no active manager, the remote manager still advances each frame.
      remoteNetworkManager.AdvanceTime(deltaTime);
    }
  }

  /// <summary>
  /// Fixed-step loop. With FrameInSec at 1/60 (about 0.0167) and 0.03 s added, one tick runs and
  /// about 0.0133 carries over. The Approximately check lets a remainder a hair under one frame
  /// still tick, which can leave renderTime slightly below zero.
  /// </summary>
  private void TickClients(float deltaTime)
  {
    renderTime += deltaTime;

    while(running && (renderTime >= GameTime.FrameInSec || GameLogic.Mathf.Approximately(renderTime - GameTime.FrameInSec, 0)))
    {
      renderTime -= GameTime.FrameInSec;

      ClientTick(GameTime.FrameInSec);
    }
  }

  /// <summary>
  /// Input is polled once per tick and shared. Unless debugCam is on, the current client gets the
  /// real input. Every other client gets entries with the same deltaTime and inputID but no
  /// buttons, each as its own list copy.
  /// </summary>
  void ClientTick(float dT)
  {
    inputManager.FlushInput();
    inputManager.PollInput(GameTime.FrameInSec);
    inputManager.GetInput(inputQueue);

    blankInputQueue.Clear();
    foreach (var input in inputQueue)
    {
      var blankInput = new GameLogic.ServerCommands.InputCommand();
      blankInput.deltaTime = input.deltaTime;
      blankInput.inputID = input.inputID;
      blankInputQueue.Add(blankInput);
    }

    for (int clientIndex = 0; clients != null && clientIndex < clients.Count; clientIndex++)
    {
      var client = clients[clientIndex];

      if (localSim != null)
      {
        // Input prediction follows the debug setting, but stays off while a debug recording plays
        // back.
        client.predictedInputEnabled = !localSim.game.debugGameRecorder.isPlaying && Game.gameConfiguration.debugParams.predictInput;  
      }

      bool isCurrentClient = (currentClient == client);
      client.Tick(dT, (!cvars.debugCam && isCurrentClient) ? inputQueue : blankInputQueue.ToList(), isCurrentClient);
    }
  }

  void OnDestroy()
  {
    // Passes true, so the call blocks until the local server stops running before the remote
    // manager is shut down.
    StopLocalServer(true);

    if (remoteNetworkManager != null) {
      remoteNetworkManager.OnDestroy();
    }
  }

  void OnApplicationQuit()
  {
    platformClient.Dispose();
  }

  /// <summary>
  /// Creating a second or later client calls CreateLocalNetworkManager, which needs localSim and
  /// uses up the next actor number.
  /// </summary>
  public MatchClient AddClient()
  {
    INetworkManager networkManager = null;

    // HACK: for networked games, we want all clients to have the same networkManager (so they receive the same messages),
    // and for local games, we want all clients to have a different networkManager (so they receive the same individual messages)
    if (clients.Count == 0)
    {
      networkManager = this.networkManager;
    }
    else
    {
      networkManager = CreateLocalNetworkManager();
    }

    // The client takes the levelId current at the moment it is created.
    var client = new MatchClient(networkManager, this, levelId);

    clients.Add(client);

    return client;
  }

  public void CheckForRankedReconnectGame()
  {
    StartCoroutine(CheckForRankedReconnectGameCR());
  }

  /// <summary>
  /// Waits until UIManager exists, then up to about 5 seconds of scaled time for authentication. On
  /// timeout it stops without running the check.
  /// </summary>
  private IEnumerator CheckForRankedReconnectGameCR()
  {
    yield return new WaitUntil(() => UIManager.Instance != null);
    float authTimeout = 5;
    while(platformClient.authStatus != AuthStatus.Authed)
    {
      yield return null;
      authTimeout -= UnityEngine.Time.deltaTime;
      if(authTimeout <= 0f)
      {
        yield break;
      }
    }
    UIManager.Instance.CheckForRankedReconnectGame();
  }

  /// <summary>
  /// Sends one ClientLoaded command per client through that client's own manager. The first client
  /// uses the shared manager.
  /// </summary>
  public void SendClientLoadedCommand()
  {
    for (int clientIndex = 0; clientIndex < clients.Count; clientIndex++)
    {
      var client = clients[clientIndex];

      var sendCommand = new GameLogic.ServerCommands.ServerCommand();
      sendCommand.type = GameLogic.ServerCommands.ServerCommand.Type.ClientLoaded;
      client.networkManager.SendCommand(sendCommand, SendCommandFlags.Reliable);
    }
  }

  /// <summary>
  /// Sends through networkManager, which must already be set. Start calls StartLocalMatch first for
  /// that reason.
  /// </summary>
  public void SendLoadLevelCommand(GameLogic.Level level, bool immediate = true)
  {
    GameLogic.ServerCommands.DEBUGSelectLevelCommand command = new GameLogic.ServerCommands.DEBUGSelectLevelCommand();
    command.levelID = level.id;
    command.immediate = immediate;

    networkManager.SendCommand(
      command.Pack(),
      SendCommandFlags.Reliable
    );
  }

  /// <summary>
  /// Returns false while any load is pending, or when a non-tiled level is already current. An
  /// unknown id calls Quit and still returns true. Tiled levels always load, after a 3 s delay when
  /// coming from pregame or preUnrankedLobby. Several branches set this.levelId before a delayed
  /// load, so repeating the request during that wait returns false.
  /// </summary>
  public bool LoadLevel(int levelId)
  {
    if (loadingScene)
    {
      return false;
    }

    bool loadStarted = true;
    GameLogic.Level level = GameLogic.Level.GetLevelById(levelId);
    if (level != null)
    {
      if (level.tiledLevel)
      {
        if (this.levelId == levelId)
        {
          LoadTiledScene(levelId);
        }
        else if (this.levelId == (int)LevelId.pregame || this.levelId == (int)LevelId.preUnrankedLobby)
        {
          StartCoroutine(YieldBeforeTiledLoad(levelId, 3.0f));
        }
        else
        {
          LoadTiledScene(levelId);
        }
      }
      else
      {
        if (this.levelId != levelId)
        {
          switch (level.id)  
          {
            // Nothing is loaded, but loadStarted stays true.
            case ((int)LevelId.topTiling):
              // Do nothing
              break;
            case (int)LevelId.mainMenu:
              // Coming from post-match, there is a one-second real-time wait before the menu
              // loads.
              if (this.levelId == (int)LevelId.postMatch)
              {
                this.levelId = levelId;
                StartCoroutine(YieldBeforeSceneLoad(1.0f, () =>
                {
                  LoadMainMenu();
                }));
              }
              else
              {
                LoadMainMenu();
              }
              break;
            case (int)LevelId.loader:
              LoadLoadingScene();
              break;
            case (int)LevelId.pregame:
              if (this.levelId == (int)LevelId.mainMenu)
              {
                this.levelId = levelId;
                // From the main menu, LoadSceneFromMainMenu plays the outro for a second before
                // loading.
                StartCoroutine(LoadSceneFromMainMenu(levelId, level.assetName));
              }
              else if (this.levelId == (int)LevelId.postMatch)
              {
                this.levelId = levelId;
                StartCoroutine(YieldBeforeSceneLoad(1.0f, () =>
                {
                  this.LoadScene(levelId, level.assetName);
                  // The post-match captures are destroyed right after the next load has been
                  // requested.
                  ClearNextLevelSprites();
                }));
              }
              else
              {
                this.LoadScene(levelId, level.assetName);
              }
              break;
            case (int)LevelId.preUnrankedLobby:
              if (this.levelId == (int)LevelId.mainMenu)
              {
                this.levelId = levelId;
                StartCoroutine(LoadSceneFromMainMenu(levelId, level.assetName));
              }
              else if (this.levelId == (int)LevelId.postMatch)
              {
                this.levelId = levelId;
                StartCoroutine(YieldBeforeSceneLoad(1.0f, () =>
                {
                  this.LoadScene(levelId, level.assetName);
                  ClearNextLevelSprites();
                }));
              }
              else
              {
                this.LoadScene(levelId, level.assetName);
              }
              break;
            default:
              if (this.levelId == (int)LevelId.postMatch)
              {
                this.levelId = levelId;
                StartCoroutine(YieldBeforeSceneLoad(1.0f, () =>
                {
                  this.LoadScene(levelId, level.assetName);
                  ClearNextLevelSprites();
                }));
              }
              else
              {
                this.LoadScene(levelId, level.assetName);
              }
              break;
          }
        }
        else
        {
          loadStarted = false;
        }
      }
    }
    else
    {
      Quit();
    }
    return loadStarted;
  }

  public void LoadTiledScene(int levelId)
  {
    LoadScene(levelId, SceneNameTiledScene);
  }

  public void LoadLoadingScene()
  {
    LoadScene((int)LevelId.loader, SceneNameLoading);
  }

  /// <summary>
  /// Reset runs first, then voice reconnects to the active party and profiles outside the party are
  /// dropped from the cache. If the menu scene is already active, only the UI is brought to the
  /// front and the last error shown; neither completeBeforeLaunchEnumerator nor onComplete runs.
  /// </summary>
  public void LoadMainMenu(IEnumerator completeBeforeLaunchEnumerator = null, Action onComplete = null)
  {
    Reset();
    voiceChatManager.ConnectToPartyVoiceChannel(partyManager.GetActiveParty());

    // Keep cache fresh for party members
    profileCache.ClearNonPartyMembers();

    if (SceneManager.GetActiveScene().name == SceneNameMainMenu)
    {
      UIManager.Instance.PopToFront();
      UIManager.Instance.ShowLastError();
      return;
    }

    LoadScene((int)LevelId.mainMenu, SceneNameMainMenu, completeBeforeLaunchEnumerator, onComplete);
  }

  public void StartingMatchmaking()
  {
    UIManager.Instance.StartRemotePartyHeartbeatCoroutines();
    SetInMatch(true);
  }

  /// <summary>
  /// Holds loadSceneCount up during the outro so Update stops ticking and LoadLevel refuses other
  /// loads. It drops the count just before LoadScene raises it again. The wait uses scaled time.
  /// </summary>
  IEnumerator LoadSceneFromMainMenu(int id, String assetName)
  {
    loadSceneCount++;
    FindMatchUI findMatchUI = FindObjectOfType<FindMatchUI>();
    if (findMatchUI != null)
    {
      findMatchUI.animator.SetTrigger("Outro");
    }
    UIManager.Instance.ShowControllerPanel(false);
    yield return new WaitForSeconds(1f);
    loadSceneCount--;
    LoadScene(id, assetName);
  }

  /// <summary>
  /// Like LoadSceneFromMainMenu, but it waits in real time and loads the tiled scene.
  /// </summary>
  private IEnumerator YieldBeforeTiledLoad(int id, float yieldAmount)
  {
    loadSceneCount++;
    yield return new WaitForSecondsRealtime(yieldAmount);
    loadSceneCount--;
    this.LoadTiledScene(id);
  }

  /// <summary>
  /// Does not touch loadSceneCount, so during this wait only the levelId set by the caller blocks a
  /// repeat request.
  /// </summary>
  IEnumerator YieldBeforeSceneLoad(float yieldAmount, Action action)
  {
    yield return new WaitForSecondsRealtime(yieldAmount);
    action();
  }

  /// <summary>
  /// The spectate placeholder is one of the levels LoadSceneEnumerator loads directly, without the
  /// loading scene.
  /// </summary>
  public void SpectateRandom()
  {
    Reset();
    StartLocalMatch();
    SpectateManager.WaitForRecording();
    inputManager.EnableUIControlsForMainController();

    LoadScene((int)LevelId.spectatePlaceholder, SceneNameSpectate);
  }

  /// <summary>
  /// localSim must exist before CreateLocalNetworkManager, which takes it. networkManager must be
  /// set before AddMasterClient, so the master client shares it.
  /// </summary>
  public void StartLocalMatch()
  {
    isLocalMatch = true;
    SetInMatch(true);

    localSim = new LocalSimulation();
    networkManager = CreateLocalNetworkManager();

    AddMasterClient();
  }

  private void AddMasterClient()
  {
    currentClient = AddClient();
    currentClient.isMasterClient = true;
  }

  public void StartTutorialSelection()
  {
    Reset();
    LoadScene((int)LevelId.tutorialSelect, SceneNameTutorial);
  }

  public void RemoveCurrentClient()
  {
    if (currentClient != null)
    {
      RemoveClient(currentClient);
    }
  }

  /// <summary>
  /// The overlay flag is set before the match starts, and the tutorial level comes from a start
  /// command sent through the new local manager.
  /// </summary>
  public void StartTutorial(int levelId)
  {
    LoadingOverlay.fromTutorial = true;
    StartLocalMatch();

    GameLogic.ServerCommands.StartTutorialCommand command = new StartTutorialCommand();
    command.levelID = levelId;

    networkManager.SendCommand(
      command.Pack(),
      SendCommandFlags.Reliable
    );
  }

  public void StartCustomMatch()
  {
    StartLocalMatch();

    var customMatchCommand = new GameLogic.ServerCommands.ServerCommand();
    customMatchCommand.type = GameLogic.ServerCommands.ServerCommand.Type.StartCustomMatch;

    networkManager.SendCommand(
      customMatchCommand,
      SendCommandFlags.Reliable
    );
  }

  public void StartNetworkMatch()
  {
    isLocalMatch = false;
    SetInMatch(true);

    // Set before AddMasterClient, so the master client is built with the remote network manager
    // and this setter's nickname copy applies to it.
    networkManager = remoteNetworkManager;

    AddMasterClient();
  }

  /// <summary>
  /// Outside a match, invites are always accepted. Inside one, only when the current client's match
  /// type is Online; with no current client the answer is false.
  /// </summary>
  public bool AcceptingPlayerInvites()
  {
    bool acceptInvites = false;
    if (inMatch)
    {
      if (currentClient != null && currentClient.gameLogic.gameState.matchType == MatchType.Online)
      {
        acceptInvites = true;
      }
    }
    else
    {
      acceptInvites = true;
    }
    return acceptInvites;

  }

  private void LoadScene(int levelId, string sceneName, IEnumerator completeBeforeLaunchEnumerator = null, Action onComplete = null)
  {
    // The count rises at once, so loadingScene is true from this call on, even while the coroutine
    // is still waiting behind an earlier load.
    loadSceneCount++;
    StartCoroutine(LoadSceneEnumerator(levelId, sceneName, completeBeforeLaunchEnumerator, onComplete));
  }

  private IEnumerator LoadSceneEnumerator(int levelId, string sceneName, IEnumerator completeBeforeLaunchEnumerator = null, Action onComplete = null)
  {
    while (inLoadingScene)
    {
      yield return null;
    }
    inLoadingScene = true;

    if (OnLoadSceneStart != null)
    {
      OnLoadSceneStart();
    }

    inputManager.FlushInput();

    bool loadingIntoDifferentScene = true;
    // These four levels load their own scene. Every other level goes through the loading scene,
    // unless the current levelId is already the loader.
    if (levelId == (int)LevelId.mainMenu || levelId == (int)LevelId.finalPlayerSelect || levelId == (int)LevelId.spectatePlaceholder
    || levelId == (int)LevelId.tutorialSelect)
    {
      loadingIntoDifferentScene = false;
    }

    if ((int)LevelId.preUnrankedLobby == levelId)
    {
      platformClient.SetStatus(Profile.Status.Searching);
    }

    GameLogic.Level level = GameLogic.Level.GetLevelById(levelId);
    if (level != null && level.tiledLevel)
    {
      platformClient.SetStatus(Profile.Status.InGame);
    }

    // Coming from a tiled match and going to postMatch, the overlay image is left unchanged,
    // showLoadingImageOverlay becomes true because the current level is tiled, levelId becomes
    // loader, and the Loading scene is loaded instead.
    if (loadingIntoDifferentScene && this.levelId != (int)LevelId.loader)
    {
      GameLogic.Level currentLevel = GameLogic.Level.GetLevelById(this.levelId);
      if (currentLevel != null)
      {
        if (levelId != (int)LevelId.postMatch && levelId != (int)LevelId.pregame)
        {
          LoadingOverlay.loadingImageOverlay = levelId;
        }
        LoadingOverlay.showLoadingImageOverlay = currentLevel.tiledLevel || sceneName == SceneNameTiledScene;
        loadingSceneCanOutro = false;
      }

      this.levelId = (int)LevelId.loader;

      LoadHexScreenshot();

      sceneName = SceneNameLoading;
    }
    else
    {
      this.levelId = levelId;
    }

    yield return LoadSceneAndAssetsEnumerator(sceneName, completeBeforeLaunchEnumerator, onComplete);
  }

  /// <summary>
  /// Loads the asset bundle that matches the target scene before switching scenes. The tiled scene
  /// also prefetches animator controllers and gameplay audio.
  /// </summary>
  private IEnumerator LoadSceneAndAssetsEnumerator(string sceneName, IEnumerator completeBeforeLaunchEnumerator, Action onComplete)
  {
    bool prefetchGameplayAssets = false;
    Scene inactiveScene = SceneManager.GetActiveScene();
    String bundleName = null;

    switch (sceneName)
    {
      case SceneNameTiledScene:
        prefetchGameplayAssets = true;
        bundleName = AssetSystem.bundleGameplayName;
        break;
      case SceneNameSkinSelect:
        bundleName = AssetSystem.bundleGameplayName;
        break;
      case SceneNameMainMenu:
      case SceneNameSpectate:
      case SceneNameRoleSelect:
        bundleName = AssetSystem.bundleMainMenuName;
        break;
      case SceneNamePostMatch:
        bundleName = AssetSystem.bundlePostMatchName;
        break;
    }

    if (bundleName != null)
    {
      yield return assetSystem.LoadMainAssetBundleEnumerator(bundleName);
    }

    if (prefetchGameplayAssets)
    {
      yield return PrefetchGameplayAssets();
    }

    // Intro is under confidentiality -- it will load these once it launches
    if (sceneName != SceneNameLoading && sceneName != SceneNameLaunchLogic && sceneName != SceneNameConfidentiality)
    {
      BradeVik.KillerQueenX.Utility.LeagueSpriteUtility.LoadSprites();
      notificationManager.Initialize();
      voiceChatManager.Initialize();
      SoundManager.Initialize();
      LoginToPlatform();
    }

    // If the target scene is already active, it is not reloaded, and only the per-scene setup
    // below runs.
    if (inactiveScene.name != sceneName)
    {
      AsyncOperation asyncLoadLevel = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
      // Activation is held back. Unity's async progress stops at 0.9 until activation is allowed,
      // so completeBeforeLaunchEnumerator runs at that point. On later passes that enumerator is
      // already finished, so those passes only set the flag again.
      asyncLoadLevel.allowSceneActivation = false;
      Scene nextScene = SceneManager.GetSceneByName(sceneName);
      // The scene handle is looked up by name until it becomes valid, so SetActiveScene receives a
      // real scene.
      while (!nextScene.IsValid())
      {
        yield return null;
        nextScene = SceneManager.GetSceneByName(sceneName);
      }

      while (!asyncLoadLevel.isDone)
      {
        if (asyncLoadLevel.progress >= 0.9f)
        {
          if (completeBeforeLaunchEnumerator != null)
          {
            yield return StartCoroutine(completeBeforeLaunchEnumerator);
          }

          asyncLoadLevel.allowSceneActivation = true;
        }

        yield return null;
      }

      SceneManager.SetActiveScene(nextScene);
    }

    switch (sceneName)
    {
      case SceneNameTiledScene:
      case SceneNameSkinSelect:
      case SceneNamePostMatch:
      case SceneNameCustomMatch:
      case SceneNameRoleSelect:
        // The levelId here is the field, not the requested id. For loads routed through the
        // loading scene, that field holds the loader id.
        MatchManager.Instance.Initialize(levelId);
        break;
      case SceneNameMainMenu:
        UIManager.Instance.Initialize();
        SetOnlineStatus();
        break;
    }

    SoundManager.PlaySceneStartAudio(sceneName);

    // The flags are cleared before the completion events fire, so handlers can start another load.
    inLoadingScene = false;

    loadSceneCount--;

    // In case we've aborted mid-slow-mo
    UnityEngine.Time.timeScale = 1.0f;

    if (OnLoadSceneComplete != null)
    {
      OnLoadSceneComplete();
    }

    // As we always go through a loading screen to go into main menu, don't invoke.
    // Main menu thus invoked in LoadingOverlay.AttemptOutro()
    if (sceneName != SceneNameLoading && onComplete != null)
    {
      // For the Loading scene, onComplete is not run here. A main-menu load without onComplete
      // shows the Pod intro unless the UI holds an error.
      onComplete();
    }
    else if (sceneName == SceneNameMainMenu && !UIManager.Instance.hasError)
    {
      UIManager.Instance.IntroScene(UI_Overlay.OverlayTypes.Pod);
    }

    // A full garbage collection runs after every scene load.
    System.GC.Collect();
  }

  private void SetOnlineStatus()
  {
    // Presence is changed only for authenticated users.
    if (platformClient.authStatus == AuthStatus.Authed)
    {
      Profile.Status presenceStatus = Profile.Status.Online;
      Party party = partyManager.GetActiveParty();
      // Member is shown only for a remote party; a local one counts as Online.
      if (party != null && party.isRemoteParty)
      {
        presenceStatus = Profile.Status.Member;
      }
      platformClient.SetStatus(presenceStatus);
    }
  }

  /// <summary>
  /// When a score UI holds a screenshot sprite, this shows the screenshot foreground and hides the
  /// mask.
  /// </summary>
  private void LoadHexScreenshot()
  {
    if (MatchManager.Instance != null)
    {
      MatchScoreUI scoreUI = MatchManager.Instance.matchScoreUI;
      if (scoreUI != null && scoreUI.screenshotForeground.sprite != null)
      {
        scoreUI.screenshotForeground.gameObject.SetActive(true);
        scoreUI.mask.gameObject.SetActive(false);
      }
    }
  }

  /// <summary>
  /// The manager disconnects and its last error is stored before the reference is dropped. The
  /// local server is told to shut down without waiting.
  /// </summary>
  public void Reset()
  {
    if (networkManager != null)
    {
      networkManager.Disconnect();
      lastNetworkError = networkManager.GetLastError();
      networkManager = null;
    }
    StopLocalServer(false);

    partyManager.UnselectRoles();
    clients.Clear();
    currentClient = null;
    running = false;
    localSim = null;
    isLocalMatch = false;
    wasConnected = false;

    partyManager.EndHeartbeats();
    SetInMatch(false);
  }

  /// <summary>
  /// Does nothing outside a match. LoadLevel calls this for an unknown level id.
  /// </summary>
  public void Quit()
  {
    if (inMatch)
    {
      LoadMainMenu();
    }
  }

  /// <summary>
  /// Each call uses up one actor number: 1 for the first manager, then 2, 3 and so on.
  /// </summary>
  public LocalNetworkManager CreateLocalNetworkManager()
  {
    return new LocalNetworkManager(localSim, nextActorNr++);
  }

  public string GetVersion()
  {
    return Version.GetVersion(Game.staticPlatform);
  }

  public Version.VersionInfo GetVersionInfo()
  {
    return Version.GetVersionInfo(Game.staticPlatform);
  }

  public void SetInMatch(bool inMatch)
  {
    this.inMatch = inMatch;
    // Entering a match drops any saved post-match captures and shows InGame; leaving also clears
    // inGameplay and restores online or in-party status.
    if (inMatch)
    {
      ClearNextLevelSprites();

      platformClient.SetStatus(Profile.Status.InGame);
    }
    else
    {
      SetOnlineStatus();

      inGameplay = false;
    }
  }

  /// <summary>
  /// Reads and clears the error. A stored HostQuit is returned once, and the next call returns
  /// None.
  /// </summary>
  public NetChannelError ConsumeLastNetworkError()
  {
    NetChannelError lastError = lastNetworkError;
    lastNetworkError = NetChannelError.None;
    return lastError;
  }

  public void AddPostMatchCaptureToNextLevel(Sprite capture, int val)
  {
    // The slot index must be 0 to 4, matching the five-slot array.
    _nextLevelSprites[val] = capture;
  }

  public void ClearNextLevelSprites()
  {
    for (int i = 0; i < _nextLevelSprites.Length; i++)
    {
      Destroy(_nextLevelSprites[i]);
      _nextLevelSprites[i] = null;
    }
  }

  public void StartupInternetConnections()
  {
    if (!internetConnectionsStarted)
    {
      internetConnectionsStarted = true;
    }
  }

  /// <summary>
  /// Disconnects GameSparks only while the flag is set, then clears it. StartupInternetConnections
  /// only sets the flag again.
  /// </summary>
  public void ShutdownInternetConnections()
  {
    if (internetConnectionsStarted)
    {
      GameSparks.Core.GS.Disconnect();
      internetConnectionsStarted = false;
    }
  }

  /// <summary>
  /// Starts true, so the first ShutdownInternetConnections call disconnects.
  /// </summary>
  private bool internetConnectionsStarted = true;

  /// <summary>
  /// Index 0, the executable path, is skipped. Options that take a value consume the next argument,
  /// and when one is the last argument its value is ignored. Unknown arguments are ignored. For
  /// example, "--account-name X" sets testAccountName to X.
  /// </summary>
  private void ParseCommandLine()
  {
    string[] args = Environment.GetCommandLineArgs();
    for (int i = 1; i < args.Length; ++i)
    {
      string arg = args[i];
      if (arg == "--ranked")
      {
        cvars.ranked = true;
      }
      else if (arg == "--unranked")
      {
        cvars.unranked = true;
      }
      else if (arg == "--quickmatch")
      {
        cvars.quickMatch = true;
      }
      else if (arg == "--spectator")
      {
        this.isSpectator = true;
      }
      else if (arg == "--skip-role-select")
      {
        cvars.skipRoleSelect = true;
      }
      else if (arg == "--auto-invite-friends")
      {
        cvars.autoInviteFriends = true;
      }
      else if (arg == "--auto-accept-invites")
      {
        cvars.autoAcceptInvites = true;
      }
      else if (arg == "--no-main-menu-video")
      {
        cvars.noMainMenuVideo = true;
      }
      else if (arg == "--account-name" && i < args.Length - 1)
      {
        cvars.testAccountName = args[++i];
      }
      else if (arg == "--discord-instance" && i < args.Length - 1)
      {
        cvars.discordInstance = args[++i];
      }
    }
  }

  /// <summary>
  /// Leaves usePlatformClient, botPathInputID, testAccountName and discordInstance as they were
  /// serialized.
  /// </summary>
  void InitializeCVars()
  {
    cvars.playbackScrubbingInterval = 1000;
    cvars.debugCam = false;
    cvars.debugDisablePlayerBlinking = false;
    cvars.voiceEnabled = true;
    cvars.autoAcceptInvites = false;
    cvars.autoInviteFriends = false;
    cvars.ranked = false;
    cvars.unranked = false;
    cvars.quickMatch = false;
    cvars.skipRoleSelect = false;
    cvars.noMainMenuVideo = false;
    cvars.respondToCheckStatus = true;
  }

  Thread serverThread = null;
  GameServer localGameServer = null;

  /// <summary>
  /// Runs on the worker thread from StartLocalServer and builds the in-process server with the stub
  /// services. It listens on port 5000 only, as an Online match. The server keys come from NetLib
  /// constants.
  /// </summary>
  void ThreadProc(System.Object ipAddress)
  {
    localGameServer = new GameServer();
    GameServer.StartupConfig config = new GameServer.StartupConfig();
    config.platform = new GamePlatformAsync(this, localGameServer);
    config.logger = new BradeVik.KillerQueenX.Utility.Logger("Server");
    config.spectateManager = new SpectateManagerStub();
    config.playerStatsUpdater = new PlayerStatsUpdaterStub();
    config.errorReporter = new ErrorReporterStub();
    config.ipAddress = (string)ipAddress;
    config.startPort = 5000;
    config.endPort = 5000;
    config.matchType = MatchType.Online;
    NetLib.ServerConfig serverConfig = NetLib.Constants.GetServerConfig();
    serverConfig.netcodePrivateKey = NetLib.Constants.NetCodeInsecurePrivateKey;
    serverConfig.nextServerPrivateKey = NetLib.Constants.NextInsecureServerPrivateKey;
    serverConfig.nextServerPublicKey = NetLib.Constants.NextInsecureServerPublicKey;
    localGameServer.Start(config, serverConfig);
  }

  /// <summary>
  /// The address is passed to ThreadProc as an object. localGameServer is only assigned once that
  /// thread runs, so it can still be null right after this returns.
  /// </summary>
  public void StartLocalServer(string ipAddress)
  {
    serverThread = new Thread(ThreadProc);
    serverThread.Start(ipAddress);
  }

  /// <summary>
  /// Queues a shutdown event. When wait is true, the calling thread spins until isRunning goes
  /// false.
  /// </summary>
  public void StopLocalServer(bool wait)
  {
    if (localGameServer != null)
    {
      localGameServer.QueueEvent(GameServer.ServerEvent.Type.Shutdown, null);
      if (wait)
      {
        while(localGameServer.isRunning);
      }
    }
  }

  /// <summary>
  /// Queues the same shutdown but yields a frame at a time until the server stops.
  /// </summary>
  public IEnumerator StopLocalServerCoroutine()
  {
    if (localGameServer != null)
    {
      StopLocalServer(false);
      while(localGameServer.isRunning)
      {
        yield return null;
      }
    }
  }

  public void PostLaunchDebugRouting()
  {
    _ = platformClient.authStatus;
  }

  /// <summary>
  /// The handler receives a stream over the TextAsset bytes, or null when no TextAsset exists at
  /// that resource name.
  /// </summary>
  public struct ResourceLoadRequest
  {
    public delegate void completionHandlerDelegate(Stream resource);

    public string resourceName;
    public completionHandlerDelegate completionHandler;
  }

  public void EnqueueResourceLoadRequest(ResourceLoadRequest request)
  {
    lock (resourceLoadQueue)
    {
      resourceLoadQueue.Enqueue(request);
    }
  }

  /// <summary>
  /// Handles at most one request per frame. The lock covers only the dequeue, so the Resources load
  /// and the handler run outside it on the main thread.
  /// </summary>
  private void ServiceResourceLoadRequests()
  {
    ResourceLoadRequest request = new ResourceLoadRequest();
    bool do_action = false;
    lock (resourceLoadQueue)
    {
      if (resourceLoadQueue.Count > 0)
      {
        do_action = true;
        request = resourceLoadQueue.Dequeue();
      }
    }

    if (do_action)
    {
      MemoryStream resource = null;
      TextAsset resourceAsset = (TextAsset)Resources.Load(request.resourceName);
      if (resourceAsset != null)
      {
        resource = new MemoryStream(resourceAsset.bytes);
      }
      request.completionHandler(resource);
    }
  }

  /// <summary>
  /// Removing the last of three clients (index 2) selects index 1 after removal. Removing index 0
  /// of three selects the former second client. Removing the only client empties the list, so
  /// SetClient(0) adds a new one. A removed master client's role and network manager pass to the
  /// new current client.
  /// </summary>
  private void RemoveClient(MatchClient client)
  {
    int currentClientIndex = clients.IndexOf(client);

    //prevent accidentally leaving the game due to last client removal
    if (currentClientIndex == clients.Count - 1 && currentClientIndex > 0)
    {
      currentClientIndex--;
    }

    bool currentClientIsMasterClient = client.isMasterClient;

    client.networkManager.Disconnect();

    clients.Remove(client);

    SetClient(currentClientIndex);

    if (currentClientIsMasterClient)
    {
      currentClient.isMasterClient = currentClientIsMasterClient;
      masterClient = currentClient;
      networkManager = currentClient.networkManager;
    }
  }

  /// <summary>
  /// An index at or past the end adds exactly one client, not enough to reach that index. With two
  /// clients, SetClient(5) creates a client at index 2. Interpolation is reset only when the
  /// current client changes.
  /// </summary>
  public void SetClient(int clientIndex)
  {
    MatchClient newClient = null;
    if (clientIndex >= clients.Count)
    {
      newClient = AddClient();
    }
    else
    {
      newClient = clients[clientIndex];
    }

    if (newClient != currentClient)
    {
      currentClient = newClient;
      currentClient.ResetInterpolation();
    }
  }

  public enum ClientError
  {
    None,
    SpectateNoRecordings,
    SpectateUnableToReachServer,
    PartyLeaderReturnedToMainMenu,
  }

  /// <summary>
  /// Holds one pending error. Setting a new one overwrites it, and PopClientError returns it and
  /// clears it.
  /// </summary>
  private ClientError clientError = GameManager.ClientError.None;

  public void SetClientError(ClientError clientError)
  {
    this.clientError = clientError;
  }

  public ClientError PopClientError()
  {
    ClientError temp = clientError;
    clientError = ClientError.None;
    return temp;
  }

  /// <summary>
  /// Client-switch keys are read only when the console is closed and the debug camera is off.
  /// </summary>
  private void DEBUGHandleDebugInput() {
    if (!MiteVik.DevConView.Instance.IsOpen && !cvars.debugCam) {
      DEBUGHandleClientSwitchInput();
    }
  }

  /// <summary>
  /// Works in local matches only. Backspace removes the current client, and F1 to F8 select clients
  /// 0 to 7, adding one client when the index is past the end.
  /// </summary>
  private void DEBUGHandleClientSwitchInput(){
    if(isLocalMatch)
    {

      if(UnityEngine.Input.GetKeyUp(KeyCode.Backspace))
      {
        RemoveClient(currentClient);
      }

      if(UnityEngine.Input.GetKeyUp(KeyCode.F1))
      {
        SetClient(0);
      }
      else if(UnityEngine.Input.GetKeyUp(KeyCode.F2))
      {
        SetClient(1);
      }
      else if(UnityEngine.Input.GetKeyUp(KeyCode.F3))
      {
        SetClient(2);
      }
      else if(UnityEngine.Input.GetKeyUp(KeyCode.F4))
      {
        SetClient(3);
      }
      else if(UnityEngine.Input.GetKeyUp(KeyCode.F5))
      {
        SetClient(4);
      }
      else if(UnityEngine.Input.GetKeyUp(KeyCode.F6))
      {
        SetClient(5);
      }
      else if(UnityEngine.Input.GetKeyUp(KeyCode.F7))
      {
        SetClient(6);
      }
      else if(UnityEngine.Input.GetKeyUp(KeyCode.F8))
      {
        SetClient(7);
      }
    }
  }

  /// <summary>
  /// Builds a stats tracker from the PostMatchMockData resource. SetClient(i) adds one client per
  /// mock player after the first, each becoming current in turn. The last player flagged as account
  /// holder becomes the TestClient account, and its actor number goes to the client current at the
  /// end. The serialized tracker is sent reliably through the shared manager.
  /// </summary>
  void DEBUGSendPostMatchData()
  {
    var postMatchMockData = Resources.Load<PostMatchMockData>("PostMatchMockData");

    var tracker = new GameLogic.Stats.Tracker();
    tracker.profiles = new List<Profile>();

    TestAccount testAccount = null;
    int testActorNr = 0;
    for (int i = 0; i < postMatchMockData.players.Length; i++)
    {
      if (i != 0)
      {
        SetClient(i);
      }

      PostMatchMockData.PlayerStats playerStats = postMatchMockData.players[i];
      var stats = new GameLogic.Stats.PlayerMatchStats();
      stats.team = playerStats.team;
      stats.entityType = playerStats.type;
      stats.entitySkin = playerStats.skin;
      stats.actorNr = playerStats.actorNr;
      stats.inputID = playerStats.inputId;
      stats.nickname = playerStats.nickname;
      stats.playerId = playerStats.playerId;

      stats.kills = playerStats.kills;
      stats.deaths = playerStats.deaths;
      stats.berries = playerStats.berries;
      stats.snail = playerStats.snail;
      stats.dropped = playerStats.dropped;

      tracker.playerMatchStats.Add(stats);

      var profile = new Profile();
      profile.rankedRankingData = new GameLogic.Profile.RankingData();
      profile.rankedRankingData.rating = playerStats.rankedRanking;
      profile.rankingAdjustment = playerStats.rankingAdjustment;
      profile.previousLeague = playerStats.previousLeague;
      profile.currentLeague = playerStats.currentLeague;
      profile.playerId = playerStats.playerId;
      profile.rankedRecord = new GameLogic.Profile.Record(playerStats.rankedWins, playerStats.rankedLoses);

      tracker.profiles.Add(profile);

      if (playerStats.makeAccountHolder)
      {
        testAccount = new TestAccount();
        testAccount.username = playerStats.nickname;
        testAccount.userId = playerStats.playerId;
        profile.playerId = playerStats.playerId;
        profileCache.AddProfileToCache(profile);
        testActorNr = playerStats.actorNr;
      }
    }

    ((TestClient)GMInstance.platformClient).SetAccount(testAccount);

    tracker.mapPool = postMatchMockData.mapPool.ToList();
    tracker.gameWinners = postMatchMockData.gameWinners;
    tracker.matchType = postMatchMockData.matchType;

    currentClient.networkManager.actorNr = testActorNr;

    var sendCommand = new GameLogic.ServerCommands.ServerCommand();
    sendCommand.type = GameLogic.ServerCommands.ServerCommand.Type.DEBUGLoadPostMatchData;
    var bytes = tracker.Serialize();
    sendCommand.command = bytes;
    GMInstance.networkManager.SendCommand(sendCommand, SendCommandFlags.Reliable);
  }

  private bool AllowNetworkAccess()
  {
    return true;
  }

  /// <summary>
  /// Runs the two prefetches one after the other.
  /// </summary>
  private IEnumerator PrefetchGameplayAssets()
  {
    // Transfers to bundle
    yield return ServerAnimator.PrefetchAnimatorControllers();
    yield return PrefetchGameplayAudio();
  }

  private IEnumerator PrefetchGameplayAudio()
  {
    // Only Gameplay-typed audio events are prefetched, one at a time.
    foreach (AudioEventConfig.AudioEventAssetConfig assetConfig in AudioEventConfig.Instance.audioEventAssets)
    {
      if (assetConfig.assetType == AudioEventConfig.AudioEventAssetType.Gameplay)
      {
        // Note: no unset pending-- these are not uncached, UnloadAssetBundles task is responsible for that
        yield return GameManager.GMInstance.assetSystem.PrefetchAssetAsync<AudioEvent>(assetConfig.fileName);
      }
    }
  }
}
