/*
 * Holds server match stats and the player's display name, copied in on each UpdateStats call, and
 * builds a half-transparent black GUI style for showing them. Start has to run first, because it
 * creates the style's background texture and the string builder. The name is looked up once and
 * then kept.
 */
using System.Text;
using UnityEngine;
using GameLogic;

public class ServerTimeDisplay : MonoBehaviour
{
    private Texture2D backgroundTexture;
    private GUIStyle style = new GUIStyle();
    private int totalMatchCount;
    private uint serverSimTick;
    private float serverTime;
    private int actorNr;
    private bool isSpectator;
    private float textWidth;
    private string playerName;
    private StringBuilder stringBuilder;


    void Start()
    {
        style.normal.textColor = Color.white;
        // A 1x1 texture with alpha 0.5, used as the style background, stretches into a
        // half-transparent black box.
        backgroundTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        backgroundTexture.SetPixel(0, 0, new Color(0.0f, 0.0f, 0.0f, 0.5f));
        style.normal.background = backgroundTexture;
        stringBuilder = new StringBuilder();
    }

    public void UpdateStats(Game game, int actorNr, bool isSpectator)
    {
        totalMatchCount = game.gameState.totalMatchCount;
        serverSimTick   = game.GetServerActor().simTick;
        serverTime      = game.gameState.serverTime;
        this.actorNr    = actorNr;
        this.isSpectator = isSpectator;
        // The lookup runs only while the name is null. The fallback string is not null, so a
        // failed lookup is never retried.
        if (playerName == null)
        {
            playerName = GetCurrentPlayerName(game, actorNr);
        }
    }

    public string GetCurrentPlayerName(Game game, int actorNr)
    {
        // Returns the nickname of the first player whose actorNr matches.
        foreach (Player currentPlayer in game.gameState.players)
        {
            if (currentPlayer.actorNr == actorNr)
            {
                return currentPlayer.displayNickname;
            }
        }
        return "no player found";
    }

    private float deltaTime = 0.0f;

    void Update()
    {
        // Keeps only the last frame's unscaled delta, so Time.timeScale does not affect it.
        deltaTime = Time.unscaledDeltaTime;
    }

    private void OnGUI()
    {
    }
}
