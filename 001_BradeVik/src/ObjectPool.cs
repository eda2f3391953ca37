using UnityEngine;

/// <summary>
/// Spawns scene objects from prefabs. MatchManager spawns the player visuals through it and removes
/// them with Destroy, so no instance comes back for reuse and each spawn is a new instance.
/// </summary>
public class ObjectPool : MonoBehaviour
{
    public static GameObject Spawn(GameObject prefab)
    {
        return Instantiate(prefab);
    }
}
