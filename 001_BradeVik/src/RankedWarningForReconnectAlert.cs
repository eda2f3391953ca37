using GameLogic;
using UnityEngine;

/// <summary>
/// Shown in a ranked match while one team has no players left, naming that team, until a player
/// reconnects to it. MatchManager hides it again.
/// </summary>
public class RankedWarningForReconnectAlert : MonoBehaviour
{
    [SerializeField]
    private DropShadowText bodyText;

    public void Show(Team.Color emptyTeam)
    {
        string team = emptyTeam == Team.Color.Red ? "Gold" : "Blue";
        bodyText.SetText("Waiting for the " + team + " team to reconnect");
        gameObject.SetActive(true);
    }
}
