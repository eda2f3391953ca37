/*
 * Helpers for composing Unity coroutines. Chain runs enumerators one after another on a
 * MonoBehaviour, and the other two wrap a plain action as a step, either delayed or immediate.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class CoroutineUtility
{
    #region PUBLIC_METHODS
    public static void Chain(this MonoBehaviour monoBehavior, params IEnumerator[] actions)
    {
        monoBehavior.StartCoroutine(DoActions(actions));
    }

    public static IEnumerator DelayForSeconds(float delay, System.Action action)
    {
        yield return new WaitForSeconds(delay);
        action();
    }

    public static IEnumerator Do(System.Action action)
    {
        action();
        // The action runs before the yield, so it fires in the frame the step starts.
        yield return 0;
    }
    #endregion

    #region PRIVATE_METHODS
    private static IEnumerator DoActions(IEnumerator[] actions)
    {
        for (int i = 0; i < actions.Length; i++)
        {
            // Yielding a nested IEnumerator makes Unity finish it before the next step.
            yield return actions[i];
        }
    }
    #endregion
}
