using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using GameLogic.ServerCommands;
using Rewired;
using Rewired.Integration.UnityUI;
using BradeVik.KillerQueenX;
using GameLogic;
using System;

public class CustomMatchUI : MonoBehaviour, FriendsList.IFriendsListController
{
    public class PendingInvite
    {
        /// <summary>
        /// Invites normally move AddingToServer, WaitingForInvite, WaitingToAddOtherControllers,
        /// Authorizing, WaitingForConnection, Finished; the move out of WaitingForInvite happens in
        /// OnFriendPartyStatusChanged rather than in ProcessPendingInvites.
        /// </summary>
        public enum State
        {
            AddingToServer,
            WaitingForInvite,
            WaitingToAddOtherControllers,
            Authorizing,
            WaitingForConnection,
            Finished
        }

        public State state;
        public Account friend;

        // Two uses:
        //  Timeout for pending state (after 30 seconds without connection or some other state, we should drop the player)
        //  Time after marking ourselves present that we should reserve a spot
        public float timeout;
        /// <summary>
        /// Stores an absolute real-time deadline, unaffected by time scale: calling SetTimeout(60)
        /// at realtime 100 gives 160. ProcessPendingInvites treats a timeout of 0 as no deadline.
        /// </summary>
        public void SetTimeout(float seconds) { timeout = Time.realtimeSinceStartup + seconds; }
        public void ClearTimeout() { timeout = 0; }

        /// <summary>
        /// Stays -1 until the server lists the friend in the lobby; a timed-out invite only sends
        /// RemovePlayer when this is 0 or more.
        /// </summary>
        public int playerIndex = -1;
    }

    /// <summary>
    /// -1000 means no bot index is set. CheckInteractable compares against it to decide whether a
    /// controller user may navigate the slots, and SetBotIndex compares against it before readying
    /// a bot.
    /// </summary>
    private int _botPlayerIndex = -1000;
    public int botPlayerIndex { get { return _botPlayerIndex; } }
    private List<PendingInvite> pendingInvites = new List<PendingInvite>();

    [SerializeField]
    private Animator animator;
    [SerializeField]
    private GameObject teamSelectUI;
    [SerializeField]
    private CustomMatchSkinSelectUI skinSelectUI;

    [SerializeField]
    private FriendsList _friendsList;
    public FriendsList friendsList => _friendsList;
    bool friendsListClosing = false;
    bool friendsListClosed = true;

    [SerializeField]
    private GameObject bottomBar;
    [SerializeField]
    private Animator overlayBG;
    [SerializeField]
    private CanvasGroup startButton;
    [SerializeField]
    private CanvasGroup settingsButton;

    [SerializeField]
    private CustomMatchUI_Slot[] blueSlots;
    [SerializeField]
    private CustomMatchUI_Slot[] goldSlots;
    [SerializeField]
    private CustomMatchUI_Slot[] unselectedSlots;
    CustomMatchUI_Slot[] totalSlots;

    CustomMatchUI_Slot _selectedSlot;
    public CustomMatchUI_Slot selectedSlot
    {
        get {
            return _selectedSlot;
        }
    }

    [SerializeField]
    CustomMatch_MapSelect _mapSelect;
    public CustomMatch_MapSelect mapSelect { get { return _mapSelect; } }

    [SerializeField]
    CustomMatch_Options _options;
    public CustomMatch_Options options { get { return _options; } }

    [SerializeField]
    CanvasGroup _canvasGroup;
    public CanvasGroup canvasGroup { get { return _canvasGroup; } }

    public bool canInteract
    {
        get
        {
            // Requires pauseMenu, which SceneLoadComplete assigns, so this is false before the
            // first scene load finishes; it is also false while the map select or options panel is
            // open or while the friends list or pause menu is showing.
            return pauseMenu != null && !animator.GetBool("MapSelect")  && !animator.GetBool("Options") && !_friendsList.gameObject.activeSelf && !pauseMenu.gameObject.activeSelf;
        }
    }

    GameManager gameManager;
    MatchManager matchManager;
    PartyManager partyManager;
    PauseMenu pauseMenu;
    MatchFinder matchFinder;

    [SerializeField]
    protected UnityEngine.UI.Image outroOverlay;

    bool playingOutro = false;
    public bool localInputHandled;

    Team.Color _botColor;
    public Team.Color botColor { get { return _botColor; } }

    [SerializeField]
    CancelContainer cancelContainer;
    [SerializeField]
    MouseControllerSwapContainer optionsInputContainer;

    GameLogic.Player _partyLeader;
    public GameLogic.Player partyLeader { get { return _partyLeader; } }
    bool _partyLeaderReady;
    public bool partyLeaderReady { get { return _partyLeaderReady; } }

    AvatarManager avatarManager;

    void Start()
    {
        gameManager = GameManager.GMInstance;
        matchManager = MatchManager.Instance;
        partyManager = gameManager.partyManager;
        // The MatchFinder is added at runtime to this object and is later used to authorize
        // invited friends into the custom match.
        matchFinder = gameObject.AddComponent<MatchFinder>();
        matchFinder.Initialize(gameManager);
        avatarManager = new AvatarManager(gameManager.avatarCache);

        cancelContainer.PlayAnim("Intro");

        _canvasGroup.interactable = false;

        friendsListClosed = true;
        friendsListClosing = false;

        friendsListClosed = true;
        friendsListClosing = false;

        playingOutro = false;

        // Runs before the slots are set up; when the local client is not the party leader it
        // returns without changing the input module.
        AssignControls();

        // Slots are concatenated as blue, then gold, then unselected. Every "first enabled slot"
        // search walks this order, so an enabled blue slot is always preferred.
        totalSlots = new CustomMatchUI_Slot[blueSlots.Length + goldSlots.Length + unselectedSlots.Length];

        int index = 0;
        for(int i = 0; i < blueSlots.Length; i++) {
            // Each slot gets its index within its own team array, not its position in totalSlots;
            // for example goldSlots[0] is initialised with 0, and gold slots carry Team.Color.Red.
            blueSlots[i].Init(i, Team.Color.Blue);
            totalSlots[index] = blueSlots[i];
            index++;
        }
        for(int i = 0; i < goldSlots.Length; i++) {
            goldSlots[i].Init(i, Team.Color.Red);
            totalSlots[index] = goldSlots[i];
            index++;
        }
        for(int i = 0; i < unselectedSlots.Length; i++) {
            unselectedSlots[i].Init(i, Team.Color.None);
            totalSlots[index] = unselectedSlots[i];
            index++;
        }

        for(int i = 0; i < totalSlots.Length; i++)
        {
            totalSlots[i].avatarManager = avatarManager;
        }

        // Both subscriptions are removed in OnDestroy.
        gameManager.OnLoadSceneComplete += SceneLoadComplete;
        partyManager.OnFriendPartyStatusChanged += OnFriendPartyStatusChanged;
    }

    void SceneLoadComplete()
    {
        pauseMenu = matchManager.pauseMenu;
    }

    void OnDestroy()
    {
        // Input objects are only touched while an EventSystem and Rewired still exist. The module
        // is then switched back to all Rewired players, which undoes the restriction set in
        // AssignControls.
        if (EventSystem.current != null && ReInput.isReady)
        {
            if (_partyLeader != null)
                gameManager.inputManager.GetRewiredPlayerByInputId(_partyLeader.inputID).controllers.RemoveLastActiveControllerChangedDelegate(CheckControllerSelectable);

            RewiredStandaloneInputModule standAlone = EventSystem.current.GetComponent<RewiredStandaloneInputModule>();
            if(standAlone != null)
                standAlone.UseAllRewiredGamePlayers = true;
        }
        gameManager.OnLoadSceneComplete -= SceneLoadComplete;
        partyManager.OnFriendPartyStatusChanged -= OnFriendPartyStatusChanged;

        avatarManager.DestroySprites();
    }

    public void UpdateCustomMatchLobby(GameLogic.Game game, bool forceUpdateSlots = false)
    {
        // Slots are only refreshed when lobby state exists, but the party-drop and invite steps
        // below still receive the state when it is null.
        CustomMatchLobbyState customMatchState = game.customMatchLobbyState;
        if (customMatchState != null)
        {
            UpdateSlots(game, customMatchState, Team.Color.Blue, forceUpdateSlots);
            UpdateSlots(game, customMatchState, Team.Color.Red, forceUpdateSlots);
            UpdateSlots(game, customMatchState, Team.Color.None, forceUpdateSlots);
        }

        DropPlayersFromPartyNotInMatch(customMatchState);
        ProcessPendingInvites(game, customMatchState);

        if (customMatchState != null)
            CheckButtonsClickable(customMatchState.players);

        // The cancel and options prompts switch to match whatever controller type was used last,
        // for example showing mouse prompts after a click.
        cancelContainer.ToggleInputType(ReInput.controllers.GetLastActiveControllerType());
        optionsInputContainer.ToggleInputType(ReInput.controllers.GetLastActiveControllerType());
    }

    /// <summary>
    /// Start needs the first blue slot and the first gold slot to be occupied and ready, a known
    /// party leader, and every non-empty lobby player ready. For example, ready blue and gold leads
    /// with an unready player in the unselected row leave start disabled.
    /// </summary>
    void CheckButtonsClickable(List<CustomMatchLobbyState.Player> players)
    {
        bool blueReady = false;
        bool goldReady = false;

        if (blueSlots[0].occupantType != CustomMatchUI_Slot.OccupantTypes.Empty)
            blueReady = blueSlots[0].slot.IsReady;
        if (goldSlots[0].occupantType != CustomMatchUI_Slot.OccupantTypes.Empty)
            goldReady = goldSlots[0].slot.IsReady;

        bool start = blueReady && goldReady && _partyLeader != null;
        foreach(CustomMatchLobbyState.Player player in players)
        {
            if(player.state != CustomMatchLobbyState.Player.State.Empty && !player.IsReady)
                start = false;
        }

        // Settings is usable only once the party leader has been found and is ready.
        bool settings = _partyLeader != null ? _partyLeaderReady : false;

        settingsButton.interactable = settings;
        settingsButton.blocksRaycasts = settings;
        // Disabled buttons are dimmed to half alpha and also stop blocking raycasts, so clicks
        // pass through them.
        settingsButton.alpha = settings ? 1 : 0.5f;

        startButton.interactable = start;
        startButton.blocksRaycasts = start;
        startButton.alpha = start ? 1 : 0.5f;
    }

    /// <summary>
    /// Red maps to the gold slot array, and any other colour falls through to the unselected array.
    /// Slot i is filled from the lobby player at (team, i), or cleared with nulls when that
    /// position is empty.
    /// </summary>
    void UpdateSlots(GameLogic.Game game, CustomMatchLobbyState state, Team.Color team, bool forceUpdateSlots = false)
    {
        CustomMatchUI_Slot[] slots = null;
        switch(team)
        {
            case Team.Color.Blue:
                slots = blueSlots;
                break;
            case Team.Color.Red:
                slots = goldSlots;
                break;
            case Team.Color.None:
            default:
                slots = unselectedSlots;
                break;
        }


        for(int i = 0; i < slots.Length; i++)
        {
            CustomMatchLobbyState.Player player = state.GetPlayer(team, i);

            if(player != null)
            {
                if(player.type == CustomMatchLobbyState.Player.Type.Player)
                {
                    // Human players are resolved to their game-logic player by internal id; bots
                    // are passed to the slot with a null game-logic player.
                    GameLogic.Player gameLogicPlayer = game.gameState.GetPlayer(player.internalPlayerId);
                    // Interactivity is only re-evaluated for players of this client (matching
                    // actorNr) who sit in the unselected row.
                    if(gameLogicPlayer != null && gameLogicPlayer.actorNr == gameManager.currentClient.actorNr && team == Team.Color.None)
                    {
                        CheckInteractable(gameLogicPlayer);
                    }
                    slots[i].SetState(player, gameLogicPlayer, forceUpdateSlots);
                }
                else
                {
                    slots[i].SetState(player, null, forceUpdateSlots);
                }
            }
            else
            {
                slots[i].SetState(null, null, forceUpdateSlots);
            }
        }
    }

    /// <summary>
    /// Registered on the party leader's Rewired player in CheckInteractable. When the leader
    /// switches to a joystick and nothing has focus, the first enabled slot in totalSlots order
    /// gets focus, so gamepad navigation has a starting point.
    /// </summary>
    void CheckControllerSelectable(Rewired.Player player, Controller controller)
    {
        if(controller != null && controller.type == ControllerType.Joystick && EventSystem.current.currentSelectedGameObject == null && canInteract && _canvasGroup.interactable)
        {
            for(int i = 0; i < totalSlots.Length; i++)
            {
                if(totalSlots[i].button.enabled)
                {
                    totalSlots[i].button.Select();
                    EventSystem.current.SetSelectedGameObject(totalSlots[i].gameObject);
                    totalSlots[i].OnSelect(null);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The first party-leader player seen here becomes _partyLeader; this shows the bottom bar and
    /// hooks controller changes. Later calls refresh whether that leader is ready and whether the
    /// slot canvas accepts input.
    /// </summary>
    void CheckInteractable(GameLogic.Player player)
    {
        if(canInteract)
        {
            CustomMatchLobbyState.Player lobbyPlayer = gameManager.currentClient.gameLogic.customMatchLobbyState.GetPlayer(new GameLogic.Player.ID(player.actorNr, player.inputID));

            ControllerType controllerType = ReInput.controllers.GetLastActiveControllerType();
            if(player.partyLeader)
            {
                if(_partyLeader == null)
                {
                    _partyLeader = player;
                    bottomBar.SetActive(true);
                    gameManager.inputManager.GetRewiredPlayerByInputId(player.inputID).controllers.AddLastActiveControllerChangedDelegate(CheckControllerSelectable);
                }
                if(lobbyPlayer != null)
                {
                    _partyLeaderReady = (lobbyPlayer.state == CustomMatchLobbyState.Player.State.Ready);
                    
                    // With a controller, slots are navigable only when the leader is ready and no
                    // bot index is set; otherwise focus is cleared and the canvas disabled. With a
                    // mouse, the canvas is always enabled.
                    if(controllerType != ControllerType.Mouse)
                    {
                        if(lobbyPlayer.state != CustomMatchLobbyState.Player.State.Ready || _botPlayerIndex != -1000)
                            EventSystem.current.SetSelectedGameObject(null);
                        

                        TogglePartyLeaderInteractable(lobbyPlayer.state == CustomMatchLobbyState.Player.State.Ready && _botPlayerIndex == -1000);
                    }
                    else
                    {
                        TogglePartyLeaderInteractable(true);
                    }
                }
            }
            else
            {
                // With no leader known yet the bottom bar is hidden. Local input 0, when not
                // ready, gets an interactable canvas only with a mouse.
                if(_partyLeader == null)
                {
                    bottomBar.SetActive(false);
                }
                if(player.inputID == 0 && lobbyPlayer.state != CustomMatchLobbyState.Player.State.Ready)
                {
                    if(controllerType == ControllerType.Mouse)
                    { 
                        TogglePartyLeaderInteractable(true);
                    }
                    else
                    {
                        TogglePartyLeaderInteractable(false);
                    }
                }
            }
        }
        else
        {
            TogglePartyLeaderInteractable(false);
        }
    }

    /// <summary>
    /// Only acts when the canvas's interactable flag actually changes, so repeated calls with the
    /// same value do nothing.
    /// </summary>
    void TogglePartyLeaderInteractable(bool val)
    {
        if(val)
        {
            if(!_canvasGroup.interactable)
            {
                _canvasGroup.interactable = true;
                _canvasGroup.blocksRaycasts = true;

                // Focus returns to the remembered slot if its button is still enabled; otherwise
                // it moves to the first enabled slot in totalSlots order. If no slot is enabled,
                // nothing is focused.
                if(_selectedSlot != null)
                {
                    if(!_selectedSlot.button.enabled)
                    {
                        for(int i = 0; i < totalSlots.Length; i++)
                        {
                            if(totalSlots[i].button.enabled)
                            {
                                totalSlots[i].button.Select();
                                EventSystem.current.SetSelectedGameObject(totalSlots[i].gameObject);
                                totalSlots[i].OnSelect(null);
                                return;
                            }
                        }
                        return;
                    }
                    _selectedSlot.button.Select();
                    EventSystem.current.SetSelectedGameObject(_selectedSlot.gameObject);
                    _selectedSlot.OnSelect(null);
                }
                else
                {
                    for(int i = 0; i < totalSlots.Length; i++)
                    {
                        if(totalSlots[i].button.enabled)
                        {
                            totalSlots[i].button.Select();
                            EventSystem.current.SetSelectedGameObject(totalSlots[i].gameObject);
                            totalSlots[i].OnSelect(null);
                            return;
                        }
                    }
                }
            }
        }
        else
        {
            if(_canvasGroup.interactable)
            {
                if(_selectedSlot != null)
                {
                    // The remembered slot is deselected before the group is disabled, so it does
                    // not stay visually highlighted.
                    _selectedSlot.button.OnDeselect(null);
                }
                _canvasGroup.interactable = false;
                _canvasGroup.blocksRaycasts = false;
            }
        }
    }

    public void ToggleMapSelect()
    {
        // Map select cannot be toggled while the options panel is open. Focus is cleared both when
        // opening and when closing, and closing also sets localInputHandled.
        if(!animator.GetBool("Options"))
        {
            if(animator.GetBool("MapSelect"))
            {
                EventSystem.current.SetSelectedGameObject(null);
                animator.SetBool("MapSelect", false);
                localInputHandled = true;
            }
            else
            {
                EventSystem.current.SetSelectedGameObject(null);
                animator.SetBool("MapSelect", true);
                _mapSelect.EnableMapSelect();
            }
        }
    }

    public void SetMapAnims()
    {
        _mapSelect.SetMapToggleAnims();
    }

    public void StartSkinSelectClicked()
    {
        StartSkinSelect();
        SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchSelect));
    }

    public void SetSelected(CustomMatchUI_Slot slot)
    {
        _selectedSlot = slot;
    }

    /// <summary>
    /// Options open only when the leader is ready and the selected slot does not hold the leader,
    /// and they toggle only while map select is closed. This needs _selectedSlot to have been set
    /// through SetSelected.
    /// </summary>
    public void ToggleHexOptions()
    {
        if (!_partyLeaderReady)
            return;
        
        if(_selectedSlot.slot != null && _selectedSlot.slot.internalPlayerId == _partyLeader.id)
            return;

        if(!animator.GetBool("MapSelect"))
        {
            if(!animator.GetBool("Options"))
            {
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.uiPanelIn));
                animator.SetBool("Options", true);
                EventSystem.current.SetSelectedGameObject(null);
                // The options panel is configured from the currently selected slot.
                _options.SetOptions(_selectedSlot);
            }
            else
            {
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.uiPanelOut));
                EventSystem.current.SetSelectedGameObject(null);
                animator.SetBool("Options", false);
            }
        }
    }

    public void StartSkinSelection()
    {
        StartCoroutine(skinSelectUI.PlayIntros());
        animator.SetBool("SkinSelect", true);
    }

    public void UpdateSkinSelect(GameManager gameManager, MatchManager matchManager, GameLogic.GameState gameState)
    {
        skinSelectUI.UpdateState(gameManager, matchManager, gameState, avatarManager);
    }

    public void ProcessSkinSelectLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        skinSelectUI.ProcessLocalCommand(matchManager, localCommand, actorNr, inputID);
    }

    void Update()
    {
        // playingOutro makes the outro start only once when a scene load begins while skin select
        // is showing; only Start clears the flag.
        if(!playingOutro && GameManager.GMInstance.loadingScene && animator.GetBool("SkinSelect"))
        {
            StartCoroutine(PlayOutro());
        }
    }

    IEnumerator PlayOutro()
    {
        playingOutro = true;
        // The overlay background is taken from the first map in the current map pool.
        UnityEngine.Sprite image = LevelUtility.GetColoredBackgroundImage(LevelUtility.Color.Purple, Level.GetLevelById(MatchManager.Instance.currentGameState.mapPool[0]), out var backgroundColor);

        if (image != null)
        {
            outroOverlay.sprite = image;
            backgroundColor.PushValues(outroOverlay);
        }

        // Waits 1.5 seconds of real time, ignoring timeScale, before triggering the Outro
        // animation and the skin-select outros.
        yield return new WaitForSecondsRealtime(1.5f);

        animator.SetTrigger("Outro");
        skinSelectUI.PlayOutros();
    }

    /// <summary>
    /// Any index other than -1000 also sets localInputHandled and immediately sends an unready
    /// command for that index.
    /// </summary>
    public void SetBotIndex(int index)
    {
        _botPlayerIndex = index;

        if (_botPlayerIndex != -1000)
        {
            localInputHandled = true;
            SetBotReady(_botPlayerIndex, false);
        }
    }

    /// <summary>
    /// Works as a toggle on the selected slot: an empty slot gets a bot, and a bot slot has its bot
    /// removed. A bot added to the unselected row also has its slot value stored as the bot index.
    /// </summary>
    public void AddBot()
    {
        if (_selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.Empty)
        {
            AddBot(_selectedSlot.slotVal, _selectedSlot.team);
            if (_selectedSlot.team == Team.Color.None)
            {
                SetBotIndex(_selectedSlot.slotVal);
            }
        }
        else if (_selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.Bot)
        {
            RemovePlayer(_selectedSlot.slot.playerIndex);
        }

        // Default back out of the menu
        ToggleHexOptions();
    }

    /// <summary>
    /// An empty slot opens the friends list for inviting, and a slot holding a player has that
    /// player removed; any other occupant only closes the panel.
    /// </summary>
    public void AddPlayer()
    {
        if(_selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.Empty)
        {
            ShowFriendsList();
        }
        else if(_selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.Player)
        {
            RemovePlayer(_selectedSlot.slot.playerIndex);
        }

        // Default back out of the menu
        ToggleHexOptions();
    }

    /// <summary>
    /// Every lobby command in this class is sent as local input 0 and with the reliable flag; the
    /// server's lobby state reflects the result on a later update.
    /// </summary>
    void AddBot(int slotIndex, Team.Color team)
    {
        var packet = new CustomMatchLobbyControlAddBot {
            inputID = 0,
            slotIndex = slotIndex,
            team = team
        };

        GameManager.GMInstance.currentClient.networkManager.SendCommand(packet.Pack(), SendCommandFlags.Reliable);
    }

    void RemovePlayer(int playerIndex)
    {
        var packet = new CustomMatchLobbyControlRemovePlayer {
            inputID = 0,
            playerIndex = playerIndex
        };
        GameManager.GMInstance.currentClient.networkManager.SendCommand(packet.Pack(), SendCommandFlags.Reliable);
    }

    public void SetBotReady(int playerIndex, bool ready)
    {
        if(ready)
        {
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchLock));
        }
        else
        {
            SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchUnlock));
        }

        var packet = new CustomMatchLobbyControlSetReady {
            inputID = 0,
            playerIndex = playerIndex,
            ready = ready
        };

        GameManager.GMInstance.currentClient.networkManager.SendCommand(packet.Pack(), SendCommandFlags.Reliable);
    }

    public void MoveBot(int playerIndex, int slotIndex, Team.Color team)
    {
        var packet = new CustomMatchLobbyControlMovePlayer {
            inputID = 0,
            playerIndex = playerIndex,
            slotIndex = slotIndex,
            team = team
        };

        GameManager.GMInstance.currentClient.networkManager.SendCommand(packet.Pack(), SendCommandFlags.Reliable); 
    }

    /// <summary>
    /// Every slot plays its outro before the StartMatch command is sent.
    /// </summary>
    void StartSkinSelect()
    {
        for(int i = 0; i < totalSlots.Length; i++)
        {
            totalSlots[i].PlayOutro();
        }

        CustomMatchLobbyControl control = CustomMatchLobbyControl.Create(CustomMatchLobbyControl.Type.StartMatch);
        control.inputID = 0;
        GameManager.GMInstance.currentClient.networkManager.SendCommand(control.Pack(), SendCommandFlags.Reliable);
    }

    /// <summary>
    /// For the party leader, the UI input module is limited to the Rewired player of input 0, so
    /// other local controllers cannot drive the menu. If no player exists for input 0, the module
    /// keeps its previous id list but no longer uses all players.
    /// </summary>
    void AssignControls()
    {
        var matchClient = gameManager.currentClient;

        if (matchClient == null || !matchClient.IsPartyLeader())
            return;

        RewiredStandaloneInputModule menu = EventSystem.current.GetComponent<RewiredStandaloneInputModule>();
        menu.UseAllRewiredGamePlayers = false;

        var player = gameManager.inputManager.PlayerByInputId(0);
        if (player != null)
        {
            menu.RewiredPlayerIds = new int[] { player.rewiredPlayerId };
        }
    }

    /// <summary>
    /// Acts as a toggle. Opening requires the list to be hidden and fully closed, and closing
    /// requires that no close is already running and that the list allows it. The two flags stop
    /// the list from reopening during the outro.
    /// </summary>
    public void ShowFriendsList()
    {
        if (!_friendsList.gameObject.activeSelf && friendsListClosed)
        {
            EventSystem.current.SetSelectedGameObject(null);
            overlayBG.SetBool("Enabled", true);

            _friendsList.gameObject.SetActive(true);
            // The profile button is hidden in this context.
            _friendsList.submenu.profileButton.gameObject.SetActive(false);

            _friendsList.GetComponent<Animator>().SetTrigger("Intro");
            _friendsList.Init(this);

            // Friends are fetched asynchronously and listed in the callback; an empty result only
            // writes a log line.
            gameManager.platformClient.RefreshFriendsList(delegate (List<Account> friends)
            {
                if (friends.Count > 0)
                {
                    _friendsList.ListFriends(friends);
                }
                else
                {
                    Debug.Log("Friends will show up after they have \ninstalled and run Killer Queen Black");
                }
            });

            _friendsList.SelectStart();

            friendsListClosed = false;
        }
        else if(!friendsListClosing && _friendsList.canClose)
        {
            StartCoroutine(CloseFriendsList());
        }
    }

    /// <summary>
    /// Waits 0.33 scaled seconds so the Outro animation can play before the list is deactivated,
    /// then calls the list's OnDestroy explicitly.
    /// </summary>
    public IEnumerator CloseFriendsList()
    {
        friendsListClosing = true;

        overlayBG.SetBool("Enabled", false);
        _friendsList.GetComponent<Animator>().SetTrigger("Outro");
        yield return new WaitForSeconds(0.33f);

        _friendsList.gameObject.SetActive(false);

        friendsListClosed = true;
        friendsListClosing = false;

        _friendsList.OnDestroy();
    }

    public void ExitMatch()
    {
        GameManager.GMInstance.Quit();
    }

    /// <summary>
    /// Removes only the first matching invite; Invite never adds a second invite for the same
    /// player id.
    /// </summary>
    void RemovePendingInvite(string playerId)
    {
        for(int i = 0; i < pendingInvites.Count; i++)
        {
            if(pendingInvites[i].friend.playerId == playerId)
            {
                pendingInvites.RemoveAt(i);
                break;
            }
        }
    }

    PendingInvite GetPendingInvite(string playerId)
    {
        foreach(PendingInvite invite in pendingInvites)
        {
            if(invite.friend.playerId == playerId)
            {
                return invite;
            }
        }
        return null;
    }

    void AddPendingInvite(Account friend)
    {
        var invite = new PendingInvite();
        invite.friend = friend;
        invite.state = PendingInvite.State.AddingToServer;
        pendingInvites.Add(invite);
    }

    /// <summary>
    /// Counts how many of the friend's party members already appear in the lobby by player id. For
    /// example, 3 members with 2 present gives false. A friend with no party members gives true,
    /// since 0 equals 0.
    /// </summary>
    private bool AllControllersAdded(CustomMatchLobbyState state, PendingInvite invite)
    {
        var members = partyManager.GetActiveParty().GetPartyMembersByUserId(invite.friend.userId);
        int matchPlayers = 0;
        foreach (PartyMember member in members)
        {
            if (state.GetPlayer(member.playerId) != null)
                matchPlayers++;
        }

        // Return boolean if all players are present
        return matchPlayers == members.Count;
    }

    void ProcessPendingInvites(GameLogic.Game game, CustomMatchLobbyState state)
    {
        // Iterates backwards so RemoveAt does not skip the next entry. Finished invites are
        // discarded; expired ones are also dropped from the party and, if they had a lobby index,
        // removed from the lobby.
        for(int i = pendingInvites.Count - 1; i >= 0; --i)
        {
            var invite = pendingInvites[i];

            if(invite.state == PendingInvite.State.Finished)
                pendingInvites.RemoveAt(i);
            else if (invite.timeout != 0 && Time.realtimeSinceStartup > invite.timeout)
            {
                pendingInvites.RemoveAt(i);
                partyManager.DropPlayer(invite.friend.userId, -1);
                if (invite.playerIndex >= 0)
                    RemovePlayer(invite.playerIndex);
            }
        }

        // This second pass advances the surviving invites. WaitingForInvite and Authorizing fall
        // to the default case, so they only change through the status event or the authorization
        // callback, or expire by timeout.
        for(int i = 0; i < pendingInvites.Count; ++i)
        {
            PendingInvite invite = pendingInvites[i];
            switch(invite.state)
            {
                case PendingInvite.State.AddingToServer:
                    // Once the server lists the reserved player id, the invite records its lobby
                    // index, allows 60 seconds, and sends the party invite.
                    CustomMatchLobbyState.Player player = state.GetPlayer(invite.friend.playerId);
                    if(player != null)
                    {
                        invite.state = PendingInvite.State.WaitingForInvite;
                        invite.playerIndex = player.playerIndex;
                        invite.SetTimeout(60);

                        partyManager.InviteFriendToParty(invite.friend);
                    }
                    break;
                case PendingInvite.State.WaitingToAddOtherControllers:
                    if (!AllControllersAdded(state, invite))
                        break;

                    // The 30 second timeout covers the authorization call. A failure marks the
                    // invite Finished, which the next pass removes without the party drop and
                    // lobby removal that a timeout performs.
                    invite.state = PendingInvite.State.Authorizing;
                    invite.SetTimeout(30);
                    partyManager.NotifyPartyStartedMatchmaking(0, 0, 0);
                    matchFinder.AddUserToCustomMatch(invite.friend.userId, success => {
                        if (success) 
                        {
                            invite.state = PendingInvite.State.WaitingForConnection;
                            // A successful authorization restarts the clock, giving the friend 30
                            // seconds to connect.
                            invite.SetTimeout(30);
                            partyManager.NotifyUserCustomMatchReady(invite.friend.userId);
                        }
                        else
                        {
                            invite.state = PendingInvite.State.Finished;
                        }
                    });
                    break;
                case PendingInvite.State.WaitingForConnection:
                    // The invite completes when the friend's player id appears in the game state;
                    // clearing the timeout keeps it from being treated as expired before removal.
                    if(game.gameState.GetPlayerByPlayerId(invite.friend.playerId) != null)
                    {
                        invite.ClearTimeout();
                        invite.state = PendingInvite.State.Finished;
                    }
                    break;
                default:
                    break;
            }
        }
    }


    void OnFriendPartyStatusChanged(Account friend)
    {
        // When a friend with a pending invite reaches the lobby, each of that friend's party
        // members with a nonzero input id gets a reserved slot. The input-0 member was already
        // reserved by Invite. The invite then has 10 seconds to see all members arrive.
        if (friend.profile.status == Profile.Status.CustomMatchLobby)
        {
            PendingInvite pendingInvite;
            if ((pendingInvite = GetPendingInvite(friend.playerId))  != null)
            {
                foreach (var member in partyManager.GetActiveParty().GetPartyMembersByUserId(friend.userId))
                {
                    if (member.inputId != 0)
                    {
                        var packet = new CustomMatchLobbyControlAddReservedPlayer {
                            inputID = 0
                        };
                        packet.playerId.stringValue = member.playerId;
                        GameManager.GMInstance.currentClient.networkManager.SendCommand(packet.Pack(), SendCommandFlags.Reliable);
                    }
                }

                pendingInvite.SetTimeout(10);
                // The state is set without checking the invite's current state, so any pending
                // invite moves here when this status arrives.
                pendingInvite.state = PendingInvite.State.WaitingToAddOtherControllers;
            }
        }
        else if (friend.profile.status == Profile.Status.Offline)
        {
            // An offline friend who is in the lobby loses both the pending invite and the lobby
            // slot.
            CustomMatchLobbyState state = gameManager.currentClient.gameLogic.customMatchLobbyState;
            if (state != null)
            {
                CustomMatchLobbyState.Player player = state.GetPlayer(friend.playerId);
                if (player != null)
                {
                    RemovePendingInvite(friend.playerId);
                    RemovePlayer(player.playerIndex);
                }
            }
        }
    }

    void DropPlayersFromPartyNotInMatch(CustomMatchLobbyState customMatchState)
    {
        var party = partyManager.GetActiveParty();
        // Only the leader of a remote party with known lobby state drops members; any member whose
        // user is not present in the lobby is dropped.
        if(partyManager.isPartyLeader && party.isRemoteParty && customMatchState != null)
        {
            foreach(PartyMember member in party.partyMembers)
            {
                if(!customMatchState.UserPresent(member.userId))
                {
                    partyManager.DropPlayer(member.userId, -1);
                }
            }
        }
    }

    public void Invite(Account friend)
    {
        // Repeat invites for a player id that is already pending are ignored. Otherwise a slot is
        // reserved for the friend's player id and tracking starts in AddingToServer.
        if (GetPendingInvite(friend.playerId) == null)
        {
            var packet = new CustomMatchLobbyControlAddReservedPlayer {
                inputID = 0
            };
            packet.playerId.stringValue = friend.playerId;
            GameManager.GMInstance.currentClient.networkManager.SendCommand(packet.Pack(), SendCommandFlags.Reliable);

            AddPendingInvite(friend);
        }
    }

    public void RemoveFromParty(Account friend)
    {
        // The friend's cached profile is marked offline with a party count of 0 before the party
        // manager drops them.
        friend.profile.status = Profile.Status.Offline;
        friend.profile.partyCount = 0;
        partyManager.DropPlayer(friend.userId, -1);
    }

    public void ViewProfile(Account friend)
    {
    }
}
