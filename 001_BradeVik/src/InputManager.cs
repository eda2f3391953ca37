using System.Collections.Generic;
using GameLogic.ServerCommands;
using Rewired;

/// <summary>
/// The local players' input. Each joined local player (input id 0 upwards) reads the Rewired
/// player of the same id; input id 0 is always there and has the keyboard. Joysticks that no
/// joined player owns wait with the Rewired system player until they press Start to join. Once
/// per fixed tick GameManager flushes, polls and takes the players' InputCommands.
/// </summary>
public class InputManager
{
    public class PlayerMap
    {
        public int inputId;
        public Player player;
        public int rewiredPlayerId;
    }

    public enum SupportedControllerTypes
    {
        SwitchPro,
        JoyConL,
        JoyConR,
        JoyConDual,
        SwitchConsole,
        Xbox360,
        XboxOne,
        DualShock4,
        Generic
    }

    public delegate void ControllerDisconnectEvent(int inputId);
    public delegate void ControllerReconnectEvent();
    public delegate void ControllerAvailableEvent(bool available);
    public delegate void PlayerJoinedEvent(int inputId);
    public delegate void PlayerLeftEvent(int inputId);

    public event ControllerDisconnectEvent OnControllerDisconnect = (inputId) => { };
    public event ControllerReconnectEvent OnControllerReconnect = () => { };
    public event ControllerAvailableEvent OnControllerAvailable = (available) => { };
    public event PlayerJoinedEvent OnPlayerJoined = (inputId) => { };
    public event PlayerLeftEvent OnPlayerLeft = (inputId) => { };

    // The maps of the Default category (moving, accepting, cancelling) stay on in play and in menus.
    private const string GameCategory = "Gameplay";
    private const string UICategory = "UI";

    /// <summary>
    /// How far the stick must lean before it also counts as the left, right or down button.
    /// </summary>
    private const float AxisButtonThreshold = 0.5f;

    /// <summary>
    /// Which InputCommand bits each gameplay action sets while it is held.
    /// </summary>
    private static readonly int[,] commandBits = {
        { RewiredConsts.Action.Accept, InputCommand.Flag.Action | InputCommand.Flag.Interact_1 },
        { RewiredConsts.Action.Dash, InputCommand.Flag.SecondaryAction },
        { RewiredConsts.Action.Cancel, InputCommand.Flag.Interact_2 },
        { RewiredConsts.Action.AlertMenu, InputCommand.Flag.AlertOrEmote },
        { RewiredConsts.Action.EmoteMenu, InputCommand.Flag.AlertOrEmote },
        { RewiredConsts.Action.LeftShoulder, InputCommand.Flag.LeftBumper },
        { RewiredConsts.Action.RightShoulder, InputCommand.Flag.RightBumper },
        { RewiredConsts.Action.Dive, InputCommand.Flag.QuaternaryAction },
        { RewiredConsts.Action.Morph, InputCommand.Flag.Morph },
        { RewiredConsts.Action.ThrowBerry, InputCommand.Action.ThrowBerry },
        { RewiredConsts.Action.GiveBerry, InputCommand.Action.GiveBerryHotkey },
        { RewiredConsts.Action.DropBerry, InputCommand.Action.DropBerryHotkey },
    };

    /// <summary>
    /// Parts of a joystick's name that tell its type; the first match wins.
    /// </summary>
    private static readonly KeyValuePair<string, SupportedControllerTypes>[] controllerNames = {
        new KeyValuePair<string, SupportedControllerTypes>("Pro Controller", SupportedControllerTypes.SwitchPro),
        new KeyValuePair<string, SupportedControllerTypes>("Joy-Con (L)", SupportedControllerTypes.JoyConL),
        new KeyValuePair<string, SupportedControllerTypes>("Joy-Con (R)", SupportedControllerTypes.JoyConR),
        new KeyValuePair<string, SupportedControllerTypes>("Joy-Con (Dual)", SupportedControllerTypes.JoyConDual),
        new KeyValuePair<string, SupportedControllerTypes>("Handheld", SupportedControllerTypes.SwitchConsole),
        new KeyValuePair<string, SupportedControllerTypes>("Xbox 360", SupportedControllerTypes.Xbox360),
        new KeyValuePair<string, SupportedControllerTypes>("Xbox One", SupportedControllerTypes.XboxOne),
        new KeyValuePair<string, SupportedControllerTypes>("DualShock 4", SupportedControllerTypes.DualShock4),
    };

    private List<PlayerMap> activePlayers = new List<PlayerMap>();
    private List<InputCommand> polledInput = new List<InputCommand>();

    /// <summary>
    /// The input id owning each joystick; joysticks of the system player are not in it.
    /// </summary>
    private Dictionary<Joystick, int> joystickOwners = new Dictionary<Joystick, int>();
    private List<Joystick> knownJoysticks = new List<Joystick>();
    /// <summary>
    /// Players whose joystick went away, in order; the next joystick to connect goes to the first.
    /// </summary>
    private List<int> awaitingReconnect = new List<int>();
    private bool controllerAvailable;

    public InputManager()
    {
        AddPlayer(0);

        // The first joystick plays for input id 0 with the keyboard; the others can join.
        foreach (Joystick joystick in ReInput.controllers.Joysticks)
        {
            AssignJoystick(joystick, knownJoysticks.Count == 0 ? 0 : -1);
            knownJoysticks.Add(joystick);
        }
        controllerAvailable = ControllerAvailable();
    }

    public List<PlayerMap> ActivePlayers()
    {
        return activePlayers;
    }

    public List<int> ActiveInputIds()
    {
        List<int> inputIds = new List<int>();
        foreach (PlayerMap playerMap in activePlayers)
        {
            inputIds.Add(playerMap.inputId);
        }
        return inputIds;
    }

    /// <summary>
    /// Null when no joined player has this input id.
    /// </summary>
    public PlayerMap PlayerByInputId(int inputId)
    {
        foreach (PlayerMap playerMap in activePlayers)
        {
            if (playerMap.inputId == inputId)
            {
                return playerMap;
            }
        }
        return null;
    }

    public Player GetRewiredPlayerByInputId(int inputId)
    {
        return ReInput.players.GetPlayer(inputId);
    }

    #region Buttons

    public bool GetButton(PlayerMap playerMap, int actionId)
    {
        return playerMap.player.GetButton(actionId);
    }

    public bool GetButtonDown(PlayerMap playerMap, int actionId)
    {
        return playerMap.player.GetButtonDown(actionId);
    }

    public bool GetButtonUp(PlayerMap playerMap, int actionId)
    {
        return playerMap.player.GetButtonUp(actionId);
    }

    /// <summary>
    /// The button's state in the previous frame.
    /// </summary>
    public bool GetButtonPrev(PlayerMap playerMap, int actionId)
    {
        return playerMap.player.GetButtonPrev(actionId);
    }

    /// <summary>
    /// True on the frame an axis action is pushed to its negative side (left or down).
    /// </summary>
    public bool GetNegativeButtonDown(PlayerMap playerMap, int actionId)
    {
        return playerMap.player.GetNegativeButtonDown(actionId);
    }

    /// <summary>
    /// True while the button has been held for at least the given seconds.
    /// </summary>
    public bool GetButtonHeld(PlayerMap playerMap, int actionId, float seconds)
    {
        return playerMap.player.GetButtonTimedPress(actionId, seconds);
    }

    #endregion

    #region Fixed tick input

    public void FlushInput()
    {
        polledInput.Clear();
    }

    /// <summary>
    /// Takes one InputCommand per joined player from the current state of their actions.
    /// </summary>
    public void PollInput(float deltaTime)
    {
        foreach (PlayerMap playerMap in activePlayers)
        {
            Player player = playerMap.player;
            InputCommand command = new InputCommand();
            command.inputID = playerMap.inputId;
            command.deltaTime = deltaTime;

            float horizontal = player.GetAxis(RewiredConsts.Action.Horizontal);
            float vertical = player.GetAxis(RewiredConsts.Action.Vertical);
            command.leftAnalogX = horizontal;
            command.leftAnalogY = vertical;
            command.left = horizontal <= -AxisButtonThreshold;
            command.right = horizontal >= AxisButtonThreshold;
            command.down = vertical <= -AxisButtonThreshold;

            for (int i = 0; i < commandBits.GetLength(0); i++)
            {
                if (player.GetButton(commandBits[i, 0]))
                {
                    command.mask |= commandBits[i, 1];
                }
            }

            polledInput.Add(command);
        }
    }

    /// <summary>
    /// Replaces the list's contents with the commands polled since the last flush.
    /// </summary>
    public void GetInput(List<InputCommand> inputCommands)
    {
        inputCommands.Clear();
        inputCommands.AddRange(polledInput);
    }

    #endregion

    #region Players and controllers

    /// <summary>
    /// A joystick waiting with the system player that presses Start joins as the next free input
    /// id, while Rewired has a player for it.
    /// </summary>
    public void PollPlayerJoin()
    {
        Player systemPlayer = ReInput.players.GetSystemPlayer();
        if (!systemPlayer.GetButtonDown(RewiredConsts.Action.Start))
        {
            return;
        }

        Joystick joystick = systemPlayer.controllers.GetLastActiveController() as Joystick;
        int inputId = 0;
        while (PlayerByInputId(inputId) != null)
        {
            inputId++;
        }
        if (joystick != null && inputId < ReInput.players.Players.Count)
        {
            AddPlayer(inputId);
            AssignJoystick(joystick, inputId);
            OnPlayerJoined(inputId);
        }
    }

    /// <summary>
    /// Input id 0 stays; another joined player leaves and its joysticks go back to the system
    /// player. Unknown ids are ignored.
    /// </summary>
    public void DropPlayer(int inputId)
    {
        PlayerMap playerMap = PlayerByInputId(inputId);
        if (inputId == 0 || playerMap == null)
        {
            return;
        }

        activePlayers.Remove(playerMap);
        awaitingReconnect.Remove(inputId);
        foreach (Joystick joystick in new List<Joystick>(playerMap.player.controllers.Joysticks))
        {
            AssignJoystick(joystick, -1);
        }
        OnPlayerLeft(inputId);
    }

    /// <summary>
    /// The given joystick becomes input id 0's only joystick; the joysticks it had before go back
    /// to the system player.
    /// </summary>
    public void ReassignSystemPlayerJoysticks(Controller controller)
    {
        Joystick chosen = controller as Joystick;
        if (chosen == null)
        {
            return;
        }

        foreach (Joystick joystick in new List<Joystick>(GetRewiredPlayerByInputId(0).controllers.Joysticks))
        {
            if (joystick != chosen)
            {
                AssignJoystick(joystick, -1);
            }
        }
        AssignJoystick(chosen, 0);
    }

    /// <summary>
    /// Runs every frame: a joystick that went away is reported for the player that owned it, and
    /// the next joystick to connect is given back to that player; other new joysticks wait with
    /// the system player. Also reports when a joystick becomes free to join, or stops being.
    /// </summary>
    public void UpdateMappingsIfNeeded()
    {
        IList<Joystick> joysticks = ReInput.controllers.Joysticks;

        foreach (Joystick joystick in knownJoysticks)
        {
            int inputId;
            if (!joysticks.Contains(joystick) && joystickOwners.TryGetValue(joystick, out inputId))
            {
                joystickOwners.Remove(joystick);
                awaitingReconnect.Add(inputId);
                OnControllerDisconnect(inputId);
            }
        }

        foreach (Joystick joystick in joysticks)
        {
            if (!knownJoysticks.Contains(joystick))
            {
                if (awaitingReconnect.Count > 0)
                {
                    AssignJoystick(joystick, awaitingReconnect[0]);
                    awaitingReconnect.RemoveAt(0);
                    OnControllerReconnect();
                }
                else
                {
                    AssignJoystick(joystick, -1);
                }
            }
        }
        knownJoysticks = new List<Joystick>(joysticks);

        bool available = ControllerAvailable();
        if (available != controllerAvailable)
        {
            controllerAvailable = available;
            OnControllerAvailable(available);
        }
    }

    /// <summary>
    /// The controllers that can move through the menus: the keyboard and the joysticks.
    /// </summary>
    public int ControllersConnected()
    {
        return ReInput.controllers.controllerCount;
    }

    /// <summary>
    /// Whether a joystick is free to join.
    /// </summary>
    public bool ControllerAvailable()
    {
        return ReInput.players.GetSystemPlayer().controllers.Joysticks.Count > 0;
    }

    public SupportedControllerTypes CheckSupportedController(Joystick joystick)
    {
        foreach (KeyValuePair<string, SupportedControllerTypes> controllerName in controllerNames)
        {
            if (joystick.name.Contains(controllerName.Key))
            {
                return controllerName.Value;
            }
        }
        return SupportedControllerTypes.Generic;
    }

    #endregion

    #region Control modes

    public void EnableGameControlsForAllControllers()
    {
        foreach (Player player in ReInput.players.Players)
        {
            player.controllers.maps.SetMapsEnabled(true, GameCategory);
            player.controllers.maps.SetMapsEnabled(false, UICategory);
        }
    }

    public void EnableUIControlsForAllControllers()
    {
        foreach (Player player in ReInput.players.Players)
        {
            player.controllers.maps.SetMapsEnabled(false, GameCategory);
            player.controllers.maps.SetMapsEnabled(true, UICategory);
        }
    }

    /// <summary>
    /// Menus for input id 0 only, as when the match is paused; every other player's maps are off.
    /// </summary>
    public void EnableUIControlsForMainController()
    {
        foreach (Player player in ReInput.players.Players)
        {
            player.controllers.maps.SetMapsEnabled(false, GameCategory);
            player.controllers.maps.SetMapsEnabled(player == GetRewiredPlayerByInputId(0), UICategory);
        }
    }

    #endregion

    private PlayerMap AddPlayer(int inputId)
    {
        PlayerMap playerMap = new PlayerMap();
        playerMap.inputId = inputId;
        playerMap.rewiredPlayerId = inputId;
        playerMap.player = GetRewiredPlayerByInputId(inputId);
        activePlayers.Add(playerMap);
        activePlayers.Sort((a, b) => a.inputId.CompareTo(b.inputId));
        return playerMap;
    }

    /// <summary>
    /// Gives the joystick to the player of an input id, or to the system player for -1.
    /// </summary>
    private void AssignJoystick(Joystick joystick, int inputId)
    {
        Player player = inputId < 0 ? ReInput.players.GetSystemPlayer() : GetRewiredPlayerByInputId(inputId);
        player.controllers.AddController(joystick, true);
        joystickOwners.Remove(joystick);
        if (inputId >= 0)
        {
            joystickOwners[joystick] = inputId;
        }
    }
}
