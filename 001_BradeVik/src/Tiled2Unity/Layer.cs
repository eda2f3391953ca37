using UnityEngine;

namespace Tiled2Unity
{
    /// <summary>
    /// Stand-in for the Tiled2Unity importer's base component of a layer imported from a Tiled map
    /// (outside code). Nothing reads it; TileLayer derives from it.
    /// </summary>
    public class Layer : MonoBehaviour
    {
    }
}
