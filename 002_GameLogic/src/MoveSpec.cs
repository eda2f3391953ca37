using GameLogic.Math;
using Newtonsoft.Json;

namespace GameLogic
{
	/// <summary>
	/// Movement limits and forces of one kind of entity. Each velocity limit is a (min, max) pair;
	/// gravity and the drags are vectors. The brains copy it and change the copy per entity and
	/// frame. It is read from GameConfiguration's moveSpec objects, without the speed boost
	/// limits, which follow from gameConfiguration.speedBoostMultiplier.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public struct MoveSpec
	{
		[JsonProperty] public Vector2 maxAirVelocityH;
		[JsonProperty] public Vector2 maxAirVelocityV;
		[JsonProperty] public Vector2 maxGroundedVelocityH;
		[JsonProperty] public Vector2 maxGroundedVelocityV;
		[JsonProperty] public Vector2 gravity;
		[JsonProperty] public Vector2 groundDrag;
		[JsonProperty] public Vector2 airDrag;

		public Vector2 speedBoostMaxAirVelocityH;
		public Vector2 speedBoostMaxAirVelocityV;
		public Vector2 speedBoostMaxGroundedVelocityH;

		/// <summary>
		/// Takes the configured values; Game.gameConfiguration must already be set.
		/// </summary>
		public void UpdateFromGameConfiguration(MoveSpec config)
		{
			this = config;

			float multiplier = Game.gameConfiguration.speedBoostMultiplier;
			speedBoostMaxAirVelocityH = maxAirVelocityH * multiplier;
			speedBoostMaxAirVelocityV = maxAirVelocityV * multiplier;
			speedBoostMaxGroundedVelocityH = maxGroundedVelocityH * multiplier;
		}
	}
}
