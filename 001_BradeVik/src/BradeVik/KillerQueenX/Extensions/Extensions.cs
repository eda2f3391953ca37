using UnityEngine;

namespace BradeVik.KillerQueenX.Extensions
{
    public static class Vector2Extensions
    {
        public static Vector2 ToUnityV2(this GameLogic.Math.Vector2 vector)
        {
            return new Vector2(vector.x, vector.y);
        }
    }

    public static class Texture2DExtensions
    {
        /// <summary>
        /// A sprite of the whole texture, pivoted at its centre.
        /// </summary>
        public static Sprite ToSprite(this Texture2D texture)
        {
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
