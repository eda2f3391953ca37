/*
 * Runs the end-of-match screen. Init must run first to cache the Animator and hide the object.
 * Populate copies the winner, win condition, points and snapshot kind out of the GameState and
 * sets the texts, score hexes and background. Show then activates the screen, triggers Intro and
 * spawns the snapshot prefab for that ending. CheckToEnd is polled to time a four-second cue, and
 * CaptureImage grabs the rendered screen for the next-level screen, firing Outro for a Hat Trick
 * ending.
 */
using DG.Tweening;
using GameLogic;
using UnityEngine;
using UnityEngine.UI;
using BradeVik.KillerQueenX;
using TMPro;
using System.Collections;
using ColorUtility = BradeVik.KillerQueenX.ColorUtility;

public class MatchScoreUI : MonoBehaviour
{
    /// <summary>
    /// Inspector slots for the prefabs that LoadSnapshot chooses from by ending kind.
    /// </summary>
    [System.Serializable]
    public class SnapshotPrefabs
    {
        public GameObject defaultHex;
        public GameObject thatsAmore;
        public GameObject familyPortrait;
        public GameObject nonStopSnail;
        public GameObject hesOnFire;
        public GameObject headShot;
        public GameObject hatTrick;
    }

    [SerializeField]
    SnapshotPrefabs snapShotPrefabs = new SnapshotPrefabs();

    public GameObject mask;
    public UnityEngine.UI.Image screenshotForeground;

    [SerializeField]
    private DropShadowText victoryText;
    [SerializeField]
    private DropShadowText winnerText;

    [SerializeField]
    private Transform goldScore;
    [SerializeField]
    private Transform blueScore;
    [SerializeField]
    private GameObject hexContainer;

    private CanvasRenderer lastScoreCR;

    private Team winningTeam;
    private GameState.WinCondition winCondition;
    private int goldTeamPoints;
    private int blueTeamPoints;
    /// <summary>
    /// Gold plus blue match points; CaptureImage passes it minus one, e.g. 2 and 1 points give 3
    /// and pass 2.
    /// </summary>
    private int totalPoints;
    private float timeLoaded;

    private float winnerTextSoundYTrigger;
    private bool playedWinnerTextSound;

    private GameState.EndGameSnapshot snapshot;
    private ISnapshot snapshotGO;
    private Animator animator;

    [SerializeField]
    private Image background;

    [SerializeField]
    private DefaultSnapshot baseSnapshot;
    private bool playOutro;

    private AudioEvent victorySound;

    /// <summary>
    /// Used only for a non-black winner: Red shows gold, any other colour shows blue.
    /// </summary>
    private Color mainColor
    {
        get
        {
            if (winningTeam.color == Team.Red)
            {
                return ColorUtility.gold;
            }
            return ColorUtility.blue;
        }
    }

    private Color outlineColor
    {
        get
        {
            // A black team's outline comes before any colour check.
            if ( winningTeam.blackTeam )            {
                return ColorUtility.blackTeamOutline;
            }
            if (winningTeam.color == Team.Red)
            {
                return ColorUtility.goldOutline;
            }
            return ColorUtility.blueOutline;
        }
    }

    bool fadingOut = false;

    public bool CheckToEnd()
    {
        bool retVal = false;
        // Unscaled time keeps the countdown running when timeScale is zero.
        timeLoaded += Time.unscaledDeltaTime;
       
        // Returns true only on the call that crosses four seconds; fadingOut then keeps every
        // later call false.
        if (!fadingOut && timeLoaded >= 4f)
        {
            fadingOut = true;
            retVal = fadingOut;
            DropText();
        }
        return retVal;
    }

    private void DropText()
    {
        SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.endGameTextDrop));
    }

    public void Init()
    {
        timeLoaded = 0;
        animator = GetComponent<Animator>();
        // Starts hidden; Show activates it again.
        gameObject.SetActive(false);
    }

    public void Populate(GameState gameState)
    {
        // The ending's team is turned into an index into gameState.teams.
        winningTeam = gameState.teams[gameState.matchState.endGameState.team.Index()];
        winCondition = gameState.matchState.endGameState.winCondition;
        // The red team's points are shown in the gold row.
        goldTeamPoints = gameState.redTeam.matchPoints;
        blueTeamPoints = gameState.blueTeam.matchPoints;

        totalPoints = goldTeamPoints + blueTeamPoints;

        // When the blue team is black, the blue row is hidden, blueScore is re-pointed at the
        // BlackScore child, and the black base sprite replaces the shared Background image. The
        // later SetActive(true) then turns on whichever row blueScore now names.
        if( gameState.blueTeam.blackTeam )
        {
            blueScore.gameObject.SetActive(false);
            blueScore = transform.Find("Top/BlueScore/BlackScore");
            transform.Find("Top/BlueScore/Background").GetComponent<Image>().sprite = GameManager.GMInstance.assetSystem.LoadAsset<Sprite>("Score_Black_Base_NextLevel", "Assets/Sprites/UI/NextLevel/Score/Score_Black_Base_NextLevel.png");
        }

        Level level = Level.GetLevelById(GameManager.GMInstance.levelId);
        BackgroundColorData colorData = null;

        Sprite backgroundSprite = LevelUtility.GetColoredBackgroundImage( winningTeam, level, out colorData );

        // colorData is applied only when a sprite came back, because LevelUtility returns null for
        // a level without an image name.
        if (backgroundSprite != null)
        {
            background.sprite = backgroundSprite;

            colorData.PushValues(background);
        }

        blueScore.gameObject.SetActive(true);
  
        victoryText.SetText( VictoryText() );

        // Only a Hat Trick ending plays the outro after the capture, and it hides both score rows.
        playOutro = gameState.matchState.endGameState.endGameSnapshot == GameState.EndGameSnapshot.HatTrick;

        if ( playOutro )
        {
            goldScore.parent.gameObject.SetActive(false);
            blueScore.parent.gameObject.SetActive(false);
        }
        else
        {
            // The score rows are filled only when no outro will play.
            SetScore(Team.Red);
            SetScore(Team.Blue);
        }

        SetWinnerText();

        // Stored last; Show reads it to choose the prefab.
        snapshot = gameState.matchState.endGameState.endGameSnapshot;

    }

    public void Show()
    {
        gameObject.SetActive(true);
        animator.SetTrigger("Intro");
        // The ending-specific prefab is spawned before the base snapshot runs its own Intro with
        // the same ending and winner.
        LoadSnapshot();
        baseSnapshot.Intro(snapshot, winningTeam);
    }

    private void LoadSnapshot()
    {
        GameObject newSnapshot = null;

        switch (snapshot)
        {
            // A plain ending has no prefab: the hex sound plays, the base snapshot's FadeOut is
            // cleared, and the method returns before instantiating anything.
            case GameState.EndGameSnapshot.None:
                GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_hex);
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_hex));
                baseSnapshot.GetComponent<Animator>().SetBool("FadeOut", false);
                return;
            case GameState.EndGameSnapshot.ThatsAmore:
                newSnapshot = snapShotPrefabs.thatsAmore;
                GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_amore);
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_amore));
                break;
            case GameState.EndGameSnapshot.FamilyPortrait:
            // Both family endings share the familyPortrait prefab and the reunion sound.
            case GameState.EndGameSnapshot.FamilyReunion:
                newSnapshot = snapShotPrefabs.familyPortrait;
                GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_reunion);
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_reunion));
                break;
            case GameState.EndGameSnapshot.HesOnFire:
                newSnapshot = snapShotPrefabs.hesOnFire;
                GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_onFire);
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_onFire));
                break;
            case GameState.EndGameSnapshot.NonStopSnail:
                newSnapshot = snapShotPrefabs.nonStopSnail;
                GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_nonStopSnail);
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_nonStopSnail));
                break;
            case GameState.EndGameSnapshot.HatTrick:
                newSnapshot = snapShotPrefabs.hatTrick;
                GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_hatTrick);
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_hatTrick));
                break;
            case GameState.EndGameSnapshot.HeadShot:
                newSnapshot = snapShotPrefabs.headShot;
                GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_headShot);
                SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.roundOverSpecial_headShot));
                break;
        }


        // The prefab is parented under hexContainer and driven through its ISnapshot component.
        snapshotGO = GameObject.Instantiate(newSnapshot, hexContainer.transform).GetComponent<ISnapshot>();

        snapshotGO.Intro(snapshot, winningTeam);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void CaptureImage()
    {
        StartCoroutine(CaptureImageIEnumerator());
    }

    public IEnumerator CaptureImageIEnumerator()
    {
        // ReadPixels reads the current render target, so waiting for the end of the frame gives a
        // fully rendered image.
        yield return new WaitForEndOfFrame();

        Camera camera = Camera.main;

        Vector2 pixelRect = camera.pixelRect.size;
        // The viewport origin maps to the camera's bottom-left pixel, so the read rectangle
        // matches the camera's pixelRect; e.g. a full-screen 1920x1080 camera reads (0, 0, 1920,
        // 1080).
        Vector3 screenPoint = camera.ViewportToScreenPoint(Vector3.zero);

        // RGB24 without mipmaps, so no alpha is captured.
        Texture2D image = new Texture2D((int)pixelRect.x, (int)pixelRect.y, TextureFormat.RGB24, false);
        
        image.ReadPixels(new Rect(screenPoint.x, screenPoint.y, pixelRect.x, pixelRect.y), 0, 0);
        // Apply uploads the read pixels so the sprite shows them.
        image.Apply();

        
        // The sprite covers the whole texture, with its pivot at the centre.
        Sprite captureSprite = Sprite.Create(image, new Rect(0, 0, image.width, image.height), new Vector2(0.5f, 0.5f));

        screenshotForeground.sprite = captureSprite;



        GameManager.GMInstance.AddPostMatchCaptureToNextLevel(captureSprite, totalPoints - 1);
        
        if ( playOutro )
        {
            animator.SetTrigger("Outro");
        }
    }

    public void FlashEnd()
    {
        SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.endGameShowScore));
    }

    private void SetScore(Team.Color team)
    {
        Transform scoreHexes;
        int teamPoints;

        if (team == Team.Red)
        {
            scoreHexes = goldScore;
            teamPoints = goldTeamPoints;
        }
        else
        {
            scoreHexes = blueScore;
            teamPoints = blueTeamPoints;
        }

        // Enables the first teamPoints child images, e.g. 2 points enable children 0 and 1. The
        // row must have at least that many children, or GetChild throws.
        for (int i = 0; i < teamPoints; i++)
        {
            Transform child = scoreHexes.GetChild(i);

            child.GetComponent<UnityEngine.UI.Image>().enabled = true;
        }
    }

    private void SetWinnerText()
    {
        winnerText.SetText( WinnerText() );

        if(winningTeam.blackTeam )
        {
            // The black team's colour comes from a vertex gradient on the "Top" text. The base
            // colour is white so it does not tint the gradient.
            TextMeshProUGUI t = winnerText.transform.Find("Top").GetComponent<TextMeshProUGUI>();
            
            t.color = Color.white;
            t.colorGradient = ColorUtility.blackTeamGradient;
            t.enableVertexGradient = true;
        }
        else
        {
            winnerText.SetTopColor(mainColor);
        }

        // The shadow takes outlineColor for every winner, black team included.
        winnerText.SetShadowColor(outlineColor);
    }

    public void PlayWinnerTextSFX()
    {
        SoundManager.PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.endGameTextLand));
    }

    private string VictoryText()
    {
        string text;

        switch (winCondition)
        {
            case GameState.WinCondition.Economy:
                text = "Economic Victory";
                break;
            case GameState.WinCondition.Military:
                text = "Military Victory";
                break;
            case GameState.WinCondition.Snail:
                text = "Snail Victory";
                break;
            // Any other win condition gets no victory text.
            default:
                text = "";
                break;
        }

        return text;
    }

    private string WinnerText()
    {
        string text;

        // Same order as outlineColor: black first, then Red as gold, and anything else as blue.
        if ( winningTeam.blackTeam )
        {
            text = "Black wins";
        }
        else if (winningTeam.color == Team.Red)
        {
            text = "Gold wins";
        }
        else
        {
            text = "Blue wins";
        }

        return text;
    }
}
