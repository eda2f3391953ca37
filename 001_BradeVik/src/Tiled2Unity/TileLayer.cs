/*
 * Subclass of Layer that declares no members of its own.
 */
using UnityEngine;

namespace Tiled2Unity
{
    public class TileLayer : Layer
    {

    }
}
