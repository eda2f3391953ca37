using UnityEngine;

/// <summary>
/// The pause menu while spectating a recorded match. MatchManager shows and hides it with the
/// client's paused state.
/// </summary>
public class Spectate_PauseMenu : MonoBehaviour
{
    void Awake()
    {
        gameObject.SetActive(false);
    }

    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
