using UnityEngine;

/// <summary>
/// The pause menu's warning before leaving a ranked match.
/// </summary>
public class RankedMatchQuitAlert : MonoBehaviour
{
    [SerializeField]
    private Animator animator;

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
}
