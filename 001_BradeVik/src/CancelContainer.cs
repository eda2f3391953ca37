using System;
using UnityEngine;

/// <summary>
/// The "hold to cancel" prompt. Its owner reports each frame whether the cancel button is held;
/// once it has been held for holdDuration the prompt raises OnCancelButtonHeld, once per hold.
/// </summary>
public class CancelContainer : MouseControllerSwapContainer
{
    public event Action OnCancelButtonHeld = () => { };

    [SerializeField]
    private Animator animator;
    [SerializeField]
    private float holdDuration = 2f;

    private bool held;
    private bool fired;
    private float heldTime;

    public void Init()
    {
        held = false;
        fired = false;
        heldTime = 0;
    }

    public void PlayAnim(string trigger)
    {
        animator.SetTrigger(trigger);
    }

    public void ToggleHeld(bool held)
    {
        if (!held)
        {
            heldTime = 0;
            fired = false;
        }
        this.held = held;
        animator.SetBool("Held", held);
    }

    void Update()
    {
        if (held && !fired)
        {
            heldTime += Time.unscaledDeltaTime;
            if (heldTime >= holdDuration)
            {
                fired = true;
                OnCancelButtonHeld();
            }
        }
    }
}
