using GameLogic;
using BradeVik.KillerQueenX.Utility;
using UnityEngine;


public class FamilyPortrait : MonoBehaviour, ISnapshot
{
    [SerializeField] private Animator animator;
    [SerializeField] private DropShadowText text;


    public void Intro(GameState.EndGameSnapshot snapshot, Team winningTeam)
    {
        animator.SetTrigger("Intro");

        // Only the cooldown victory snapshot is labelled Family Portrait; every other snapshot
        // gets Family Reunion.
        if (snapshot == GameState.EndGameSnapshot.MatchEndCooldownVictory)
        {
            text.SetText("Family Portrait");
        }
        else
        {
            text.SetText("Family Reunion");
        }
    }

    public void Outro()
    {

    }

}
