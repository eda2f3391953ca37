/*
 * Starts each pulse animator's current layer-0 state at a random normalized time between 0 and 1,
 * so the pulses play out of step.
 */
using UnityEngine;
using GameLogic;
using BradeVik.KillerQueenX;
using UnityEngine.UI;

public class MapBackground : MonoBehaviour
{
    [SerializeField]
    Animator[] pulseAnimators;
    
    private void Start()
    {
        for(int i = 0; i < pulseAnimators.Length; i++) {
            AnimatorStateInfo stateInfo = pulseAnimators[i].GetCurrentAnimatorStateInfo(0);
            pulseAnimators[i].Play(stateInfo.fullPathHash, -1, Random.Range(0f,1f));
        }
    }
}
