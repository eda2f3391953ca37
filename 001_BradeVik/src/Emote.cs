using GameLogic;
using UnityEngine;

/// <summary>
/// The bubble over a player that shows the alerts and emotes that player sends. Each plays the
/// animation named after the alert or emote.
/// </summary>
public class Emote : MonoBehaviour
{
    [SerializeField]
    private Animator animator;

    public void PlayAlert(NonVerbalCommunication communication)
    {
        animator.SetTrigger(((NonVerbalCommunication.Alert)communication.value).ToString());
    }

    public void PlayEmote(NonVerbalCommunication communication)
    {
        animator.SetTrigger(((NonVerbalCommunication.Emote)communication.value).ToString());
    }
}
