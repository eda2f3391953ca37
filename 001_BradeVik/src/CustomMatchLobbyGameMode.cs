/*
 * Runs the client side of the custom match lobby. It turns local menu commands into lobby control
 * commands sent reliably to the server, and refreshes the lobby UI when game state or profile data
 * changes. Start subscribes to party and profile cache events and OnDestroy removes those
 * subscriptions, so the two calls are meant to come in pairs. ProcessLocalCommand routes input by
 * a private state. That state starts at Lobby and switches to SkinSelect the first time the
 * server's game mode reports skin selection; from then on, input and updates go to the UI's skin
 * select handling. Player and bot moves are relative: the current team and slot are read from the
 * client's lobby state and turned into a target team or a slot movement code before sending.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using DG.Tweening;
using GameLogic;
using GameLogic.ServerCommands;
using BradeVik.KillerQueenX.Utility;

public class CustomMatchLobbyGameMode : IMatchGameMode
{
    /// <summary>
    /// Horizontal order of the lobby columns: index 0 is Blue, 1 is None and 2 is Red. Left and
    /// right presses step through this array, so None sits between the two teams.
    /// </summary>
    Team.Color[] teamColors = { Team.Color.Blue, Team.Color.None, Team.Color.Red };
    private bool initialized = false;
    GameManager gameManager;
    BradeVik.KillerQueenX.Utility.ProfileCache profileCache;
    private CustomMatchUI _customMatchUI;
    /// <summary>
    /// Looks up the scene object named "CustomMatch" on first access and caches its CustomMatchUI.
    /// While no such object exists it returns null and tries the lookup again on the next access.
    /// </summary>
    private CustomMatchUI customMatchUI
    {
        get
        {
            if (_customMatchUI == null)
            {
                GameObject customMatch = GameObject.Find("CustomMatch");
                if (customMatch != null)
                {
                    _customMatchUI = customMatch.GetComponent<CustomMatchUI>();
                }
            }

            return _customMatchUI;
        }
    }
    private bool mapSelectEnabled = false;
    private State state = State.Lobby;

    public struct Cursor
    {
        public Team.Color team;
        public int slotIndex;
    }

    /// <summary>
    /// The profileCache reference cached here is the one OnDestroy unsubscribes from, so both
    /// handlers are removed from the same objects they were added to.
    /// </summary>
    public void Start(MatchManager matchManager)
    {
        gameManager = GameManager.GMInstance;
        this.profileCache = gameManager.profileCache;
        gameManager.inGameplay = false;
        gameManager.partyManager.OnPartyUpdated += PartyUpdated;
        this.profileCache.OnProfileCacheUpdated += ProfileCacheUpdated;
    }
    /// <summary>
    /// Redraws the lobby from the client's game logic whenever profile data changes; without a
    /// current client there is nothing to draw.
    /// </summary>
    void ProfileCacheUpdated()
    {
        BradeVik.KillerQueenX.MatchClient matchClient = gameManager.currentClient;
        if (matchClient != null)
        {
            this.customMatchUI.UpdateCustomMatchLobby(matchClient.gameLogic, true);
        }
    }
    /// <summary>
    /// Gathers every party member's user id into a set, so a user listed twice is requested once,
    /// then asks the profile cache for all of them in one call.
    /// </summary>
    void PartyUpdated(BradeVik.KillerQueenX.Party party)
    {
        HashSet<string> profilesToFetch = new HashSet<string>();
        foreach (var partyMember in party.partyMembers)
        {
            profilesToFetch.Add(partyMember.userId);
        }   
        GameManager.GMInstance.profileCache.GetProfiles(profilesToFetch);
    }
    /// <summary>
    /// Lobby input is read through the UI control scheme rather than gameplay controls.
    /// </summary>
    public ControllerScheme GetControllerScheme()
    {
        return ControllerScheme.UI;
    }
    /// <summary>
    /// The state is Lobby until the first skin selection game state arrives, so the same button can
    /// mean a lobby action or a skin select action depending on when it is pressed.
    /// </summary>
    public void ProcessLocalCommand(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        switch (this.state)
        {
            case State.Lobby:
                ProcessLobbyLocalCommands(matchManager, localCommand, actorNr, inputID);
                break;
            case State.SkinSelect:
                ProcessSkinSelectLocalCommands(matchManager, localCommand, actorNr, inputID);
                break;
        }
    }
    /// <summary>
    /// The switch looks at currentGameState's mode. The first SkinSelection state seen while still
    /// in Lobby only switches state and opens skin selection; later ones pass newGameState to the
    /// UI. The client is read through this.gameManager, the field, while the gameManager parameter
    /// is what UpdateSkinSelection receives.
    /// </summary>
    public void ReceiveGameState(GameManager gameManager, MatchManager matchManager, GameState currentGameState, GameState newGameState)
    {
        BradeVik.KillerQueenX.MatchClient matchClient = this.gameManager.currentClient;
        if (matchClient != null)
        {
            switch (currentGameState.gameMode)
            {
                case GameState.GameMode.CustomMatchLobby:
                    this.customMatchUI.UpdateCustomMatchLobby(matchClient.gameLogic, true);
                    break;
                case GameState.GameMode.SkinSelection:
                    if (this.state == State.Lobby)
                    {
                        StartSkinSelection();
                    }
                    else
                    {
                        UpdateSkinSelection(gameManager, matchManager, newGameState);
                    }
                    break;
            }
        }
    }
    public void Update(float dT)
    {

    }
    public void Reset()
    {

    }

    /// <summary>
    /// Removes the two handlers added in Start, so party and profile updates no longer reach this
    /// lobby after teardown.
    /// </summary>
    public void OnDestroy()
    {
        gameManager.partyManager.OnPartyUpdated -= PartyUpdated;
        this.profileCache.OnProfileCacheUpdated -= ProfileCacheUpdated;
    }
    void ToggleMapSelect()
    {
        this.customMatchUI.ToggleMapSelect();
    }
    /// <summary>
    /// Moves a human player one step relative to where the lobby state currently has them; xDir
    /// picks a team change and, when it is zero, yDir picks a slot change.
    /// </summary>
    void MovePlayerRel(int actorNr, int inputID, int xDir, int yDir)
    {
        BradeVik.KillerQueenX.MatchClient matchClient = this.gameManager.currentClient;
        if (matchClient != null)
        {
            Game game = matchClient.gameLogic;

            // The actor and input pair must map to a player in the game state, and that player
            // must also have an entry in the lobby state, before anything is sent.
            GameLogic.Player player = game.gameState.GetPlayer(actorNr, inputID);
            if (player != null)
            {
                CustomMatchLobbyState.Player lobbyPlayer = game.customMatchLobbyState.GetPlayer(new GameLogic.Player.ID(actorNr, inputID));
                if (lobbyPlayer != null)
                {
                    Team.Color team = lobbyPlayer.team;
                    int slotIndex;

                    if (xDir != 0)
                    {
                        int teamIndex;
                        // Any team outside the three columns has no position in teamColors, so no
                        // move is sent for it.
                        switch (team)
                        {
                            case Team.Color.Blue:
                                teamIndex = 0;
                                break;
                            case Team.Color.None:
                                teamIndex = 1;
                                break;
                            case Team.Color.Red:
                                teamIndex = 2;
                                break;
                            default:
                                return;
                        }
                        // Example: a player on None pressing right gives 1 + 1 = 2, which selects
                        // Red.
                        teamIndex += xDir;
                        teamIndex = GameLogic.Mathf.Clamp(0, teamIndex, this.teamColors.Length-1);
                        team = this.teamColors[teamIndex];
                        
                        // For a team change, slotIndex carries the FirstOpen movement code cast to
                        // int rather than a slot number.
                        slotIndex = (int)CustomMatchLobbyState.SlotMovement.FirstOpen;
                        
                        // A press that leaves the team unchanged sends nothing.
                        if (team == lobbyPlayer.team)
                            return;
                    }
                    else
                    {
                        // Only players on a team can move up or down; players on None ignore
                        // vertical input.
                        if (lobbyPlayer.team != Team.Color.None)
                        {
                            // Positive yDir maps to the Up movement code and any other value maps
                            // to Down; the code, not a slot number, goes into slotIndex.
                            CustomMatchLobbyState.SlotMovement slotMove = yDir > 0 ? CustomMatchLobbyState.SlotMovement.Up : CustomMatchLobbyState.SlotMovement.Down;
                            slotIndex = (int)slotMove;

                            // Slot 0 cannot move up and slot 3 cannot move down, so presses past
                            // the top or bottom are dropped before anything is sent.
                            if ((lobbyPlayer.slotIndex == 0 && slotMove == CustomMatchLobbyState.SlotMovement.Up) ||
                                (lobbyPlayer.slotIndex == 3 && slotMove == CustomMatchLobbyState.SlotMovement.Down))
                                return;
                        }
                        else
                            return;
                    }

                    CustomMatchLobbyControlMovePlayer command = new CustomMatchLobbyControlMovePlayer();

                    command.inputID = inputID;
                    command.team = team;
                    command.slotIndex = slotIndex;

                    SendCommand(command);
                }
            }
        }
    }
    /// <summary>
    /// Sends the given team and slot unchanged, without the lookups and edge checks that
    /// MovePlayerRel applies.
    /// </summary>
    public void MovePlayer(int inputID, int slot, Team.Color team)
    {
        CustomMatchLobbyControlMovePlayer command = new CustomMatchLobbyControlMovePlayer();
        command.inputID = inputID;
        command.team = team;
        command.slotIndex = slot;
        SendCommand(command);
    }
    /// <summary>
    /// Applies the same team and slot rules as MovePlayerRel to a bot. The lobby entry is found by
    /// playerIndex instead of by actor and input.
    /// </summary>
    void MoveBotRel(int playerIndex, int xDir, int yDir)
    {
        BradeVik.KillerQueenX.MatchClient matchClient = this.gameManager.currentClient;
        if (matchClient != null)
        {
            Game game = matchClient.gameLogic;
            CustomMatchLobbyState.Player lobbyPlayer = game.customMatchLobbyState.GetPlayer(playerIndex);
            if (lobbyPlayer != null)
            {
                Team.Color team = lobbyPlayer.team;
                int slotIndex;

                if (xDir != 0)
                {
                    int teamIndex;
                    switch (team)
                    {
                        case Team.Color.Blue:
                            teamIndex = 0;
                            break;
                        case Team.Color.None:
                            teamIndex = 1;
                            break;
                        case Team.Color.Red:
                            teamIndex = 2;
                            break;
                        default:
                            return;
                    }
                    teamIndex += xDir;
                    teamIndex = GameLogic.Mathf.Clamp(0, teamIndex, this.teamColors.Length - 1);
                    team = this.teamColors[teamIndex];

                    slotIndex = (int)CustomMatchLobbyState.SlotMovement.FirstOpen;

                    if (team == lobbyPlayer.team)
                        return;
                }
                else
                {
                    if (lobbyPlayer.team != Team.Color.None)
                    {
                        CustomMatchLobbyState.SlotMovement slotMove = yDir > 0 ? CustomMatchLobbyState.SlotMovement.Up : CustomMatchLobbyState.SlotMovement.Down;
                        slotIndex = (int)slotMove;

                        if ((lobbyPlayer.slotIndex == 0 && slotMove == CustomMatchLobbyState.SlotMovement.Up) ||
                            (lobbyPlayer.slotIndex == 3 && slotMove == CustomMatchLobbyState.SlotMovement.Down))
                            return;
                    }
                    else
                        return;
                }

                CustomMatchLobbyControlMovePlayer command = new CustomMatchLobbyControlMovePlayer();

                // The bot is identified by playerIndex, and inputID is fixed at 0.
                command.inputID = 0;
                command.team = team;
                command.playerIndex = playerIndex;
                command.slotIndex = slotIndex;

                SendCommand(command);
            }
        }
    }
    /// <summary>
    /// Readies or unreadies a bot, but only when it sits on a team. It plays the lock or unlock
    /// sound and sends the command reliably. The return value tells the caller whether a command
    /// was sent, which decides whether the bot selection is released.
    /// </summary>
    private bool SetBotReady(int playerIndex, bool ready)
    {
        BradeVik.KillerQueenX.MatchClient matchClient = gameManager.currentClient;
        if (matchClient != null)
        {
            Game game = matchClient.gameLogic;

            CustomMatchLobbyState.Player lobbyPlayer = game.customMatchLobbyState.GetPlayer(playerIndex);
            if (lobbyPlayer != null && lobbyPlayer.team != Team.Color.None)
            {
                if (ready)
                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchLock));
                else
                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchUnlock));
                

                var setReadyData = new CustomMatchLobbyControlSetReady()
                {
                    inputID = 0,
                    playerIndex = playerIndex,
                    ready = ready,
                };

                matchClient.networkManager.SendCommand(setReadyData.Pack(), BradeVik.KillerQueenX.SendCommandFlags.Reliable);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlike SetBotReady, this does not check the player's team. The sound plays and the command
    /// goes out for any player found in the game state, identified only by inputID.
    /// </summary>
    public void SetReady(int actorNr, int inputID, bool ready)
    {
        BradeVik.KillerQueenX.MatchClient matchClient = gameManager.currentClient;
        if (matchClient != null)
        {
            Game game = matchClient.gameLogic;

            GameLogic.Player player = game.gameState.GetPlayer(actorNr, inputID);
            if (player != null)
            {
                if (ready)
                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchLock));
                else
                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchUnlock));

                CustomMatchLobbyControlSetReady command = new CustomMatchLobbyControlSetReady();

                command.inputID = inputID;
                command.ready = ready;

                SendCommand(command);
            }
        }
    }
    /// <summary>
    /// Setting the state first is what makes later local commands go to
    /// ProcessSkinSelectLocalCommands and later game states go to UpdateSkinSelection.
    /// </summary>
    void StartSkinSelection()
    {
        this.state = State.SkinSelect;
        customMatchUI.StartSkinSelection();
    }
    void UpdateSkinSelection(GameManager gameManager, MatchManager matchManager, GameState gameState)
    {
        customMatchUI.UpdateSkinSelect(gameManager, matchManager, gameState);
    }
    /// <summary>
    /// The party leader's input depends on whether the leader is ready and what the UI has open.
    /// Other players can only move, ready with Submit and unready with Cancel.
    /// </summary>
    void ProcessLobbyLocalCommands(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        BradeVik.KillerQueenX.MatchClient matchClient = gameManager.currentClient;
        if (matchClient != null)
        {
            Game game = matchClient.gameLogic;

            GameLogic.Player player = game.gameState.GetPlayer(actorNr, inputID);
            if (player.partyLeader)
            {
                // When the UI has already handled this input, the flag is cleared and the command
                // is dropped, so one press is not acted on twice.
                if (this.customMatchUI.localInputHandled)
                {
                    this.customMatchUI.localInputHandled = false;
                    return;
                }

                CustomMatchLobbyState.Player lobbyPlayer = game.customMatchLobbyState.GetPlayer(player.id);
                if (lobbyPlayer != null && lobbyPlayer.IsReady)
                {
                    // While the UI cannot be interacted with, only Cancel is handled. It closes
                    // the first open panel in this order: map select, then the friends list, then
                    // the options.
                    if (this.customMatchUI.canInteract == false)
                    {
                        switch (localCommand)
                        {
                            case MatchManager.LocalCommand.Cancel:
                                if (this.customMatchUI.mapSelect.gameObject.activeSelf && this.customMatchUI.mapSelect.canClose)
                                {
                                    ToggleMapSelect();
                                }
                                else if (this.customMatchUI.friendsList.gameObject.activeSelf && this.customMatchUI.friendsList.canClose)
                                {
                                    this.customMatchUI.ShowFriendsList();
                                }
                                else if (this.customMatchUI.options.gameObject.activeSelf)
                                {
                                    this.customMatchUI.ToggleHexOptions();
                                }
                                break;
                        }
                    }
                    else
                    {
                        if (this.customMatchUI.canvasGroup.interactable)
                        {
                            switch (localCommand)
                            {
                                case MatchManager.LocalCommand.PlayAgain:
                                    this.customMatchUI.ToggleHexOptions();
                                    break;
                                case MatchManager.LocalCommand.Cancel:
                                    {
                                        if (this.customMatchUI.selectedSlot != null)
                                        {
                                            // Cancel does nothing for a slot on None, an empty
                                            // slot, or when the input's last active controller is
                                            // a keyboard.
                                            if (this.customMatchUI.selectedSlot.team == Team.Color.None ||
                                                this.customMatchUI.selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.None ||
                                                gameManager.inputManager.GetRewiredPlayerByInputId(inputID).controllers.GetLastActiveController().type == ControllerType.Keyboard)
                                            {
                                                break;
                                            }

                                            // Cancel on a bot's slot hands that bot's player index
                                            // to the UI. The branch below routes arrows and Submit
                                            // to a bot while the canvas group is not interactable
                                            // and botPlayerIndex differs from -1000.
                                            if (this.customMatchUI.selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.Bot)
                                            {
                                                this.customMatchUI.SetBotIndex(this.customMatchUI.selectedSlot.slot.playerIndex);
                                            }
                                            else if (this.customMatchUI.selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.Player && this.customMatchUI.selectedSlot.player.id == player.id)
                                            {
                                                SetReady(player.actorNr, player.inputID, false);
                                            }
                                        }

                                        break;
                                    }
                                case MatchManager.LocalCommand.TertiaryAction:
                                    {
                                        ToggleMapSelect();
                                        break;
                                    }
                                case MatchManager.LocalCommand.Submit:
                                    {
                                        // Submit on the leader's own slot clears the selection and
                                        // unreadies the leader.
                                        if (this.customMatchUI.selectedSlot.occupantType == CustomMatchUI_Slot.OccupantTypes.Player && this.customMatchUI.selectedSlot.slot.internalPlayerId == player.id)
                                        {
                                            this.customMatchUI.SetSelected(null);
                                            SetReady(actorNr, inputID, false);
                                        }
                                        break;
                                    }
                            }
                        }
                        else if (this.customMatchUI.botPlayerIndex != -1000)
                        {
                            // Submit readies the selected bot. If that succeeds and the last
                            // active controller is not a keyboard, SetBotIndex(-1000) sets the
                            // value this branch tests against, so later input stops going to the
                            // bot. Arrow presses move the bot one step.
                            switch (localCommand)
                            {
                                case MatchManager.LocalCommand.Submit:
                                    {
                                        if (SetBotReady(this.customMatchUI.botPlayerIndex, true))
                                        {
                                            if (gameManager.inputManager.GetRewiredPlayerByInputId(inputID).controllers.GetLastActiveController().type != ControllerType.Keyboard)
                                                this.customMatchUI.SetBotIndex(-1000);
                                        }
                                        break;
                                    }
                                case MatchManager.LocalCommand.SelectRight:
                                    MoveBotRel(this.customMatchUI.botPlayerIndex, 1, 0);
                                    break;
                                case MatchManager.LocalCommand.SelectLeft:
                                    MoveBotRel(this.customMatchUI.botPlayerIndex, -1, 0);
                                    break;
                                case MatchManager.LocalCommand.SelectUp:
                                    MoveBotRel(this.customMatchUI.botPlayerIndex, 0, 1);
                                    break;
                                case MatchManager.LocalCommand.SelectDown:
                                    MoveBotRel(this.customMatchUI.botPlayerIndex, 0, -1);
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // A leader who is not ready can move and ready up only while the UI allows
                    // interaction.
                    if (this.customMatchUI.canInteract)
                    {
                        switch (localCommand)
                        {
                            case MatchManager.LocalCommand.SelectRight:
                                MovePlayerRel(actorNr, inputID, 1, 0);
                                break;
                            case MatchManager.LocalCommand.SelectLeft:
                                MovePlayerRel(actorNr, inputID, -1, 0);
                                break;
                            case MatchManager.LocalCommand.SelectUp:
                                MovePlayerRel(actorNr, inputID, 0, 1);
                                break;
                            case MatchManager.LocalCommand.SelectDown:
                                MovePlayerRel(actorNr, inputID, 0, -1);
                                break;
                            case MatchManager.LocalCommand.Submit:
                                {
                                    SetReady(actorNr, inputID, true);
                                    break;
                                }
                        }
                    }
                }
            }
            else
            {
                // Players who are not the party leader get direct movement and ready controls with
                // no UI checks.
                switch (localCommand)
                {
                    case MatchManager.LocalCommand.SelectRight:
                        MovePlayerRel(actorNr, inputID, 1, 0);
                        break;
                    case MatchManager.LocalCommand.SelectLeft:
                        MovePlayerRel(actorNr, inputID, -1, 0);
                        break;
                    case MatchManager.LocalCommand.SelectUp:
                        MovePlayerRel(actorNr, inputID, 0, 1);
                        break;
                    case MatchManager.LocalCommand.SelectDown:
                        MovePlayerRel(actorNr, inputID, 0, -1);
                        break;
                    case MatchManager.LocalCommand.Submit:
                        SetReady(actorNr, inputID, true);
                        break;
                    case MatchManager.LocalCommand.Cancel:
                        {
                            // Cancel unreadies only from a non-keyboard controller.
                            if (gameManager.inputManager.GetRewiredPlayerByInputId(inputID).controllers.GetLastActiveController().type != ControllerType.Keyboard)
                            {
                                SetReady(actorNr, inputID, false);
                            }
                            break;
                        }
                }
            }
        }
    }
    void ProcessSkinSelectLocalCommands(MatchManager matchManager, MatchManager.LocalCommand localCommand, int actorNr, int inputID)
    {
        this.customMatchUI.ProcessSkinSelectLocalCommand(matchManager, localCommand, actorNr, inputID);
    }
    /// <summary>
    /// Packs the command and sends it reliably; with no current client, the command is dropped.
    /// </summary>
    void SendCommand(CustomMatchLobbyControl command)
    {
        BradeVik.KillerQueenX.MatchClient matchClient = gameManager.currentClient;
        if (matchClient != null)
        {
            matchClient.networkManager.SendCommand(command.Pack(), BradeVik.KillerQueenX.SendCommandFlags.Reliable);
        }
    }

    /// <summary>
    /// Nothing in this class returns the state from SkinSelect to Lobby.
    /// </summary>
    private enum State { Lobby, SkinSelect };
}
