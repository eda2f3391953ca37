/*
 * Shows a name as two TextMeshPro labels, a main one and a shadow copy that share text but take
 * separate colors, next to a small league or bot icon.
 */
using UnityEngine;
using TMPro;
using static GameLogic.League;
using BradeVik.KillerQueenX.Utility;

public class NameTag : MonoBehaviour
{
    public TextMeshPro top;
    public TextMeshPro shadow;
    public SpriteRenderer leagueIconSpriteRenderer;

    /// <summary>
    /// Writes to both labels so the shadow always matches; GetText reads back only the top one.
    /// </summary>
    public void SetText( string text ) {
        top.text = text;
        shadow.text = text;
    }
    
    /// <summary>
    /// Gets the text being displayed by the nametag
    /// </summary>
    /// <returns></returns>
    public string GetText() {
        return top.text;
    }

    public void SetBotIcon() {
        leagueIconSpriteRenderer.sprite = LeagueSpriteUtility.botSmallSprite;
    }

    /// <summary>
    /// Type resolves through the static import of GameLogic.League to its nested Type, not
    /// System.Type.
    /// </summary>
    public void SetIconForLeague( Type league ) {
        leagueIconSpriteRenderer.sprite = LeagueSpriteUtility.GetSmallSpriteForLeague( league );
    }

    public void SetTopColor(Color color) {
        top.color = color;
    }

    public void SetShadowColor(Color color) {
        shadow.color = color;
    }
}
