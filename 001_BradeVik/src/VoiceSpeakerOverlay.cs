/*
 * Shows a cell for each voice channel member who is also a player in the current game. Awake
 * caches the game manager's services, subscribes to scene-load and member-left events, and hides
 * the object. Initialize shows the overlay only when voice is enabled and both the connect and
 * overlay preferences are on. Each frame, Update matches channel members to players, creates
 * missing cells and retries avatar loading for cells without a sprite. Cells are removed when a
 * member leaves, and OnDestroy drops the subscriptions and frees its own avatar manager's sprites.
 */
using System.Collections.Generic;
using UnityEngine;
using GameLogic;
using BradeVik.KillerQueenX;
using BradeVik.KillerQueenX.Utility;

public class VoiceSpeakerOverlay : MonoBehaviour
{
    #region FIELDS
    public GameObject voiceSpeakersCellPrefab;
    public VoiceChatManager voiceChatManager;
    public AvatarManager avatarManager;
    public ProfileCache profileCache;
    private List<VoiceSpeakerCell> voiceSpeakerCells;
    private GameManager gameManager;
    private IPlatformClient platformClient;
    #endregion

    #region PRIVATE_METHODS
    private void Awake()
    {
        gameManager = GameManager.GMInstance;
        voiceChatManager = gameManager.voiceChatManager;
        platformClient = gameManager.platformClient;
        // The overlay creates its own avatar manager, so the downloaded sprites are its own to
        // destroy in OnDestroy.
        avatarManager = new AvatarManager(gameManager.avatarCache);
        profileCache = gameManager.profileCache;
        voiceSpeakerCells = new List<VoiceSpeakerCell>();

        gameManager.OnLoadSceneStart += SceneLoadStart;
        gameManager.OnLoadSceneComplete += SceneLoadComplete;
        voiceChatManager.OnVoiceSessionMemberLeft += VoiceSessionMemberLeft;
        
        // The object stays hidden until Initialize or a finished scene load, and Update does not
        // run while it is inactive.
        gameObject.SetActive(false);
    }
    #endregion

    #region PUBLIC_METHODS
    public void Initialize()
    {
        if (!voiceChatManager.VoiceEnabled() || !voiceChatManager.connectToVoicePreference || !voiceChatManager.inGameOverlayPreference)
        {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);
    }
    #endregion

    #region PRIVATE_METHODS

    private void Update()
    {
        GameManager GM = GameManager.GMInstance;

        // Game state is not read while a scene is loading.
        if (GM.loadingScene) { return; }

        GameState gameState = GM.currentClient.gameLogic.gameState;

        for (int j = 0; j < voiceChatManager.currentChannelVoiceSettings.Count; j++)
        {
            VoiceChatManager.PlayerVoiceSettings vs = voiceChatManager.currentChannelVoiceSettings[j];
            Player player = GetPlayer(gameState, vs);

            if (player != null)
            {
                bool foundCell = false;
                VoiceSpeakerCell cell = null;

                // A linear search by voice id. After the loop, cell holds the match, or the last
                // cell checked if there is none, and foundCell tells the two apart.
                for (int i = 0; i < voiceSpeakerCells.Count; i++)
                {
                    cell = voiceSpeakerCells[i];

                    if (cell.vivoxId == vs.vivoxId)
                    {
                        foundCell = true;
                        break;
                    }
                }

                if (!foundCell)
                {
                    // New cells are parented under this object's transform.
                    cell = Instantiate(voiceSpeakersCellPrefab, transform).GetComponent<VoiceSpeakerCell>();
                    voiceSpeakerCells.Add(cell);

                    cell.InitCell(player, vs, voiceChatManager);
                }

                // This repeats every frame until a sprite arrives, and the cell's own flag keeps
                // requests from stacking.
                if (cell.playerHexImage.sprite == null)
                {
                    cell.UpdatePlayerAvatar(avatarManager, profileCache);
                }
            }
        }
    }

    private Player GetPlayer(GameState gameState, VoiceChatManager.PlayerVoiceSettings voiceSettings)
    {
        Player gamePlayer = null;
        
        for (int i = 0; i < gameState.playerCount; i++)
        {
            Player checkPlayer = gameState.players[i];

            // The player id only has to start with the voice id. Only entries with inputID 0
            // qualify, and the first match wins.
            if (checkPlayer.playerId != null &&
                checkPlayer.playerId.StartsWith(voiceSettings.vivoxId) &&
                checkPlayer.inputID == 0)
            {
                gamePlayer = checkPlayer;
                break;
            }
        }

        return gamePlayer;
    }

    private void VoiceSessionMemberLeft(VoiceChatManager.PlayerVoiceSettings voiceSettings)
    {
        VoiceSpeakerCell cell = null;
        int index = 0;

        for (int i = 0; i < voiceSpeakerCells.Count; i ++)
        {
            if (voiceSpeakerCells[i].vivoxId == voiceSettings.vivoxId)
            {
                cell = voiceSpeakerCells[i];
                index = i;
                break;
            }
        }

        // Members without a cell are ignored.
        if (cell != null)
        {
            voiceSpeakerCells.RemoveAt(index);
            Destroy(cell.gameObject);
        }
    }

    private void SceneLoadStart()
    {
        gameObject.SetActive(false);
    }

    private void SceneLoadComplete()
    {
        gameObject.SetActive(true);
        // Initialize may hide the overlay again right away if the voice settings no longer allow
        // it.
        Initialize();
    }

    private void OnDestroy()
    {
        if (voiceChatManager != null)
        {
            voiceChatManager.OnVoiceSessionMemberLeft -= VoiceSessionMemberLeft;
        }

        gameManager.OnLoadSceneStart -= SceneLoadStart;
        gameManager.OnLoadSceneComplete -= SceneLoadComplete;
        // Frees the downloaded textures and sprites held by this overlay's avatar manager.
        avatarManager.DestroySprites();
    }
    #endregion
}
