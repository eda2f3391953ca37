/*
 * Builds and drives one team's row of characters on the skin-selection screen. The first Update
 * call creates a queen or runner element under characterContainer for every player of teamColor in
 * the game state. It records each element by player ID and moves the queen first or last among its
 * siblings. Later Update calls pass each new state into those elements. Local input is accepted
 * only from players in that map, and it is turned into reliable SkinSelectionCommand messages sent
 * through the network manager rather than applied locally, so the visible change arrives with a
 * later game state. The intro and outro methods fire triggers on the Animators of the created
 * elements.
 */
using System.Collections.Generic;
using GameLogic;
using GameLogic.ServerCommands;
using BradeVik.KillerQueenX;
using UnityEngine;
using MatchManagerLocalCommand = MatchManager.LocalCommand;

public class SkinSelectionController {
    /// <summary>
    /// Becomes true at the end of the first Update. Until then playerSkinMap is empty, so
    /// ProcessLocalCommand ignores all input.
    /// </summary>
    private bool _initialized = false;
    public bool initialized { get { return _initialized; } }

    public GameObject characterContainer;
    public SkinSelectCharacterElement queenPrefab;
    public SkinSelectCharacterElement runnerPrefab;

    public GameObject skinSelectContainer;

    private GameManager gameManager;
    /// <summary>
    /// Holds one Animator per created element, added in the order the elements are instantiated.
    /// Only the intro and outro triggers read it.
    /// </summary>
    List<Animator> skinSelectPlayerAnimators = new List<Animator>();

    private Team.Color teamColor;

    /// <summary>
    /// Keyed by player ID, built from actorNr and inputID. It is both the lookup for per-frame
    /// updates and the membership test for local input.
    /// </summary>
    private Dictionary<Player.ID, SkinSelectCharacterElement> playerSkinMap;

    /// <summary>
    /// Decides whether the queen element is moved to the start or the end of the container's
    /// children after setup.
    /// </summary>
    private bool queenIsFirst;

    /// <summary>
    /// Only stores references. Nothing is instantiated until the first Update, when a game state is
    /// available.
    /// </summary>
    public SkinSelectionController(MatchManager matchManager, Team.Color teamColor, GameObject characterContainer, SkinSelectCharacterElement queenPrefab, SkinSelectCharacterElement runnerPrefab, bool queenIsFirst) {
        gameManager = GameManager.GMInstance;
        this.characterContainer = characterContainer;

        this.queenPrefab = queenPrefab;
        this.runnerPrefab = runnerPrefab;

        this.queenIsFirst = queenIsFirst;

        playerSkinMap = new Dictionary<Player.ID, SkinSelectCharacterElement>();
        this.teamColor = teamColor;
    }

    public ControllerScheme GetControllerScheme() {
        return ControllerScheme.UI;
    }

    public void ProcessLocalCommand(MatchManager matchManager, MatchManagerLocalCommand localCommand, int actorNr, int inputID) {
        // Input from a player who isn't on this team, or input that arrives before setup, is
        // dropped here, so each team's controller reacts only to its own players.
        if(PlayerInController(actorNr, inputID)) {
            switch(localCommand) {
                case MatchManagerLocalCommand.SelectLeft: {
                        SkinSelectionCommand skinCommand = new SkinSelectionCommand();
                        // -1 steps the skin choice left and 1 steps it right. The change itself
                        // comes back from the network side, not from here.
                        skinCommand.entitySkinDirection = -1;
                        skinCommand.inputID = inputID;
                        GameManager.GMInstance.networkManager.SendCommand(skinCommand.Pack(), SendCommandFlags.Reliable);
                    }
                    break;
                case MatchManagerLocalCommand.SelectRight: {
                        SkinSelectionCommand skinCommand = new SkinSelectionCommand();
                        skinCommand.entitySkinDirection = 1;
                        skinCommand.inputID = inputID;
                        GameManager.GMInstance.networkManager.SendCommand(skinCommand.Pack(), SendCommandFlags.Reliable);
                    }
                    break;
                case MatchManagerLocalCommand.Submit: {
                        SkinSelectionCommand skinCommand = new SkinSelectionCommand();
                        skinCommand.ready = true;
                        skinCommand.inputID = inputID;
                        GameManager.GMInstance.networkManager.SendCommand(skinCommand.Pack(), SendCommandFlags.Reliable);
                    }
                    break;
                case MatchManagerLocalCommand.Cancel: {
                        // Cancel is ignored when the player's most recently used Rewired
                        // controller is a keyboard. Only other controller types send a cancel
                        // command.
                        if(gameManager.inputManager.GetRewiredPlayerByInputId(inputID).controllers.GetLastActiveController().type == Rewired.ControllerType.Keyboard) {
                            break;
                        }
                        SkinSelectionCommand skinCommand = new SkinSelectionCommand();
                        skinCommand.cancel = true;
                        skinCommand.inputID = inputID;
                        GameManager.GMInstance.networkManager.SendCommand(skinCommand.Pack(), SendCommandFlags.Reliable);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The gameManager parameter is not read. The instance captured in the constructor supplies the
    /// local actor number.
    /// </summary>
    public void Update(GameManager gameManager, MatchManager matchManager, GameState gameState, AvatarManager avatarManager) {
        if(!_initialized) {
            int currentActorNr = this.gameManager.currentClient.actorNr;

            SkinSelectCharacterElement queenSkinSelectElement = null;

            for(int i = 0; i<gameState.playerCount; i++) {
                Player player = gameState.players[i];
                // Marks the elements that belong to this client's own players; the flag is handed
                // to Init.
                bool isHere = (player.actorNr == currentActorNr);

                if(player.team == teamColor) {
                    SkinSelectCharacterElement skinSelectCharacterElement;
                    if(player.IsQueen) {
                        skinSelectCharacterElement = Object.Instantiate(queenPrefab);
                        skinSelectCharacterElement.transform.SetParent(characterContainer.transform, false);
                        // Kept so the queen can be reordered after the loop, because its
                        // instantiation position depends on where it sits in the players array.
                        queenSkinSelectElement = skinSelectCharacterElement;
                    }else {
                        skinSelectCharacterElement = Object.Instantiate(runnerPrefab);
                        skinSelectCharacterElement.transform.SetParent(characterContainer.transform, false);
                    }

                    skinSelectPlayerAnimators.Add(skinSelectCharacterElement.GetComponent<Animator>());
                    skinSelectCharacterElement.Init(gameState, player, isHere, avatarManager);

                    // The red team's sprites are mirrored horizontally with an X scale of -1.
                    // Other teams keep the prefab orientation.
                    if(teamColor == Team.Color.Red) {
                        skinSelectCharacterElement.sprite.transform.localScale = new Vector3(-1, 1, 1);
                    }

                    playerSkinMap[player.id] = skinSelectCharacterElement;
                }
            }
            // With no queen on this team, the children stay in player-array order.
            if(queenSkinSelectElement != null) {
                if(queenIsFirst) {
                    queenSkinSelectElement.transform.SetAsFirstSibling();
                }else {
                    queenSkinSelectElement.transform.SetAsLastSibling();
                }
            }

            _initialized = true;
        }else {
            for(int i = 0; i<gameState.playerCount; i++) {
                Player player = gameState.players[i];
                if(player.team == teamColor) {
                    // Assumes the team's players are the same as at the first Update. A player ID
                    // not seen then would make the dictionary indexer throw.
                    playerSkinMap[player.id].UpdateSelection(gameState, player);
                }
            }
        }
    }

    private bool PlayerInController(int actorNr, int inputID) {
        bool inGame = false;
        // Builds the same ID used as the map key, so a hit means the player is on this team and
        // setup has already run.
        if(playerSkinMap.ContainsKey(new Player.ID(actorNr, inputID))) {
            inGame = true;
        }

        return inGame;
    }

    /// <summary>
    /// Reaches only the elements created by the first Update; called before that, it does nothing.
    /// </summary>
    public void OutroSkinSelectPlayerAnimators() {
        for(int i = 0; i < skinSelectPlayerAnimators.Count; i++) {
            skinSelectPlayerAnimators[i].SetTrigger("Outro");
        }
    }
    public void IntroSkinSelectPlayerAnimators() {
        for(int i = 0; i < skinSelectPlayerAnimators.Count; i++) {
            Debug.Log("introing " + skinSelectPlayerAnimators[i].name);
            skinSelectPlayerAnimators[i].SetTrigger("Intro");
        }
    }
}
