/*
 * Drives the front-end menus as one singleton component: a stack of full-screen views with a
 * cursor, a separate list of overlay popups on top, and handlers that react to party, matchmaking,
 * auth and network-error events. Awake only records the instance and hides it, while Initialize
 * subscribes to the events, builds the main menu and shows any stored error. Pushing a view goes
 * through Push and AddScreenToStack, and leaving goes through Pop or PopToFront; both animate
 * through AnimateUI, which sets animatingUI so that CanInteract blocks input until the transition
 * ends. Online play runs ValidateMenuAction, then a party status check, then the role-select or
 * find-match screen, with failures returning to the main menu. Most popups go through ShowOverlay
 * and CloseOverlay, and an overlay being open disables main-menu interaction, per-player shortcuts
 * and ask-to-join prompts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;
using UnityEngine.SceneManagement;
using GameLogic.WebService.Model;
using UnityEngine.Events;
using UnityEngine.UI;
using MiteVik;
using GameLogic;
using Profile = ProfileView;

public class UIManager : MonoBehaviour {

    // MARK: Variables

    public class Screen {
        public string    name;
        public UIView view;
        public Screen( string name, UIView view ) {
            this.name = name;
            this.view = view;
        }
    }

    /// <summary>
    /// Identifies the menu choice being attempted, so that ValidateMenuAction can apply auth and
    /// party rules to it and the matchmaker flow can recall it later through lastMenuAction.
    /// </summary>
    public enum MenuAction {
        Local,
        QuickMatch,
        Unranked,
        Ranked,
        Custom,
        Tutorial,
        SpectateLegacy,
        SpectateRandom,
        OpenFriendsList,
        ShowProfile,
    }

    /// <summary>
    /// Full-screen views, with the main menu kept at index 0 and each pushed screen appended after
    /// it; PopToFront removes everything above index 0.
    /// </summary>
    public List<Screen> UIScreenStack = new List<Screen>();
    /// <summary>
    /// Index of the active screen in UIScreenStack. It is -1 before the main menu exists, 0 on the
    /// main menu, and is raised by one on each push and lowered by one on each pop.
    /// </summary>
    int ScreenStackCursor = -1;

    public GameObject[] Controllers;
    bool controllerPanelVisible = true;

    public GameObject contentContainer;
    public string ToLoad = "NavMenu";
    public UI_Overlay overlayUI;
    public ControllerPanel controllerPanel;
    public GameObject alertPrefab;

    public ReconnectAlert       reconnectAlertPrefab;
    public AskToJoinRequestAlert askToJoinRequestAlertPrefab;

    /// <summary>
    /// Join requests are held here, not prompted on arrival; Update drains them one at a time
    /// through CheckForPendingAskToJoinRequest, and only while no overlay is open.
    /// </summary>
    Queue<DiscordUtility.AskToJoinRequest> askToJoinQueue;

    [HideInInspector] public UIView navMenu;

    [HideInInspector] public MatchFinder matchFinder;

    [HideInInspector] public MenuAction lastMenuAction;

    [SerializeField]
    private GameObject addControllerGO;

    private string currentScreen;

    private GameManager         gameManager;
    private InputManager        inputManager;
    private UIMenuManager       uiMenuManager;

    private List<GameObject>    overlays;
    private AlertUI             errorAlert;
    private FriendsList         friendsList;

    /// <summary>
    /// Set false by ToggleAllInteractions while a party status check is pending. Together with
    /// animatingUI, it makes up CanInteract, which gates view input and per-player shortcuts.
    /// </summary>
    private bool canInteract = false;
    private bool animatingUI = false;

    private bool _hasError = false;
    public bool hasError { get { return _hasError; } }

    private static UIManager    uiManager;

    /// <summary>
    /// Screen and prefab names. Push switches on them, and AddScreenToStack and ShowOverlay use
    /// them to build "Assets/Prefabs/UI/{name}.prefab" paths, so a value must match its prefab file
    /// name.
    /// </summary>
    public const string MainMenu            = "Main Menu";
    public const string Online              = "Online";
    public const string PartyMenu           = "Party Menu";
    public const string QuickMatch          = "Quick Match";
    public const string Cancel              = "Cancel";
    public const string FindMatch           = "FindMatch";
    public const string Profile             = "Profile";
    public const string FriendsList         = "FriendsList";
    public const string PartyInvitationPrompt = "PartyInvitationPrompt";
    public const string RoleSelect          = "RoleSelect";
    public const string Spectate            = "Spectate";
    public const string LocalWireless       = "AdHoc";
    public const string GenericPrompt       = "GenericPrompt";
    public const string Tutorial            = "Tutorial";

    private AudioEvent selectSound;
    private AudioEvent toggleSound;
    private AudioEvent cancelSound;

    [SerializeField] private NewCharacterAlert newCharacterAlert;

    /// <summary>
    /// These flags stop repeated profile or friends-list fetches while one is still waiting on its
    /// callback; each callback clears its flag.
    /// </summary>
    private bool profileRequestInProgress = false;
    private bool friendRequestInProgress  = false;

    /// <summary>
    /// A view counts as top only when no overlay is open and it is the last entry of UIScreenStack,
    /// so any popup makes this false even for the main menu.
    /// </summary>
    public bool IsTopScreen( UIView view ) {
        if( overlays.Count > 0 ) {
            return false;
        }

        int c = UIScreenStack.Count;
        if( c > 0 && UIScreenStack[c-1].view == view ) { return true; }
        return false;
    }

    public bool CanInteract { get { return canInteract && !animatingUI; } }
    public static UIManager Instance { get { return uiManager; } }


    // MARK: Setup

    private void Awake() {
        // Kept inactive, so Update does not run, until Initialize is called; the static instance
        // is still available to callers in the meantime.
        gameObject.SetActive( false );

        uiManager               = this;
        gameManager     = GameManager.GMInstance;
        inputManager    = gameManager.inputManager;
        overlays        = new List<GameObject>();
        askToJoinQueue  = new Queue<DiscordUtility.AskToJoinRequest>();
        addControllerGO.SetActive( false );
    }

    public void Initialize() {
        // Order matters here: matchFinder must exist before its events are subscribed, and
        // InitMainMenu must run before ShowLastError, because ShowError reaches ShowOverlay, which
        // calls uiMenuManager without a null check.
        gameObject.SetActive( true );

        canInteract = true;

        matchFinder = gameObject.AddComponent<MatchFinder>();
        Cursor.visible = true;

        selectSound = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSelect);
        toggleSound = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuToggle);
        cancelSound = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.simpleNotifyEscape);

        gameManager.platformClient.OnAuthStatusUpdated += AuthStatusChanged;


        // Lets every connected controller drive the menus, not only the first player.
        inputManager.EnableUIControlsForAllControllers();

        matchFinder.Initialize( gameManager );

        matchFinder.OnJoinedRoomSuccess += OnJoinedRoomSuccess;
        matchFinder.OnJoinedRoomFailure += OnJoinedRoomFailure;

        PartyManager partyManager   = gameManager.partyManager;
        partyManager.OnPartyUpdated += OnPartyUpdated;
        partyManager.OnPartyLeaderStartedMatchmaking += OnPartyLeaderStartedMatchmaking;
        partyManager.OnPartyLeaderStartedRoleSelect += OnPartyLeaderStartedRoleSelect;
        partyManager.OnReceivedPartyInvitation += OnReceivedPartyInvitation;
        partyManager.OnReceivedPartyStatus += OnReceivedPartyStatus;
        partyManager.OnPartyError += OnPartyError;
        partyManager.OnReceivedPartyDisbanded += OnReceivedPartyDisbanded;
        partyManager.OnReceivedAskToJoinRequest += OnReceivedAskAskToJoinRequest;

        LoadingOverlay.ClearLoadingImageOverlay();

        InitMainMenu();
        ShowLastError();

    }

    /// <summary>
    /// Runs once, since uiMenuManager is only set here and its presence ends any later call early.
    /// </summary>
    private void InitMainMenu() {
        // Create nav menu
        if( uiMenuManager != null ) { return; }

        currentScreen = MainMenu;
        // The null binds to the Action overload of AddScreenToStack, which loads the "Main Menu"
        // prefab, inserts it at index 0 and moves the cursor from -1 to 0.
        AddScreenToStack( MainMenu, null );

        // The nav menu is parented under contentContainer but is not added to UIScreenStack;
        // uiMenuManager, taken from it, is what the rest of the class opens, closes and toggles.
        GameObject go = Instantiate( gameManager.assetSystem.LoadAsset<GameObject>( "NavMenu", "Assets/Prefabs/UI/NavMenu.prefab" ) );
        go.transform.SetParent( contentContainer.transform, false );
        navMenu         = go.GetComponent<UIView>();
        uiMenuManager   = navMenu.GetComponent<UIMenuManager>();

        newCharacterAlert.ShowNewCharacterAlert();

        controllerPanel.ToggleFriendsListButton( true );
        TogglePartyLeaderControls( gameManager.partyManager.isPartyLeader );
    }


    /// <summary>
    /// Shows the given overlay type and plays the intro transition on the shared overlay animator;
    /// error paths call this first so the overlay layer is visible.
    /// </summary>
    public void IntroScene(UI_Overlay.OverlayTypes type = UI_Overlay.OverlayTypes.None) {
        overlayUI.ShowOverlay(type);
        overlayUI.animator.SetTrigger("IntroScene");
    }

    public void ActivateOverlay(bool active) {
        overlayUI.ShowOverlay(UI_Overlay.OverlayTypes.None);
        overlayUI.animator.SetBool("Enabled", active);
    }

    public void ShowLastError() {

        // Both stored errors are taken before branching, so when a network error is present the
        // client error taken here is not shown. A network error takes precedence, and _hasError
        // drops back to false only when neither is set.
        var lastNetworkError    = gameManager.ConsumeLastNetworkError();
        var lastClientError     = gameManager.PopClientError();

        _hasError = true;

        if( lastNetworkError != NetChannelError.None ) {
            IntroScene( UI_Overlay.OverlayTypes.None );

            switch ( lastNetworkError) {
                case NetChannelError.Full:
                    ShowError( null, "Server is full. You can try spectating instead.", "OK" );
                    break;
                case NetChannelError.FailedConnect:
                    ShowError( null, "There was a problem connecting. Try again later.", "OK" );
                    break;
                case NetChannelError.KickedByHost:
                    ShowError( null, "The party leader dropped you from the game server.", "OK" );
                    break;
                case NetChannelError.Idle:
                    ShowError( null, "You have been disconnected due to inactivity.", "OK" ); 
                    break;
                case NetChannelError.StatsUpdate:
                    ShowError( null, "Error updating all players stats.", "OK" ); 
                    break;
                case NetChannelError.Disconnect:
                    // After a ranked match, a dropped connection offers the reconnect alert
                    // instead of a plain error.
                    if( gameManager.lastMatchType == MatchType.Ranked ) {
                        ShowRankedReconnectAlert();
                    } else {
                        ShowError( null, "You have lost your connection to the game server.", "OK" ); 
                    }
                    break;
                case NetChannelError.HostCrash:
                    // A host crash is reported through the matchmaking failure handler as
                    // InvalidClientVersion, which shows the update-required message and returns to
                    // the main menu.
                    OnJoinedRoomFailure( MatchmakerClient.Error.InvalidClientVersion );
                    break;
            }
        } else if( lastClientError != GameManager.ClientError.None ) {

            IntroScene( UI_Overlay.OverlayTypes.None );
            switch ( lastClientError ) {
                case GameManager.ClientError.SpectateUnableToReachServer:
                    ShowError( null, "You were disconnected from the network.", "OK" );
                    break;
                case GameManager.ClientError.SpectateNoRecordings:
                    ShowError( null, "No recordings available at this time.  Please try again later", "OK" );
                    break;
                case GameManager.ClientError.PartyLeaderReturnedToMainMenu:
                    ShowError( null, "Party leader returned to the main menu", "OK" );
                    TogglePartyLeaderControls( false );
                    break;
            }
            
        } else {
            _hasError = false;
        }

    }

    /// <summary>
    /// The connection argument is not used; the alert is created under the overlay canvas and given
    /// this manager, without being added to the overlays list.
    /// </summary>
    void ShowRankedReconnectAlert( GameLogic.WebService.Model.Connection connection = null ) {
        var alert   = Instantiate( reconnectAlertPrefab, overlayUI.transform );
        alert.Init( this );
    }

    // MARK: Input

    public bool OnMainMenu { get { return ScreenStackCursor == 0 && overlays.Count == 0; } }

    /// <summary>
    /// View input is handled every frame when CanInteract is true, while the per-player shortcuts
    /// below run only on the main menu (cursor 0). At most one shortcut is acted on per frame,
    /// because each branch that handles one breaks out of the player loop.
    /// </summary>
    void Update() {
        UpdateActiveView();

        if( ScreenStackCursor == 0 && CanInteract ) {
            // New controllers are polled for join only when the party manager allows it.
            if( gameManager.partyManager.ControllersCanJoin() ) {
                gameManager.inputManager.PollPlayerJoin();
            }

            List<InputManager.PlayerMap> activePlayers = inputManager.ActivePlayers();

            foreach( InputManager.PlayerMap player in activePlayers ) {
                if( !GameLogic.Game.gameConfiguration.gameParams.switchDemo ) {
                    if ( inputManager.GetButtonDown( player, (int) GameInputActions.FriendsList ) ) {
                        ShowFriendsList();
                        break;
                    } else if( inputManager.GetButtonDown( player, (int) GameInputActions.Start ) &&
                            player.inputId == 0 &&
                            player.player.IsCurrentInputSource( (int) GameInputActions.Start, Rewired.ControllerType.Joystick ) ) {
                        uiMenuManager.CloseMenu( "Options" );
                    } else if ( inputManager.GetButtonDown( player, (int) GameInputActions.Back ) ) {
                        // With no overlay open and the nav menu on its Online page, Back returns
                        // to the main page. Otherwise it closes the top overlay as input-driven,
                        // so views that refuse cancel stay open.
                        if( overlays.Count == 0 && uiMenuManager.MenuStateString == Online ) {
                            uiMenuManager.SetMenuState( MainMenu );
                        } else {
                            CloseOverlay( true );
                        }

                        if( newCharacterAlert.gameObject.activeSelf ) {
                            newCharacterAlert.Dismiss();
                        }
                        break;
                    } else if ( overlays.Count == 0 && inputManager.GetButtonDown( player, (int)GameInputActions.LeaveParty ) && GameManager.GMInstance.partyManager.GetActiveParty().isRemoteParty) { // not local party
                        controllerPanel.LeaveParty();
                        SoundManager.PlaySFX( GameManager.GMInstance.assetSystem.LoadAudioEvent( AudioEventConfig.Instance.friendGroupDisband ) );
                        break;
                    } else if ( (inputManager.GetButton( player, (int) GameInputActions.LeftShoulder ) && inputManager.GetButtonDown( player, (int) GameInputActions.RightShoulder )) ||
                        (inputManager.GetButtonDown( player, (int) GameInputActions.LeftShoulder ) && inputManager.GetButton( player, (int) GameInputActions.RightShoulder )) ) {
                        if( gameManager != null && gameManager.platformClient != null ) {
                            gameManager.platformClient.TryShowControllerApplet();
                            break;
                        }
                    }
                }
            }
        }

        // When nothing valid is selected and no overlay is open, the active screen is refreshed so
        // it can restore its own selection.
        GameObject currentSelected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;

        // remove hot spot when no longer selected, cause hot spots are stupid
        if( overlays.Count == 0 ) {
            if( currentSelected == null || !currentSelected.activeInHierarchy ) {
                if ( this.UIScreenStack.Count > 0 ) {
                    this.UIScreenStack[this.ScreenStackCursor].view.UpdateUI();
                }
            }

            // Join prompts are only offered from here, so they never stack on top of an open
            // overlay.
            CheckForPendingAskToJoinRequest();
        }
    }

    /// <summary>
    /// Unsubscribes from every event that Initialize subscribed, so the publishers keep no
    /// references to a destroyed instance; matchFinder is checked because it is only created by
    /// Initialize.
    /// </summary>
    void OnDestroy() {
        gameManager.platformClient.OnAuthStatusUpdated -= AuthStatusChanged;
                
        PartyManager partyManager = gameManager.partyManager;
        partyManager.OnPartyUpdated -= OnPartyUpdated;
        partyManager.OnPartyLeaderStartedMatchmaking -= OnPartyLeaderStartedMatchmaking;
        partyManager.OnPartyLeaderStartedRoleSelect -= OnPartyLeaderStartedRoleSelect;
        partyManager.OnReceivedPartyInvitation -= OnReceivedPartyInvitation;
        partyManager.OnReceivedPartyStatus -= OnReceivedPartyStatus;
        partyManager.OnPartyError -= OnPartyError;
        partyManager.OnReceivedPartyDisbanded -= OnReceivedPartyDisbanded;
        partyManager.OnReceivedAskToJoinRequest -= OnReceivedAskAskToJoinRequest;

        if( matchFinder != null ) {
            matchFinder.OnJoinedRoomSuccess -= OnJoinedRoomSuccess;
            matchFinder.OnJoinedRoomFailure -= OnJoinedRoomFailure;
        }

        // Clearing the static instance makes UIManager.Instance return null once this object is
        // gone.
        uiManager = null;
        askToJoinQueue.Clear();
        
    }

    // MARK: Menu methods


    public void Push(string view, Action completion = null ) {
        // Replaced with a no-op so that later code can pass the completion on without null checks.
        if( completion == null ) { completion = () => {}; }

        // Pushing the screen already shown does not animate or stack a second copy; it only
        // refreshes the view at the cursor.
        if ( currentScreen == view ) { // ignore pushing same view
            UIScreenStack[ScreenStackCursor].view.UpdateUI();
            return;
        }

        switch( view ) {
            // A plain string, not one of the constants, that cancels matchmaking and pops to the
            // main menu instead of pushing anything.
            case "Cancel Network":
                CancelQuickMatch(); 
                break;
            case FriendsList:
                ShowFriendsList();
                break;
            // Spectate and Tutorial play an outro and leave the menus for another scene, so they
            // are never added to the stack.
            case Spectate:
                StartCoroutine(OutroToSceneLoad(view));
                break;
            case Profile:
                StartCoroutine(OutroToProfile());
                break;
            case FindMatch:
            case RoleSelect:
                // Matchmaking screens tell the game manager before the screen is stacked; the
                // completion runs when the new view's intro plays.
                gameManager.StartingMatchmaking();
                AddScreenToStack( view, completion );
                break;
            case LocalWireless:
                AddScreenToStack( view, completion );
                break;
            case Tutorial:
                StartCoroutine(OutroToSceneLoad( view ));
                break;
            default:
                AddScreenToStack( view, completion );
                break;
        }
    }

    public void StartRemotePartyHeartbeatCoroutines() {
        gameManager.partyManager.StartSendingHeartbeat();
        gameManager.partyManager.StartCheckingHeartbeat();
    }

    public void CheckForRankedReconnectGame() {
        StartCoroutine( CheckForRankedReconnectGameCR() );
    }

    /// <summary>
    /// Waits on the match finder's reconnect check and shows the reconnect alert if it reports a
    /// connection; the other callbacks are null and the delay is zero.
    /// </summary>
    public IEnumerator CheckForRankedReconnectGameCR() {
        yield return matchFinder.CheckForRankedReconnect( 
        (Connection connection) => {
            ShowRankedReconnectAlert();
        }, null, null, 0f );
    }

    IEnumerator OutroToSceneLoad(string view) {
        // The pod overlay is blue for the tutorial and gold for spectating. The half-second wait
        // lets the overlay and main-menu outro play before the scene change starts.
        overlayUI.ShowOverlay(UI_Overlay.OverlayTypes.Pod, view == Tutorial ? LevelUtility.Color.Blue : LevelUtility.Color.Gold );
        overlayUI.animator.SetTrigger("OutroScene");
        UIScreenStack[0].view.AnimateOutro();

        yield return new WaitForSeconds(0.5f);

        switch( view ) {
            case Spectate:
                gameManager.SpectateRandom();
                break;
            case Tutorial:
                StartTutorial();
                break;
        }
    }

    


    /// <summary>
    /// spectator true checks the SpectateLegacy rules (blocked in a remote party); false checks the
    /// QuickMatch rules (at most 4 members for a leader).
    /// </summary>
    public void StartQuickMatch( bool spectator ) {
        if ( ValidateMenuAction( (spectator ? MenuAction.SpectateLegacy : MenuAction.QuickMatch ) ) ) {
            Push( FindMatch, () => {
                gameManager.isSpectator = spectator;
                matchFinder.FindMatch();
            } );
        }
    }


    /// <summary>
    /// Skips ValidateMenuAction and joins the given address and port directly as a player.
    /// </summary>
    public void StartQuickMatch( string ipAddress, ushort port ) {
        Push( FindMatch, () => {
            gameManager.isSpectator = false;
            matchFinder.FindMatch( ipAddress, port );
        } );
    }

    public void StartUnrankedMatch() {
        StartMatchmakerFlow( MenuAction.Unranked );
    }

    public void StartRankedMatch() {
        StartMatchmakerFlow( MenuAction.Ranked );
    }

    public void StartCustomMatch() {
        StartMatchmakerFlow( MenuAction.Custom );
    }

    /// <summary>
    /// Starts the first half of online matchmaking. Outstanding invitations are withdrawn, a party
    /// status check is requested, and input is frozen behind a waiting prompt.
    /// OnReceivedPartyStatus completes the flow, unfreezing input and calling the private overload,
    /// which reads lastMenuAction to pick the match type.
    /// </summary>
    public void StartMatchmakerFlow( MenuAction menuAction ) {
        if ( ValidateMenuAction( menuAction ) ) {
            PartyManager partyManager   = GameManager.GMInstance.partyManager;
            partyManager.WithdrawInvitations();
            partyManager.CheckPartyStatus();

            ToggleAllInteractions( false );

            string title;
            string body;
            // A remote party waits for its members, while a solo or local party is told that a
            // region is being found.
            if( partyManager.GetActiveParty().isRemoteParty ) {
                title   = "Waiting on Party";
                body    = "Waiting for all party members to join";
            } else {
                title   = "Connecting";
                body    = "Finding the best region";
            }
            GameObject go = ShowOverlay( GenericPrompt );
            go.GetComponent<GenericPopupPrompt>().SetupPrompt( title, body );

            lastMenuAction = menuAction;
        }
    }

    /// <summary>
    /// Second half of the matchmaker flow, reached when every party member reports ready. Custom
    /// matches always skip role select, as do other modes when the skipRoleSelect cvar is set.
    /// Otherwise the party is notified and the RoleSelect screen is pushed.
    /// </summary>
    void StartMatchmakerFlow() {
        bool switchToFindMatch      = gameManager.cvars.skipRoleSelect;

        // if starting a custom game, skip role select
        if( lastMenuAction == MenuAction.Custom ) {
            switchToFindMatch   = true;
        }

        if( switchToFindMatch ) {
            StartFindMatchmakerMatch();
        } else {
            gameManager.partyManager.NotifyPartyStartedRoleSelect();
            Push( RoleSelect, () => { IntroScene( UI_Overlay.OverlayTypes.None ); });
        }
    }

    /// <summary>
    /// Validates again with the stored action, since party size or leadership may have changed
    /// during role select. Matchmaking starts in the push completion, so it begins once the
    /// FindMatch view has been stacked.
    /// </summary>
    public void StartFindMatchmakerMatch() {
        if ( ValidateMenuAction( lastMenuAction ) ) {
            Push( FindMatch, () => {
                IntroScene( UI_Overlay.OverlayTypes.None );
                gameManager.isSpectator = false;
                MatchType matchType ;
                // For example, Ranked maps to MatchType.Ranked and Unranked to Casual. Any other
                // stored action is logged and falls back to Casual.
                switch ( lastMenuAction ) {
                    case MenuAction.Ranked:
                        matchType = MatchType.Ranked;
                        break;
                    case MenuAction.Unranked:
                        matchType = MatchType.Casual;
                        break;
                    case MenuAction.Custom:
                        matchType = MatchType.Custom;
                        break;
                    default:
                        Debug.LogError( "Invalid menu action for matchmaker: " + lastMenuAction );
                        matchType = MatchType.Casual;
                        break;
                }
                matchFinder.StartMatchmaking( matchType );
            } );
        }
    }

    public void StartLocalMatch() {
        if( ValidateMenuAction( MenuAction.Local ) ) {
            SoundManager.PlaySFX( selectSound );
            gameManager.StartLocalMatch();
        }
    }

    

    public void StartTutorial() {
        if ( ValidateMenuAction( MenuAction.Tutorial ) ) {
            SoundManager.PlaySFX( selectSound );
            TutorialSelection.playCompleteAnim = false;
            gameManager.StartTutorialSelection();
        }
    }

    /// <summary>
    /// Empty; Push handles LocalWireless by stacking its screen instead.
    /// </summary>
    public void StartLocalWireless() {
    }

    /// <summary>
    /// Closes the nav menu and hides the friends button, then waits half a second for that to
    /// animate before requesting the local account's profile.
    /// </summary>
    IEnumerator OutroToProfile() {
        uiMenuManager.CloseMenu( "" );
        controllerPanel.friendsListButton.gameObject.SetActive( false );

        yield return new WaitForSeconds(0.5f);
        ShowProfile();
    }

    public void ShowProfile() {
        IPlatformClient platformClient = GameManager.GMInstance.platformClient;
        ShowProfile( platformClient.GetAccount().userId );
    }
    public void ShowProfile( string userId ) {
        StartCoroutine( ShowProfileEnumerator( userId ) );
    }

    /// <summary>
    /// The work happens in the fetch callbacks, not across frames: the coroutine ends immediately.
    /// Requests are refused while one is in flight or when validation fails. Success shows the
    /// first returned profile, an empty result only logs, and failure reopens the menu with an
    /// error.
    /// </summary>
    IEnumerator ShowProfileEnumerator( string playerId ) {
        if( ValidateMenuAction( MenuAction.ShowProfile ) && !profileRequestInProgress ) {

            profileRequestInProgress    = true;

            var platformClient          = GameManager.GMInstance.platformClient;
            var idArray                 = new List<string>() { playerId };

            SoundManager.PlaySFX( selectSound );
            platformClient.FetchProfiles( "playerIds", idArray, true, null, (List<GameLogic.Profile> profiles) => {
                if( profiles == null || profiles.Count == 0 ) {
                    Debug.Log( "No profiles found!" );
                    profileRequestInProgress = false;
                } else {
                    var profile = profiles[0];
                    ShowProfile( profile );
                    uiMenuManager.CloseMenu( "" );
                    profileRequestInProgress = false;
                }
            }, () => {
                uiMenuManager.OpenMenu();
                ShowError( null, "Unable to fetch profile at this time", "OK" );
                profileRequestInProgress = false;
            });
        }
        yield break;
    }

    /// <summary>
    /// Builds the profile screen from its prefab, hands it the data and pushes it through the
    /// GameObject overload of AddScreenToStack.
    /// </summary>
    public void ShowProfile( GameLogic.Profile profile) {
        GameObject go = Instantiate( gameManager.assetSystem.LoadAsset<GameObject>( Profile, string.Format("Assets/Prefabs/UI/{0}.prefab", Profile ) ) );
        go.GetComponent<Profile>().profile = profile;

        AddScreenToStack(Profile, go);

        SoundManager.PlaySFX( GameManager.GMInstance.assetSystem.LoadAudioEvent( AudioEventConfig.Instance.friendProfile ) );
    }

    /// <summary>
    /// Stops the matcher, resets game state, tells party members that the leader cancelled, and
    /// returns to the main menu.
    /// </summary>
    public void CancelQuickMatch() {
        Debug.Log( "Cancelling find match" );
        SoundManager.PlaySFX( cancelSound );
        ResetRankedMatch();
        gameManager.partyManager.NotifyPartyErrorOccured( "Party leader cancelled matchmaking" );
        PopToFront();
    }

    public void CancelSpectate() {
        gameManager.Reset();
        PopToFront();
    }

    public void ResetRankedMatch() {
        matchFinder.Cancel();
        gameManager.Reset();
    }

    public void Pop( Action completion = null ) {
        RemoveScreenFromStack( completion );
    }

    /// <summary>
    /// Collapses the stack to the main menu. For example, with stack [Main, A, B, C] and cursor 3,
    /// the loop removes B and then A, the cursor becomes 0, and C, the screen being left, is
    /// removed and destroyed last. Nothing happens when already at cursor 0.
    /// </summary>
    public void PopToFront() {
        if ( ScreenStackCursor > 0 ) {
            Screen consumedScreen       = UIScreenStack[ScreenStackCursor];
            for ( int i = ScreenStackCursor - 1; i > 0; --i ) {
                var screen = UIScreenStack[i];
                UIScreenStack.Remove( screen );
                Destroy( screen.view.gameObject );
            }
            ScreenStackCursor = 0;
            Screen mainMenu             = UIScreenStack[0];
            UIView view                 = mainMenu.view;
            // The main menu replays its intro, but the departing screen is destroyed at once with
            // no outro, unlike in RemoveScreenFromStack.
            view.GetComponent<Animator>().SetTrigger( "Intro" );
            currentScreen = mainMenu.name;

            UIScreenStack.Remove( consumedScreen );
            Destroy(consumedScreen.view.gameObject);

            OpenMenu();

            controllerPanel.ShowStartToJoin( true );
            view.UpdateUI();
            view.UpdateControllerPanel();
        }
    }

    public void OpenMenu() {
        if( uiMenuManager != null ) {
            uiMenuManager.OpenMenu();
        }
    }

    public void CloseMenu() {
        if( uiMenuManager != null ) {
            uiMenuManager.CloseMenu( "" );
        }
    }


    // MARK: Overlay methods

    public GameObject ShowError( string title, string body, string confirmText = "OK", Action dismissCallback = null ) {
        IntroScene(UI_Overlay.OverlayTypes.None);

        var alertGO = Instantiate( alertPrefab, overlayUI.transform );
        var alert   = alertGO.GetComponent<AlertUI>();
        alert.type  = AlertUI.Type.Warning;
        if( title == null ) {
            alert.titleText.gameObject.SetActive( false );
        } else {
            alert.titleText.SetText( title );
        }

        if( body == null ) {
            alert.bodyText.gameObject.SetActive( false );
        } else {
            alert.bodyText.SetText( body );
        }

        if( !confirmText.IsNullOrWhitespace() ) {
            GameObject confirmButtonGO  = Instantiate( alert.cancelButtonPrefab, alert.buttonContainer.transform );
            DropShadowText confirmLabel = confirmButtonGO.GetComponent<DropShadowText>();
            confirmLabel.SetText( confirmText );

            Button button   = confirmButtonGO.GetComponent<Button>();
            // The callback runs first, then the topmost overlay at click time is closed, and focus
            // returns to the nav menu with the selection cleared.
            button.onClick.AddListener( () => {
                if (dismissCallback != null) {
                    dismissCallback();
                }
                CloseOverlay( false );
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject( null );
                uiMenuManager.Focus();
            } );
        }
        ShowOverlay( alertGO );
        return null;
    }

    public void ShowRegionSelect( RegionSelect.OnRegionClickedDelegate completion ) {
        GameObject go = ShowOverlay( "RegionSelect" );
        RegionSelect regionSelect = go.GetComponent<RegionSelect>();
        regionSelect.OnRegionClicked += completion;
    }

    /// <summary>
    /// Loads the named prefab from Assets/Prefabs/UI, parents it under the overlay canvas and
    /// registers it. The returned object is what callers use to configure prompts.
    /// </summary>
    public GameObject ShowOverlay( string viewName ) {
        GameObject go   = Instantiate( gameManager.assetSystem.LoadAsset<GameObject>( viewName, string.Format("Assets/Prefabs/UI/{0}.prefab", viewName ) ) );
        go.transform.SetParent( overlayUI.transform, false);
        ShowOverlay( go );

        return go;
    }

    /// <summary>
    /// Any GameObject can be registered. The overlay layer is enabled and main-menu interaction is
    /// turned off, and views also get their intro, a refresh and Init.
    /// </summary>
    public void ShowOverlay( GameObject go ) {
        overlays.Add( go );
        ActivateOverlay( true );
        uiMenuManager.ToggleMainMenuInteractable( false );

        UIView uiView   = go.GetComponent<UIView>();
        if ( uiView != null ) {
            StartCoroutine( uiView.PlayIntro(null) );
            uiView.UpdateUI();
            uiView.Init();
        }
    }

    /// <summary>
    /// Closes only the most recent overlay. A view is removed from the list first and then put back
    /// if it refuses: the friends list when canClose is false, or any view that declines cancel
    /// when closeFromInput is true. Once the list is empty, the overlay layer and main menu are
    /// enabled again.
    /// </summary>
    public void CloseOverlay( bool closeFromInput = false ) {
        if( overlays.Count > 0 ) {

            GameObject go   = overlays.Last();
            UIView uiView   = go.GetComponent<UIView>();
            
            if( uiView != null ) {

                    overlays.RemoveAt( overlays.Count - 1 );
                
                    if( overlays.Count > 0 ) {
                        UIView newView = overlays.Last().GetComponent<UIView>();
                        if( newView != null ) {
                            newView.UpdateUI();
                        }
                    }
                    // The friends list is not destroyed here but after its outro in
                    // AnimateOverlayOutro, which also clears the friendsList field.
                    if( uiView == friendsList ) {
                        if( friendsList.canClose ) {
                            SoundManager.PlaySFX( GameManager.GMInstance.assetSystem.LoadAudioEvent( AudioEventConfig.Instance.friendPanelOut ) );
                            StartCoroutine( AnimateOverlayOutro( (FriendsList) uiView ) );
                        } else {
                            overlays.Add( go );
                            return;
                        }
                    } else {

                        bool cannotBeDismissedByInput = closeFromInput && !uiView.CanBeClosedByCancel();

                        if( !cannotBeDismissedByInput ) {
                            uiView.WillDismiss();
                            Destroy( go );
                        } else {
                            overlays.Add( go );
                            return;
                        }
                    }
            } else {
                Destroy( go );
            }
        }

        if( overlays.Count == 0 ) {
            overlayUI.animator.SetBool("Enabled", false);
            ToggleMainMenuInteractable( true );
        }
    }

    /// <summary>
    /// Destruction waits for the outro to finish; the friends button comes back and friendsList is
    /// cleared only then, which lets ShowFriendsListEnumerator open it again.
    /// </summary>
    IEnumerator AnimateOverlayOutro( FriendsList fList ) {
        yield return fList.PlayOutro( null );

        Destroy( fList.gameObject );
        controllerPanel.ToggleFriendsListButton( true );
        friendsList = null;
    }

    /// <summary>
    /// Acts only on a change, so repeated calls with the same value do not replay the panel toggle.
    /// </summary>
    public void ShowControllerPanel( bool show ) {
        if ( show != controllerPanelVisible ) {
            controllerPanel.ToggleControllerPanel( show );

            controllerPanelVisible = show;
        }
    }

    /// <summary>
    /// Sets canInteract as well, so view input and shortcuts stop, not only the main menu.
    /// </summary>
    public void ToggleAllInteractions( bool val ) {
        canInteract = val;
        ToggleMainMenuInteractable( val );
    }

    public void ToggleMainMenuInteractable( bool val ) {
        if( uiMenuManager != null ) {
            uiMenuManager.ToggleMainMenuInteractable( val );
        }

        
        // toggle the party controls, but leave join option available
        controllerPanel.ShowPartyControls( val );
        // Alpha 0 hides the party controls, and the CanvasGroup stops them taking input while the
        // main menu is locked.
        controllerPanel.partyControls.GetComponent<CanvasGroup>().interactable = val;
        controllerPanel.partyControls.GetComponent<CanvasGroup>().alpha = val ? 1 : 0;
        controllerPanel.friendsListButton.gameObject.SetActive( val );
    }

    public void AddControllertoPanel(int cont_number) {

    }

    

    public void BackgroundClicked() {
        controllerPanel.partyWidget.DeselectPartyMember();
    }

    /// <summary>
    /// Replaces the "Logging in" prompt opened by DoTryLogin with a success alert.
    /// </summary>
    private void OnLoginSuccess() {
        CloseOverlay( false );
        ShowError( null, "Login Success!", "OK" );
    }

    private void OnLoginFailure() {
        CloseOverlay( false );
        Debug.Log( "Login Failure.." );
        // Failure offers another attempt, so DoTryLogin and OnLoginFailure can repeat until the
        // player picks Cancel.
        ShowOverlay( GenericPrompt ).GetComponent<GenericPopupPrompt>().SetupPrompt( "Error: Not Logged In", "Would you like to try logging in?", "OK", DoTryLogin, Cancel, () => { });
    }


    private void DoTryLogin() {
        ShowOverlay( GenericPrompt ).GetComponent<GenericPopupPrompt>().SetupPrompt( "Logging in", "Attempting to sign in" );
        // Runs on the GameManager instance, so the login flow is not tied to this object's
        // coroutines.
        GameManager.GMInstance.StartCoroutine( gameManager.platformClient.DoLoginFlow( false, OnLoginSuccess, OnLoginFailure ) );
    }

    // MARK: Match finding methods

    public bool ValidateMenuAction( MenuAction action ) {
        bool retVal     = false;
        bool remote     = gameManager.partyManager.InRemoteParty();
        int partySize   = gameManager.partyManager.activePartyMemberCount;
        
        if( gameManager.platformClient.authStatus != AuthStatus.Authed ) {
            switch( action ) {
                case MenuAction.Local:
                    retVal  = true;
                    break;
                case MenuAction.Tutorial:
                    if( remote || partySize > 1 ) {
                        ShowError( null, "You cannot play the tutorial while in a party", "OK" );
                        retVal = false;
                    } else {
                        retVal  = true;
                    }
                    break;
                default:
                    retVal  = false;
                    PopToFront();
                    ShowOverlay( GenericPrompt ).GetComponent<GenericPopupPrompt>().SetupPrompt( "Error: Not Logged In", "You must log in to complete this action. Would you like to try logging in?", "OK", DoTryLogin, Cancel, () => { });
                    break;
            }
        } else if( gameManager.partyManager.isPartyLeader ) {
            retVal      = true;
            switch ( action ) {
                case MenuAction.QuickMatch:
                case MenuAction.Unranked:
                case MenuAction.Ranked:
                    // For example, a leader with a party of 5 choosing Ranked gets the 4-member
                    // error; Custom has no size limit here.
                    if( partySize > 4 ) {
                        ShowError( null, "Only 4 party members are allowed in this game mode", "OK" );
                        retVal  = false;
                    }
                    break;
                case MenuAction.SpectateLegacy:
                case MenuAction.SpectateRandom:
                    if( remote ) {
                        ShowError( null, "You cannot spectate while in a party", "OK" );
                        retVal  = false;
                    }
                    break;
                case MenuAction.Tutorial:
                    if( remote || partySize > 1) {
                        ShowError( null, "You cannot play the tutorial while in a party", "OK" );
                        retVal = false;
                    }
                    break;
            }
        } else {
            retVal  = false;
            switch ( action ) {
                case MenuAction.Local:
                case MenuAction.QuickMatch:
                case MenuAction.Unranked:
                case MenuAction.Ranked:
                case MenuAction.Custom:
                    ShowError( null, "Only the party leader can start a match", "OK" );
                    break;
                case MenuAction.SpectateLegacy:
                case MenuAction.SpectateRandom:
                    ShowError( null, "You cannot spectate while in a party", "OK" );
                    break;
                case MenuAction.Tutorial:
                    ShowError( null, "You cannot play the tutorial while in a party", "OK" );
                    break;
                case MenuAction.ShowProfile:
                    retVal  = true;
                    break;
            }
        }

        return retVal;
    }

    public void ShowFriendsList() {
        StartCoroutine( ShowFriendsListEnumerator() );
    }
    
    /// <summary>
    /// Opens only from a clean state: no overlays, no list already shown and no fetch running. The
    /// list is shown only if the player is still on the main menu with no profile fetch running
    /// when the friends arrive; an empty list shows a "No Friends Found" alert.
    /// </summary>
    public IEnumerator ShowFriendsListEnumerator() {
        if ( overlays.Count == 0 && friendsList == null && !friendRequestInProgress && ValidateMenuAction( MenuAction.OpenFriendsList ) ) {

            friendRequestInProgress = true;

            gameManager.platformClient.RefreshFriendsList( (List<Account> friends )=> {
                if( this.ScreenStackCursor == 0 && !profileRequestInProgress ) {
                    if( friends.Count > 0 ) {
                        GameObject go   = ShowOverlay( FriendsList );
                        SoundManager.PlaySFX( GameManager.GMInstance.assetSystem.LoadAudioEvent( AudioEventConfig.Instance.friendPanelIn ) );
                        friendsList     = go.GetComponent<FriendsList>();

                        // The friends button is hidden while the list is open and restored by
                        // AnimateOverlayOutro when it closes.
                        friendsList.Init( new FriendsList.FriendsListController() );
                        controllerPanel.ToggleFriendsListButton( false );
                        friendsList.ListFriends( friends );

                        friendRequestInProgress = true;
                    } else {
                        ShowError("No Friends Found", "Friends will show up after they have \ninstalled and run Killer Queen Black", "OK" );
                    }
                }
                friendRequestInProgress = false;
            },()=> {
                friendRequestInProgress = false;
            });
        }
        yield break;
    }

    private void OnJoinedRoomSuccess() {
        gameManager.StartNetworkMatch();
    }
    
    /// <summary>
    /// Maps the matchmaker error to a message, tells the party, shows the message, and then always
    /// resets matchmaking and returns to the main menu. Cancelled leaves the text null, so no alert
    /// appears; unlisted errors reuse the update-required message.
    /// </summary>
    private void OnJoinedRoomFailure( MatchmakerClient.Error error ) {
        Debug.Log( "Failed to join server!" );

        string errorText        = null;
        switch( error ) {
            // client errors
            case MatchmakerClient.Error.WebServiceError:
                errorText   = "There was a problem communicating with the matchmaker. Please try again.";
                break;
            case MatchmakerClient.Error.TimedOut:
                errorText   = "Matchmaking timed out";
                break;

            // server errors
            case MatchmakerClient.Error.InvalidClientVersion:
                errorText   = "An update is required to play online. Please update the application.";
                break;
            case MatchmakerClient.Error.OutsideTimeWindow:
                errorText   = "The beta is playable daily from 7:00PM to 5:00AM ET.  Please come back during those hours.";
                break;
            case MatchmakerClient.Error.NoGames:
                errorText   = "Could not find a game to join.";
                break;
            case MatchmakerClient.Error.InRankedTimeout:
                var profile = gameManager.platformClient.GetAccount().profile;
                if( profile.InRankedTimeout() ) {
                    // Opens the ranked timeout view only when the local profile is itself in
                    // timeout; the shared message below covers a party member's timeout too.
                    uiMenuManager.ShowRankedTimeout( profile );
                } 
                errorText   = "You or a party member are currently\nrestricted from ranked play due to disconnections";
                break;
            case MatchmakerClient.Error.ExistingRankedGame:
                errorText   = "Party leader has an active ranked game\nand cannot start another";
                break;
            case MatchmakerClient.Error.TooManyControllers:
                errorText   = "Max of 4 controllers per system";
                break;
            case MatchmakerClient.Error.Cancelled:
                // don't show error when cancelled
                break;
            default:
                errorText   = "An update is required to play online. Please update the application.";
                break;
        }

        gameManager.partyManager.NotifyPartyErrorOccured( errorText );

        // An existing ranked game gets the reconnect alert in place of the text alert.
        if( error == MatchmakerClient.Error.ExistingRankedGame ) {
            ShowRankedReconnectAlert();
        } else if( errorText != null ) {
            ShowError( null, errorText, "OK" );    
        }
        
        ResetRankedMatch();
        PopToFront();
    }

    private void OnPartyUpdated( Party party ) {
        TogglePartyLeaderControls( gameManager.partyManager.isPartyLeader );
    }

    public void TogglePartyLeaderControls( bool val ) {
        if( uiMenuManager != null ) {
            uiMenuManager.TogglePartyLeaderControls( val );
        }
        controllerPanel.ToggleFriendsListButton( val );
    }

    private void OnPartyLeaderStartedMatchmaking() {
        Push( FindMatch );
    }

    private void OnPartyLeaderStartedRoleSelect() {
        Push( RoleSelect );
    }
    
    /// <summary>
    /// Only the matchmaking screens are left when the party disbands; other screens stay open.
    /// </summary>
    private void OnReceivedPartyDisbanded() {
        var screen  = UIScreenStack[this.ScreenStackCursor];
        if( screen.name == FindMatch || screen.name == RoleSelect ) {
            GameManager.GMInstance.Reset();
            PopToFront();
        }
    }

    /// <summary>
    /// Handles at most one queued request per call, and only with no overlay open. A party leader
    /// outside a match is shown a prompt, unless the requester's id equals the externalIds.discord
    /// value of a current member's cached profile, in which case the request is declined. In any
    /// other state every queued request is declined.
    /// </summary>
    public void CheckForPendingAskToJoinRequest() {
        if( askToJoinQueue.Count > 0 && overlays.Count == 0 ) {

            // must be party leader and not in an active match
            if( gameManager.partyManager.isPartyLeader && !gameManager.inMatch ) {

                var request     = askToJoinQueue.Dequeue();

                // verify requesting user not already in party before showing prompt
                var shouldDecline   = false;
                foreach ( var member in gameManager.partyManager.GetActiveParty().partyMembers ) {
                    var profile     = gameManager.profileCache.GetProfileFromCache( member.userId );
                    if( profile.externalIds.discord == request.userId ) {
                        shouldDecline   = true;
                        break;
                    }
                }

                if( shouldDecline ) {
                    request.Decline();
                } else {
                    // present the join request
                    var prompt      = Instantiate( askToJoinRequestAlertPrefab, overlayUI.transform );
                    prompt.Init( this, request );
                }

            } else {
                while( askToJoinQueue.Count > 0 ) {
                    askToJoinQueue.Dequeue().Decline();
                }
            }
        }
    }

    private void OnReceivedAskAskToJoinRequest( DiscordUtility.AskToJoinRequest request ) {
        
        Debug.Log( "UIManager: OnReceivedAskToJoinRequest: " + request.username );
        askToJoinQueue.Enqueue( request );
    }

    private void OnReceivedPartyInvitation( PartyInvitation invitation ) {
        // Prompts only when not already in a remote party and no other invitation is pending; the
        // pending flag is set here so later invitations are ignored until it is cleared.
        if(!gameManager.partyManager.GetActiveParty().isRemoteParty && !gameManager.partyManager.pendingInvitation) {
            var go  = ShowOverlay( PartyInvitationPrompt );

            if( go != null ) {
                var prompt  = go.GetComponent<PartyInvitationPrompt>();
                prompt.SetInvitation( invitation );
                gameManager.partyManager.pendingInvitation  = true;
            }
        }
    }

    /// <summary>
    /// Answers the status check from StartMatchmakerFlow: input comes back and the waiting prompt
    /// closes whatever the result, and only an all-ready result goes on to role select or find
    /// match.
    /// </summary>
    private void OnReceivedPartyStatus( bool allReady ) {
        ToggleAllInteractions( true );
        CloseOverlay( false );
        if( allReady ) {
            StartMatchmakerFlow();
        } else {
            if( gameManager.partyManager.GetActiveParty().isRemoteParty ) {
                ShowError( null, "Not all party members are ready to start a match", "OK" );
            } else {
                ShowError( null, "An error occured. Please try again.", "OK" );
            }
        }
    }

    
    /// <summary>
    /// A party-wide error closes the top overlay, shows the text, resets game state and returns to
    /// the main menu.
    /// </summary>
    private void OnPartyError( string error ) {
        Debug.Log( "Party failed to join server!" );
        CloseOverlay( false );
        ShowError( null, error, "OK" );
        gameManager.Reset();
        PopToFront();
        
    }

    /// <summary>
    /// Main push routine. The friends submenu and the top overlay are closed, the new view is
    /// parented and initialised, and the transition from the screen at the cursor is animated. The
    /// screen is recorded and the nav menu closed. The main menu is inserted at index 0 and
    /// everything else appended, and the cursor moves up by one either way.
    /// </summary>
    private void AddScreenToStack( string screen, GameObject menu, Action pushComplete = null ) {

        // close friends list b/c it's technically in the stack
        if( friendsList != null ) {
            friendsList.CloseSubmenu();
        }

        this.CloseOverlay( false );
        menu.transform.SetParent( contentContainer.transform, false );
        UIView menuView = menu.GetComponent<UIView>();
        menuView.Init();

        UIView lead     = null;

        // No lead view exists for the very first push (cursor -1), so only the new view's intro
        // plays.
        if( this.ScreenStackCursor >= 0 ) {
            lead    = UIScreenStack[ScreenStackCursor].view;
            controllerPanel.ShowStartToJoin( false );
        }

        StartCoroutine( AnimateUI( lead, menuView, pushComplete ) );

        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject( null );

        menuView.UpdateUI();
        menuView.UpdateControllerPanel();

        currentScreen   = screen;

        if( screen != MainMenu ) {
            UIScreenStack.Add( new Screen( screen, menuView ) );
        } else {
            UIScreenStack.Insert( 0, new Screen( screen, menuView ) );
        }

        this.ScreenStackCursor++;
        
        CloseMenu();
    }

    private void AddScreenToStack( string screen, Action pushComplete = null ) {
        GameObject go   = Instantiate( gameManager.assetSystem.LoadAsset<GameObject>( screen, string.Format("Assets/Prefabs/UI/{0}.prefab", screen ) ) );
        this.AddScreenToStack( screen, go, pushComplete );
    }

    /// <summary>
    /// animatingUI stays true for the whole transition, which keeps CanInteract false. A
    /// panel-hiding view disables the panel before the old view's outro, while a panel-showing view
    /// restores it only after the outro.
    /// </summary>
    IEnumerator AnimateUI(UIView tailView, UIView menuView, Action pushComplete = null) {
        animatingUI = true;

        if( menuView.hidesControllerPanel && controllerPanelVisible ) {
            menuView.DisableControllerPanel();
        }

        if ( tailView != null ) {
            yield return tailView.PlayOutro();
        }
        
        if( !menuView.hidesControllerPanel && !controllerPanelVisible) {
            menuView.UpdateControllerPanel();
        }

        yield return menuView.PlayIntro( pushComplete );

        animatingUI = false;
    }

    /// <summary>
    /// Pops the screen at the cursor and animates back to the one below it. The popped view is
    /// destroyed after 0.5 seconds, not at once, so its outro in AnimateUI can play. Reaching
    /// cursor 0 reopens the nav menu and the start-to-join prompt; at the bottom, it only refreshes
    /// the main menu.
    /// </summary>
    void RemoveScreenFromStack( Action completion ) {
        if ( ScreenStackCursor > 0 ) {

            Screen oldScreen    = UIScreenStack[ScreenStackCursor-1];
            Screen poppedScreen = UIScreenStack[ScreenStackCursor];

            UIView oldView      = oldScreen.view;
            UIView poppedView   = poppedScreen.view;

            StartCoroutine( AnimateUI( poppedView, oldView, completion ) );

            UIScreenStack.Remove( poppedScreen );

            this.ScreenStackCursor--;

            currentScreen   = oldScreen.name;

            oldView.UpdateUI();

            Destroy( poppedView.gameObject, 0.5f );

            if ( ScreenStackCursor == 0 ) {
                OpenMenu();
                controllerPanel.ShowStartToJoin( true );
            }
        } else {
            // just update the UI of the main menu
            UIScreenStack[ScreenStackCursor].view.UpdateUI();
        }
    }

    /// <summary>
    /// Routes input to the last stacked screen only, and not while a transition runs or interaction
    /// is locked.
    /// </summary>
    void UpdateActiveView() {

        if( UIScreenStack.Count > 0 ) {
            if( CanInteract ) {
                UIScreenStack[UIScreenStack.Count - 1].view.HandleInput();
            }
        }
    }

    /// <summary>
    /// A successful sign-in clears the in-match state and reopens the nav menu; other statuses are
    /// only logged.
    /// </summary>
    void AuthStatusChanged( BradeVik.KillerQueenX.AuthStatus status ) {
        Debug.Log( "Got auth status update: " + status );
        if( status == BradeVik.KillerQueenX.AuthStatus.Authed ) {
            gameManager.SetInMatch( false );
            OpenMenu();
        }
    }
}
