using UnityEngine;

/// <summary>
/// The marker on a snail, gate or base that flashes when a teammate asks for help there.
/// </summary>
public class Alert : MonoBehaviour
{
    [SerializeField]
    private Animator animator;

    public void PlayAlert()
    {
        animator.SetTrigger("Alert");
    }
}
