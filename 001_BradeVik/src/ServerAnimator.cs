using System.Collections;
using System.Collections.Generic;
using GameLogic.Animation;
using UnityEngine;

/// <summary>
/// The animator controllers of the animations the server runs, one per animator type, each named
/// after its type. A controller is loaded once and then kept; loading them all before a match
/// keeps the loads out of play.
/// </summary>
public static class ServerAnimator
{
    private static Dictionary<AnimatorType, RuntimeAnimatorController> controllers = new Dictionary<AnimatorType, RuntimeAnimatorController>();

    public static RuntimeAnimatorController AnimatorControllerForAnimatorType(AnimatorType animatorType)
    {
        RuntimeAnimatorController controller;
        if (!controllers.TryGetValue(animatorType, out controller))
        {
            string name = animatorType.ToString();
            controller = GameManager.GMInstance.assetSystem.LoadAsset<RuntimeAnimatorController>(name, "Assets/Animations/" + name + ".controller");
            controllers[animatorType] = controller;
        }
        return controller;
    }

    /// <summary>
    /// Loads one controller a frame.
    /// </summary>
    public static IEnumerator PrefetchAnimatorControllers()
    {
        foreach (AnimatorType animatorType in System.Enum.GetValues(typeof(AnimatorType)))
        {
            if (animatorType != AnimatorType.None)
            {
                AnimatorControllerForAnimatorType(animatorType);
                yield return null;
            }
        }
    }
}
