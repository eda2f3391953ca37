/*
 * Maps an animation state ID to its clip Config; looking up an ID with no entry throws.
 */
using System.Collections.Generic;

namespace GameLogic.Animation
{
	public class ConfigMap : Dictionary<int, Config>
	{

	}
}
