using UnityEngine;

/// <summary>
/// Offered when a ranked game this player left is still running: reconnect goes back into ranked
/// matchmaking, which returns the player to that game.
/// </summary>
public class ReconnectAlert : MonoBehaviour
{
    [SerializeField]
    private AlertUI alertUI;

    private UIManager uiManager;

    public void Init(UIManager uiManager)
    {
        this.uiManager = uiManager;
        alertUI.Init();
        uiManager.ShowOverlay(gameObject);
        alertUI.FindFirstSelectable();
    }

    public void Reconnect()
    {
        uiManager.CloseOverlay(false);
        uiManager.StartRankedMatch();
    }

    public void Dismiss()
    {
        uiManager.CloseOverlay(false);
    }
}
