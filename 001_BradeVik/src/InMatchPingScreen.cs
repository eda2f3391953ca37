/*
 * Starts hidden; Toggle flips visibility and refreshes the text only when showing. UpdateState
 * writes one line per human player that has an actor, as nickname, two spaces, ping and " ms", and
 * skips AI players and players whose actor lookup returns null.
 */
using System.Text;
using GameLogic;
using UnityEngine;

/// <summary>
/// The in-match list of human players with their connection's ping, shown and hidden with the tab
/// button.
/// </summary>
public class InMatchPingScreen : MonoBehaviour
{
    [SerializeField]
    private DropShadowText pingText;

    void Awake()
    {
        gameObject.SetActive(false);
    }

    public void Toggle(GameState gameState)
    {
        gameObject.SetActive(!gameObject.activeSelf);
        // Hiding leaves the old text in place; it is rebuilt on the next show.
        if (gameObject.activeSelf)
        {
            UpdateState(gameState);
        }
    }

    public void UpdateState(GameState gameState)
    {
        StringBuilder text = new StringBuilder();
        // Reads only the first playerCount entries of players.
        for (int i = 0; i < gameState.playerCount; i++)
        {
            GameLogic.Player player = gameState.players[i];
            Actor actor = gameState.GetActor(player.actorNr);
            if (!player.aiControlled && actor != null)
            {
                text.AppendLine(player.displayNickname + "  " + actor.ping + " ms");
            }
        }
        pingText.SetText(text.ToString());
    }
}
