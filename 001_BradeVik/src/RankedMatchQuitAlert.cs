using UnityEngine;

/// <summary>
/// The pause menu's warning before leaving a ranked match. Confirming leaves through the pause
/// menu; cancelling closes the warning.
/// </summary>
public class RankedMatchQuitAlert : MonoBehaviour
{
    [SerializeField]
    private Animator animator;
    [SerializeField]
    private PauseMenu pauseMenu;

    public void Show()
    {
        gameObject.SetActive(true);
        animator.SetTrigger("Intro");
    }

    /// <summary>
    /// Clears what is left of the last showing, each time the pause menu opens.
    /// </summary>
    public void ResetTriggers()
    {
        animator.ResetTrigger("Intro");
        gameObject.SetActive(false);
    }

    public void Confirm()
    {
        pauseMenu.ExitMatch();
    }

    public void Cancel()
    {
        gameObject.SetActive(false);
    }
}
