using UnityEngine;

/// <summary>
/// The pause menu while spectating a recorded match: resume, skip to the next match, or quit to
/// the main menu. MatchManager shows and hides it with the client's paused state.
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

    public void ResumeClicked()
    {
        MatchManager.Instance.currentClient.clientState.paused = false;
    }

    public void NextMatchClicked()
    {
        MatchManager.Instance.currentClient.clientState.paused = false;
        SpectateManager.LoadNextMatch();
    }

    public void QuitClicked()
    {
        GameManager.GMInstance.Quit();
    }
}
