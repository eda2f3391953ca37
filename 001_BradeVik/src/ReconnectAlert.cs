using UnityEngine;

/// <summary>
/// Offered when a ranked game this player left is still running.
/// </summary>
public class ReconnectAlert : MonoBehaviour
{
    [SerializeField]
    private AlertUI alertUI;

    public void Init(UIManager uiManager)
    {
        alertUI.Init();
        uiManager.ShowOverlay(gameObject);
        alertUI.FindFirstSelectable();
    }
}
