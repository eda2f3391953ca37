/*
 * Fires the animator's Intro trigger at match end, ignoring the snapshot and winning team.
 */
using GameLogic;
using UnityEngine;


public class BasicSnapshot : MonoBehaviour, ISnapshot
{
    [SerializeField] private Animator animator;

    public void Intro(GameState.EndGameSnapshot snapshot, Team winningTeam)
    {
        animator.SetTrigger("Intro");
    }

    public void Outro()
    {

    }
}
