/*
 * Keeps the six small league sprites in static fields, loads them through the game manager's asset
 * system, and maps a league type to one of them. LoadSprites has to run before
 * GetSmallSpriteForLeague, because the fields stay null until it does.
 */
using UnityEngine;
using GameLogic;

namespace BradeVik.KillerQueenX.Utility
{
	public static class LeagueSpriteUtility
	{
		/// <summary>
		/// These fields are shared by the whole program, and each stays null until LoadSprites sets
		/// it.
		/// </summary>
		public static Sprite botSmallSprite;
		public static Sprite bronzeSmallSprite;
		public static Sprite silverSmallSprite;
		public static Sprite goldSmallSprite;
		public static Sprite platinumSmallSprite;
		public static Sprite obsidianSmallSprite;

		public static void LoadSprites()
		{
			var assetSystem = GameManager.GMInstance.assetSystem;
			// Each asset path is this folder plus the sprite's name and ".png", e.g.
			// "Assets/Sprites/UI/League Symbols/Small/League_Gold_Small.png".
			string spriteBasePath = "Assets/Sprites/UI/League Symbols/Small/";

			// Only the bronze field is checked. While it is null, all six sprites are loaded
			// again; once it is set, later calls load nothing.
			if( bronzeSmallSprite == null )
			{
				botSmallSprite = assetSystem.LoadAsset<Sprite>( "League_Bot_Small", spriteBasePath + "League_Bot_Small.png" );
				bronzeSmallSprite = assetSystem.LoadAsset<Sprite>( "League_Bronze_Small", spriteBasePath + "League_Bronze_Small.png" );
				silverSmallSprite =  assetSystem.LoadAsset<Sprite>( "League_Silver_Small", spriteBasePath + "League_Silver_Small.png" );
				goldSmallSprite = assetSystem.LoadAsset<Sprite>( "League_Gold_Small", spriteBasePath + "League_Gold_Small.png" );
				platinumSmallSprite = assetSystem.LoadAsset<Sprite>( "League_Platinum_Small", spriteBasePath + "League_Platinum_Small.png" );
				obsidianSmallSprite = assetSystem.LoadAsset<Sprite>( "League_Obsidian_Small", spriteBasePath + "League_Obsidian_Small.png" );
			}
		}

		/// <summary>
		/// Returns null for Placement and before LoadSprites has run; any league value not listed here
		/// falls through to the bot sprite.
		/// </summary>
		public static Sprite GetSmallSpriteForLeague( League.Type league )
		{
			Sprite spriteForLeague = null;
			switch( league )
			{
				case League.Type.Placement:
					break;
				case League.Type.Bronze:
					spriteForLeague = bronzeSmallSprite;
					break;
				case League.Type.Silver:
					spriteForLeague = silverSmallSprite;
					break;
				case League.Type.Gold:
					spriteForLeague = goldSmallSprite;
					break;
				case League.Type.Platinum:
					spriteForLeague = platinumSmallSprite;
					break;
				case League.Type.Obsidian:
					spriteForLeague = obsidianSmallSprite;
					break;
				default:
					spriteForLeague = botSmallSprite;
					break;
			}

			return spriteForLeague;
		}
	}
}
