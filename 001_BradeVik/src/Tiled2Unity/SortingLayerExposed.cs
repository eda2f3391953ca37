/*
 * Component with no members, so it adds no behaviour of its own.
 */
using UnityEngine;

namespace Tiled2Unity
{
    public class SortingLayerExposed : MonoBehaviour
    {

    }
}
