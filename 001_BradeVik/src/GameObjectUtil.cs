using System;
using UnityEngine;

public static class GameObjectUtil
{
    /// <summary>
    /// Calls childHandler for each child of gameObject, and with recursive for their children in
    /// turn, depth first.
    /// </summary>
    public static void IterateChildren(GameObject gameObject, Action<GameObject> childHandler, bool recursive)
    {
        foreach (Transform child in gameObject.transform)
        {
            childHandler(child.gameObject);
            if (recursive)
            {
                IterateChildren(child.gameObject, childHandler, true);
            }
        }
    }
}
