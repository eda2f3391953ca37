/*
 * Drives one player's slot on the skin-select screen: name, team-coloured pillar, spotlight and
 * arrows, skin animation, avatar, league icon and ready state. Init must be called first to bind
 * the player, team and input. After that, UpdateSelection is given each new game state and
 * refreshes the skin, idle timer, league icon, controller icon and ready animation. Update retries
 * the avatar load until the fetch callback sets avatarLoaded, and once the scene starts loading it
 * forces the selected pose every frame. Arrow clicks are not applied here; they are sent on as
 * select-left and select-right commands through MatchManager.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using GameLogic;
using BradeVik.KillerQueenX.Utility;
using Rewired;
using Player = GameLogic.Player;


public class SkinSelectCharacterElement : MonoBehaviour
{
    public DropShadowText nameText;
    public Image          sprite;
    public Image          pillar;
    public Image          spotlight;
    public Image          playerImage;
    public Image          botBG;
    public Image          leagueImage;

    public ControllerUI   controller;
    public GameObject     arrowsContainer;

    public Sprite blueRunnerPillarSprite;
    public Sprite goldRunnerPillarSprite;
    public Sprite blueQueenPillarSprite;
    public Sprite goldQueenPillarSprite;
    public Sprite blueArrow;
    public Sprite goldArrow;
    public Sprite blueSpotlight;
    public Sprite goldSpotlight;

    private bool  isSelected;
    private bool  localPlayer;

    [SerializeField] private Animator animator;
    [SerializeField] private Animator skinAnimator;
    [SerializeField] private Animator hexAnimator;
    [SerializeField] private RuntimeAnimatorController[] blueControllers;
    [SerializeField] private RuntimeAnimatorController[] goldControllers;
    [SerializeField] private RuntimeAnimatorController[] blackControllers;

    private Sprite[] availableSkins;
    private Sprite[] unavailableSkins;
    
    [SerializeField] private Sprite botImage;
    /// <summary>
    /// Init indexes this by playerIndex, so a bot's playerIndex must be 0 to 7.
    /// </summary>
    private Color32[] botColors = new Color32[]{
		new Color32(000, 000, 000, 255), // 0, Black
		new Color32(161, 066, 240, 255), // 1, Purple
		new Color32(010, 115, 001, 255), // 2, Green
        new Color32(077, 106, 234, 255), // 3, Blue
        new Color32(026, 051, 175, 255), // 4, Navy
        new Color32(184, 077, 032, 255), // 5, Orange
        new Color32(164, 042, 046, 255), // 6, Red
        new Color32(101, 027, 008, 255), // 7, Maroon
	};
    /// <summary>
    /// Set true by the bot branch of Init or by the avatar fetch callback. While it is false,
    /// Update calls LoadProfileAvatar every frame.
    /// </summary>
    private bool avatarLoaded;

    public Player      player
    {
        get { return _player;  }
    }

    private GameManager gameManager;
    private AvatarManager avatarManager;
    private Team.Color teamColor;
    private bool       animPlayed;
    /// <summary>
    /// Unscaled seconds added up by CheckLastInput since the player was last seen ready.
    /// </summary>
    private float      timeSincelastInput;
    private Rewired.Player inputPlayer;
    private Player     _player;
    [SerializeField] private Sprite botSprite;
    private int        entitySkin;

    /// <summary>
    /// Must run before UpdateSelection, Update or the click handlers, because they read player,
    /// gameManager, avatarManager and inputPlayer.
    /// </summary>
    public void Init(GameState gameState, Player player, bool isLocalPlayer, AvatarManager avatarManager)
    {
        gameManager = GameManager.GMInstance;
        this.avatarManager = avatarManager;
        teamColor = player.team;
        _player = player;
        avatarLoaded = false;
        localPlayer = isLocalPlayer;
        isSelected = false;

        // Local players bind their Rewired player, so the controller icon can follow the last
        // active device. Remote slots hide the controller and leave inputPlayer null.
        if (isLocalPlayer)
        {
            InputManager.PlayerMap inputPlayerMap = GameManager.GMInstance.inputManager.PlayerByInputId(player.inputID);
            inputPlayer = inputPlayerMap.player;
            controller.GetComponent<ControllerUI>().SetPlayer(inputPlayerMap.rewiredPlayerId);
        }
        else
        {
            controller.gameObject.SetActive(false);
        }

        // Bots get the bot image and a background tint by index, and are marked loaded so Update
        // never fetches an avatar for them.
        if (player.aiControlled)
        {
            playerImage.sprite = botImage;
            botBG.color = botColors[player.playerIndex];
            avatarLoaded = true;
            hexAnimator.SetBool("HasProfile", true);
        }
        else if(playerImage != null && playerImage.sprite != null)
        {
            LoadProfileAvatar();
        }
        
        nameText.SetText(player.displayNickname);

        SetActiveState(player, isLocalPlayer);
        LoadSkinSprites();
        SetSkin(gameState, player);
        SetColor(player);

        // Restarts the current state on layer 0 at a random normalized time between 0 and 1, which
        // offsets each slot's loop from its neighbours.
        var animatorStateInfo = skinAnimator.GetCurrentAnimatorStateInfo(0);
        skinAnimator.Play(animatorStateInfo.fullPathHash, -1, UnityEngine.Random.Range(0f, 1f));

        UpdateLeagueIcon(player);
        animPlayed = false;
    }

    private void LoadProfileAvatar()
    {
        // The hex's HasProfile flag is first set from the current sprite. A fetch starts only if
        // the profile is cached and no fetch for it is already running, so repeated calls from
        // Update do not stack requests.
        CheckHasImage();
        Profile profile = gameManager.profileCache.GetProfileFromCache(player.externalPlayerId);
        if (profile != null && !avatarManager.AvatarFetchInProgress(profile))
        {
            avatarManager.GetAvatar(profile, playerImage, () => {
                avatarLoaded = true;
                CheckHasImage();
            });
        }
    }

    private void UpdateLeagueIcon(Player player)
    {
        // Bots always get botSprite. For humans the icon is filled once: after leagueImage has a
        // sprite this branch is skipped. A null league sprite hides the image and leaves the
        // branch open for the next call.
        if (player.aiControlled)
        {
            leagueImage.sprite = botSprite;
        }
        else if (leagueImage.sprite == null && player.externalPlayerId != null)
        {
            Profile profile = GameManager.GMInstance.profileCache.GetProfileFromCache(player.externalPlayerId);
            if (profile != null)
            {
                leagueImage.sprite = LeagueSpriteUtility.GetSmallSpriteForLeague(profile.currentLeague);
                leagueImage.gameObject.SetActive(leagueImage.sprite != null);
            }
        }
    }

    /// <summary>
    /// Called with each game state. Passing player.ready to CheckLastInput resets the idle timer on
    /// every call while the player is ready.
    /// </summary>
    public void UpdateSelection(GameState gameState, Player player)
    {
        SetSkin(gameState, player);
        CheckLastInput(player.ready);
        UpdateLeagueIcon(player);
        
        // inputPlayer is set only for local players, so remote slots never change their controller
        // icon here.
        if (inputPlayer != null)
        {
            SetControllerActive(inputPlayer.controllers.GetLastActiveController());
        }
        
        if (!player.aiControlled)
        {
            PlayReadyAnim(player.ready);
        }
    }

    private void PlayReadyAnim(bool ready)
    {
        // isSelected holds the previous ready value, so sounds play only on a change. False to
        // true plays the queen or warrior ready sound; true to false plays the escape sound, and
        // only for a local human.
        if(ready && isSelected == false)
        {
            // sound
            if(player.aiControlled == false)
            {
                if (player.IsQueen) {
                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.readyQueen));
                } else {
                    SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.readyWarrior));
                }
            }

            isSelected = true;
        }
        else if(!ready && isSelected == true)
        {
            // deselected
            if(player.aiControlled == false && localPlayer == true)
            {
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.simpleNotifyEscape));
            }
            isSelected = false;
        }

        animPlayed = true;

        // The skin animator follows only while the first clip on the animator's layer 0 is not
        // Intro. Indexing [0] needs at least one clip to be playing on that layer.
        animator.SetBool("Selected", ready);
        if (animator.GetCurrentAnimatorClipInfo(0)[0].clip.name != "Intro")
            skinAnimator.SetBool("Selected", ready);
    }

    public void ClickLeft()
    {
        // Nothing changes locally. The new skin shows up only when a later game state carries a
        // different player.entitySkin into UpdateSelection.
        MatchManager.Instance.matchGameMode.ProcessLocalCommand(
            MatchManager.Instance, MatchManager.LocalCommand.SelectLeft, player.actorNr, player.inputID);
    }

    public void ClickRight()
    {
        MatchManager.Instance.matchGameMode.ProcessLocalCommand(
            MatchManager.Instance, MatchManager.LocalCommand.SelectRight, player.actorNr, player.inputID);
    }



    private void SetActiveState(
        Player player, 
        bool isLocalPlayer)
    {

        // Arrows are visible only to local non-queen players.
        if (isLocalPlayer)
        {
            arrowsContainer.gameObject.SetActive(! player.IsQueen);
        }
        else 
        {
            arrowsContainer.gameObject.SetActive(false);
        }
    }

    private void SetControllerActive(Rewired.Controller rewiredController)
    {
        if (rewiredController != null)
        {
            // Keyboard or mouse hides the controller icon and a joystick shows it. A null
            // controller or any other type leaves the icon as it is.
            switch (rewiredController.type)
            {
                case ControllerType.Keyboard:
                case ControllerType.Mouse:
                    controller.gameObject.SetActive(false);
                    break;
                case ControllerType.Joystick:
                    controller.gameObject.SetActive(true);
                    break;
            }
        }
    }

    private void SetColor(Player player)
    {

        Sprite pillar;
        Sprite arrow;
        Sprite spotlight;
        // teamColor Red means gold art and any other team uses blue art. Queens and runners get
        // different pillars, but the arrow and spotlight depend on team only.
        if (teamColor == Team.Red)
        {
            if (player.IsQueen)
                pillar = goldQueenPillarSprite;
            else
                pillar = goldRunnerPillarSprite;
            arrow      = goldArrow;
            spotlight  = goldSpotlight;
        }
        else
        {
            if (player.IsQueen)
                pillar = blueQueenPillarSprite;
            else
                pillar = blueRunnerPillarSprite;
            arrow      = blueArrow;
            spotlight  = blueSpotlight;
        }
        this.pillar.sprite    = pillar;
        this.spotlight.sprite = spotlight;
        // The arrows are found by child name, so arrowsContainer needs children named RightArrow
        // and LeftArrow that carry Image components.
        arrowsContainer.transform.Find("RightArrow").GetComponent<Image>().sprite = arrow;
        arrowsContainer.transform.Find("LeftArrow").GetComponent<Image>().sprite = arrow;
    }

    private void LoadSkinSprites()
    {
        // Red loads the gold set and anything else loads the blue set. The indices do not follow
        // load order: 0 Queen, 1 Stripe, 2 Skulls, 3 Bando, 4 Checker.
        string color = teamColor == Team.Red ? "Gold" : "Blue";
        availableSkins = new Sprite[5];
        string spriteName = "CharacterSelect_" + color + "_Queen_Enlarged";
        availableSkins[0] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        spriteName = "CharacterSelect_" + color + "_Bando_Enlarged";
        availableSkins[3] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        spriteName = "CharacterSelect_" + color + "_Skulls_Enlarged";
        availableSkins[2] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        spriteName = "CharacterSelect_" + color + "_Stripe_Enlarged";
        availableSkins[1] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        
        spriteName = "CharacterSelect_" + color + "_Checker_Enlarged";
        availableSkins[4] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");

        unavailableSkins = new Sprite[5];

        // The grey set uses the same indices as the coloured one, so the same skin number selects
        // either version.
        color = "Grey";
        spriteName = "CharacterSelect_" + color + "_Queen_Enlarged";
        unavailableSkins[0] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        spriteName = "CharacterSelect_" + color + "_Bando_Enlarged";
        unavailableSkins[3] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        spriteName = "CharacterSelect_" + color + "_Skulls_Enlarged";
        unavailableSkins[2] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        spriteName = "CharacterSelect_" + color + "_Stripe_Enlarged";
        unavailableSkins[1] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
        
        spriteName = "CharacterSelect_" + color + "_Checker_Enlarged";
        unavailableSkins[4] = gameManager.assetSystem.LoadAsset<Sprite>(spriteName, "Assets/Sprites/UI/PlayerSprites/" + spriteName + ".png");
    }

    private void SetSkin(GameState gameState, Player player)
    {
        // The controller is swapped only when the game state allows the skin; otherwise the
        // previous one stays. entitySkin, cast to int, indexes the controller array and must be
        // within its length.
        if (gameState.SkinAvailableForPlayer(player, player.entitySkin))
        {
            // Here the gold team is Team.Color.Red, the same team as the Team.Red check used for
            // sprites.
            RuntimeAnimatorController[] controllers = (teamColor == Team.Color.Red) ? goldControllers : blueControllers;
            skinAnimator.runtimeAnimatorController = controllers[(int)player.entitySkin];
        }
    }

    private void Update()
    {
        // During a scene load, this forces the selected pose every frame and skips avatar retries.
        // The ready sound still plays only on the first change to ready.
        if(GameManager.GMInstance.loadingScene)
        {
            PlayReadyAnim(true);
            return;
        }

        if (!avatarLoaded) {
            LoadProfileAvatar();
        }
    }

    /// <summary>
    /// The timer is counted per call, not per frame. For example, after calls with no ready input
    /// push it past 10 seconds, the next call resets it to 0 and fires Idle without adding that
    /// call's delta.
    /// </summary>
    public void CheckLastInput(bool input)
    {
        if (input)
            timeSincelastInput = 0.0f;

        if(timeSincelastInput > 10.0f)
        {
            timeSincelastInput = 0.0f;
            animator.SetTrigger("Idle");
            return;
        }

        timeSincelastInput += Time.unscaledDeltaTime;
    }

    public void CheckHasImage()
    {
        // HasProfile follows whether playerImage has a sprite. Nothing happens if hexAnimator is
        // unset.
        if(hexAnimator != null)
            hexAnimator.SetBool("HasProfile", playerImage.sprite != null);
    }
}
