using UnityEngine;

namespace Tiled2Unity
{
    /// <summary>
    /// Stand-in for the Tiled2Unity importer's base component of an object imported from a Tiled
    /// map (outside code). Nothing reads it; TileObject derives from it.
    /// </summary>
    public class TmxObject : MonoBehaviour
    {
    }
}
