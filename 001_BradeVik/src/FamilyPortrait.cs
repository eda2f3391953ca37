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

        // Only the FamilyPortrait snapshot is labelled Family Portrait; every other snapshot
        // gets Family Reunion.
        if (snapshot == GameState.EndGameSnapshot.FamilyPortrait)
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
