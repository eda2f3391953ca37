/*
 * Shows the loading-screen background between games, driven by static fields that other code sets
 * before the scene loads. Awake picks one of three displays. With no overlay requested, it uses
 * the pod palette. If a hex sprite exists for currentGameInMatch, it shows that sprite. Otherwise
 * it shows the level background for loadingImageOverlay, tinted Blue after a tutorial and Purple
 * otherwise. Update then fires the Outro animation once GameManager allows it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GameLogic;
using BradeVik.KillerQueenX;
using ColorUtility = BradeVik.KillerQueenX.ColorUtility;

public class LoadingOverlay : MonoBehaviour
{
    /// <summary>
    /// Sentinel meaning no level is chosen; any other value of loadingImageOverlay is used as a
    /// level id.
    /// </summary>
    static int InvalidLoadingImageOverlay = -1;
    public static int loadingImageOverlay = InvalidLoadingImageOverlay;
    public static bool showLoadingImageOverlay;
    public static bool fromTutorial = false;
    public static int currentGameInMatch;

    public static bool ValidLoadingImageOverlay()
    {
        return loadingImageOverlay != InvalidLoadingImageOverlay;
    }

    public static void ClearLoadingImageOverlay()
    {
        loadingImageOverlay = InvalidLoadingImageOverlay;
    }

    public static Sprite GetUncoloredLoadingImageOverlay(int levelId, out Level level)
    {
        level = Level.GetLevelById(levelId);

        return LevelUtility.LoadLevelSprite(level.levelImageName);
    }

    public static Sprite GetNextLevelHexSprite()
    {
        Sprite retVal = null;

        Sprite[] nextLevelSprites = GameManager.GMInstance.nextLevelSprites;

        // Out-of-range indices, negatives included, yield null, which sends Awake to the
        // level-background branch.
        if( currentGameInMatch >= 0 && currentGameInMatch < nextLevelSprites.Length )
        {
            retVal = nextLevelSprites[ currentGameInMatch ];
        }

        return retVal;
    }

    public static Sprite GetLoadingImageOverlay(out BackgroundColorData colorData)
    {
        Level level = Level.GetLevelById(loadingImageOverlay);

        LevelUtility.Color color;
        
        if( fromTutorial )
        {
            color = LevelUtility.Color.Blue;    //We only have one purple level for tutorial following purple levels, so we want this always blue
                                                //Which means we want tutorial following purple to always be blue
        }
        else
        {
            color = LevelUtility.Color.Purple;
        }
        
        return LevelUtility.GetColoredBackgroundImage(color, level, out colorData);
    }

    [UnityEngine.SerializeField]
    private UnityEngine.UI.Image postMatchOverlay;

    [UnityEngine.SerializeField]
    private Image nextLevelBG;

    [SerializeField]
    private Animator animator;

    private bool outroed;

    public void Awake()
    {
        outroed = false;

        if ( !showLoadingImageOverlay )
        {
            postMatchOverlay.gameObject.SetActive(false);
            nextLevelBG.gameObject.SetActive(true);

            // The default display only recolours nextLevelBG with the pod palette, Blue after a
            // tutorial and Purple otherwise, and leaves its sprite unchanged.
            BackgroundColorSet set = ColorUtility.pod;

            (fromTutorial ? set.Blue : set.Purple).PushValues(nextLevelBG);
        }
        else
        {
            Sprite nextLevelSprite = GetNextLevelHexSprite();

            if( nextLevelSprite == null )
            {
                postMatchOverlay.gameObject.SetActive(false);
                nextLevelBG.gameObject.SetActive(true);

                Sprite overlaySprite = GetLoadingImageOverlay(out BackgroundColorData colorData);

                // Without a sprite, the image keeps its current sprite and colours, and colorData
                // is not applied.
                if (overlaySprite != null)
                {
                    nextLevelBG.sprite = overlaySprite;

                    colorData.PushValues(nextLevelBG);
                }
            }
            else
            {
                postMatchOverlay.gameObject.SetActive(true);

                nextLevelBG.gameObject.SetActive(false);

                postMatchOverlay.sprite = nextLevelSprite;
            }
        }

        // Cleared after use so the tutorial colouring applies to this one load only.
        fromTutorial = false;
    }
    
    private void Update()
    {
        if(GameManager.GMInstance.loadingSceneCanOutro && !outroed)
        {
            // outroed makes the trigger fire once, even though loadingSceneCanOutro stays true
            // over later frames.
            outroed = true;
            animator.SetTrigger("Outro");
        }
    }
}
