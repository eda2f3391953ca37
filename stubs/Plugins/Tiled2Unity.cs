// Stand-in for the Tiled2Unity importer's runtime (outside code): the base components of what it
// imports from a Tiled map. Nothing reads them; the client's TileObject and TileLayer derive from them.
using UnityEngine;

namespace Tiled2Unity
{
	public class TmxObject : MonoBehaviour
	{
	}

	public class Layer : MonoBehaviour
	{
	}
}
