/*
 * Maps a level to its background palette and background sprite. GetBackgroundColorSet picks a
 * palette by the level's image name. GetColoredBackgroundImage returns one of that palette's Gold,
 * Blue or Purple entries through its out parameter and loads the sprite of the same name through
 * LoadLevelSprite. The team overload only turns a team into a Color and forwards the call.
 */
using UnityEngine;

using BradeVik.KillerQueenX;
using ColorUtility = BradeVik.KillerQueenX.ColorUtility;

public class LevelUtility
{
    public enum Color
    {
        Gold,
        Blue,
        Purple
    }

    public static BackgroundColorSet GetBackgroundColorSet(GameLogic.Level level)
    {
        BackgroundColorSet colorSet = null;
        string levelName = null;

        if( level != null )
            levelName = level.levelImageName;

        // A null level leaves levelName null, so it falls to the default case along with every
        // unlisted name, and both get the snailTemple palette.
        switch (levelName)
        {
            case "fortress":
                colorSet = ColorUtility.fortress;
                break;
            case "grass":
                colorSet = ColorUtility.grass;
                break;
            case "pod":
                colorSet = ColorUtility.pod;
                break;
            case "star":
                colorSet = ColorUtility.star;
                break;
            case "tally":
                colorSet = ColorUtility.tally;
                break;
            default:
                colorSet = ColorUtility.snailTemple;
                break;
        }

        return colorSet;
    }   

    public static Sprite GetColoredBackgroundImage(Color color, GameLogic.Level level, out BackgroundColorData colorData )
    {
        
        Sprite retVal = null;
        string levelName = null;

        if( level != null )
            levelName = level.levelImageName;

        BackgroundColorSet colorSet = GetBackgroundColorSet( level );

        // colorData is assigned on every branch, so the out parameter always holds an entry from
        // the chosen palette even when no sprite is loaded.
        if ( color == Color.Purple )
        {
            colorData = colorSet.Purple;

        }
        else if( color == Color.Gold )
        {
            colorData = colorSet.Gold;
        }
        else //Blue
        {
            colorData = colorSet.Blue;
        }

        // The sprite stays null when the level is null or its image name is empty. The callers in
        // this document apply colorData only after checking that the sprite is not null.
        if (!string.IsNullOrEmpty(levelName))
            retVal = LoadLevelSprite(levelName);

        return retVal;
    }

    public static Sprite LoadLevelSprite(string mapName)
    {
        // The name serves as both the asset key and the file stem, e.g. "grass" loads
        // "Assets/Sprites/UI/Background/grass.png" under the key "grass".
        return GameManager.GMInstance.assetSystem.LoadAsset<Sprite>(mapName, "Assets/Sprites/UI/Background/" + mapName + ".png");
    }

    public static Sprite GetColoredBackgroundImage(GameLogic.Team team, GameLogic.Level level, out BackgroundColorData colorData)
    {
        Color color;
        // The black team comes before colour: a black team is Purple whatever its color. Otherwise
        // Red maps to Gold and anything else maps to Blue.
        if ( team.blackTeam )
        {
            color = Color.Purple;
        }
        else
        {
            if (team.color == GameLogic.Team.Red)
            {
                color = Color.Gold;
            }
            else
            {
                color = Color.Blue;
            }
        }

        return GetColoredBackgroundImage(color, level, out colorData);
    }
}
