/*
 * Holds one animation slot that is serialized with the game state: the animator type that renders
 * it, its state ID, and the time elapsed in that state. An entity holds several slots, indexed by
 * the constants below.
 */
using GameLogic;
using GameLogic.ServerCommands;
using GameLogic.Interfaces;
using GameLogic.Animation;
using GameLogic.Utility;
using Newtonsoft.Json;

namespace GameLogic.Animation
{
	[GameStateSerializerObject]
	public class Data
	{
		/// <summary>
		/// Slot indexes overlap by entity kind: index 1 is the offer-berry, wing or left upgrade
		/// slot, and index 2 is the weapon or right upgrade slot.
		/// </summary>
		public const int MainIndex = 0;
		public const int OfferBerryIndex = 1;

		// Flying entity animation indexes
		public const int WingIndex = 1;

		// Warrior animation indexes
		public const int WeaponIndex = 2;
		public const int LeftUpgradeIndex = 1;
		public const int RightUpgradeIndex = 2;

		[GameStateSerializerField]public int animationState;
		[GameStateSerializerField]public AnimatorType animatorType;
		/// <summary>
		/// Elapsed time is serialized with quantized-float delta encoding.
		/// </summary>
		[GameStateSerializerField(deltaEncodingType = GameStateSerializer.DeltaEncodingType.QuantizedFloat)] public float animationCurrentTime;

		public void Initialize(AnimatorType animatorType = AnimatorType.None, int animationState = -1639184457, float animationCurrentTime = 0)
		{
			this.animatorType = animatorType;
			this.animationState = animationState;
			this.animationCurrentTime = animationCurrentTime;
		}

		public void CopyTo(Data data)
		{
			data.animationState = animationState;
			data.animatorType = animatorType;
			data.animationCurrentTime = animationCurrentTime;
		}
	}
}
