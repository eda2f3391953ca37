/*
 * Holds the game's shared palette as public static fields. It provides plain Unity Colors for
 * team, ping, button and text styling, one TextMeshPro vertex gradient built from two of those
 * colors, and six BackgroundColorSet presets. Each preset gives Hue, Saturation, Lightness,
 * Brightness and Contrast values for Blue, Gold and Purple. No field is readonly, so an assignment
 * anywhere changes the value every later reader sees for the rest of the session.
 */
using UnityEngine;

namespace BradeVik.KillerQueenX
{
    /// <summary>
    /// Static initializers run once, in declaration order, the first time the class is used. Fields
    /// that read other fields, such as blackTeamGradient, depend on that order.
    /// </summary>
    public static class ColorUtility
    {
		/// <summary>
		/// Channels are written as byte values over 255f to get Unity's 0–1 float range, and the
		/// three-argument constructor leaves alpha at 1. For example, 225f/255f is about 0.882.
		/// </summary>
		public static Color gold = new Color (225f/255f, 186f/255f, 65f/255f);
		public static Color blue = new Color (64f/255f, 196f/255f, 240f/255f);

		public static Color goldOutline = new Color (92f/255f, 38f/255f, 16f/255f);
		public static Color blueOutline = new Color (77f/255f, 105f/255f, 233f/255f);


		public static Color blackTeamTopGradient = new Color (23f/255f, 61f/255f, 245f/255f);
		public static Color blackTeamBottomGradient = new Color (1f, 67f/255f, 246f/255f);
		/// <summary>
		/// The gradient copies the two Color values when it is initialized, because Color is a
		/// struct, so assigning new values to blackTeamTopGradient or blackTeamBottomGradient later
		/// leaves this gradient unchanged. Top corners get the top color and bottom corners the
		/// bottom color, which gives a vertical blend.
		/// </summary>
		public static TMPro.VertexGradient blackTeamGradient = new TMPro.VertexGradient()
		{
			topLeft = blackTeamTopGradient,
			topRight = blackTeamTopGradient,
			bottomLeft = blackTeamBottomGradient,
			bottomRight = blackTeamBottomGradient
		};
		public static Color blackTeamOutline = new Color (45f/255f, 47f/255f, 48f/255f);
        
		/// <summary>
		/// Each ping level has an inner and an outer color. In every pair, each outer channel is
		/// lower than the inner one: green is 69,255,0 inside and 19,88,0 outside.
		/// </summary>
		public static Color pingGreenInner = new Color(69f/255f, 255f/255f, 0);
		public static Color pingGreenOutter = new Color(19f/255f, 88f/255f, 0);
        public static Color pingYellowInner = new Color(255f/255f, 202f/255f, 0);
        public static Color pingYellowOutter = new Color(94f/255f, 75f/255f, 0);
        public static Color pingRedInner = new Color(255f/255f, 51f/255f, 0);
        public static Color pingRedOutter = new Color(82f/255f, 22f/255f, 0);

		/// <summary>
		/// Color32 holds 0–255 bytes, and converting it to Color divides each channel by 255, so
		/// these match the /255f style above; alpha 255 becomes 1.
		/// </summary>
		public static Color buttonActionColor = (Color)new Color32(131, 131, 131, 255);
		public static Color buttonInactiveColor = (Color)new Color32(60, 60, 60, 255);

		public static Color blueTeamNicknameTopText = (Color)new Color32(0, 205, 244, 255);
		public static Color goldTeamNicknameTopText = (Color)new Color32(240, 197, 53, 255);

		/// <summary>
		/// The win text colors are close to gold and blue but are separate values: goldWinsTopText
		/// has 64 in blue where gold has 65. Retuning one does not retune the other.
		/// </summary>
		public static Color goldWinsTopText = (Color)new Color32(225, 186, 64, 255);
		public static Color goldWinsShadowText = (Color)new Color32(184, 77, 32, 255);

		public static Color blueWinsTopText = (Color)new Color32(63, 196, 240, 255);
		public static Color blueWinsShadowText = (Color)new Color32(77, 105, 234, 255);

		public static Color mutedTextColor = (Color)new Color32 (174, 174, 174, 255);
		public static Color disabledStatIconColor = (Color)new Color32 (53, 53, 53, 255);

        /// <summary>
        /// Each background preset sets Blue, Gold and Purple entries. Every entry in all six
        /// presets has Contrast 100, while Brightness runs from -95 to 150 across them, so negative
        /// adjustment values are expected.
        /// </summary>
        public static BackgroundColorSet fortress = new BackgroundColorSet()
        {
            Blue = new BackgroundColorData()
            {
                Hue = 234f,
                Saturation = 74f,
                Lightness = -2f,
                Brightness = -12f,
                Contrast = 100f
            },
            Gold = new BackgroundColorData()
            {
                Hue = 23f,
                Saturation = 81f,
                Lightness = -10f,
                Brightness = 9f,
                Contrast = 100f
            },
            Purple = new BackgroundColorData()
            {
                Hue = 266f,
                Saturation = 75f,
                Lightness = 14f,
                Brightness = -95f,
                Contrast = 100f
            }
        };
        public static BackgroundColorSet grass = new BackgroundColorSet()
        {
            Blue = new BackgroundColorData()
            {
                Hue = 234f,
                Saturation = 80f,
                Lightness = 0f,
                Brightness = -65f,
                Contrast = 100f
            },
            Gold = new BackgroundColorData()
            {
                Hue = 26f,
                Saturation = 80f,
                Lightness = -11f,
                Brightness = -9f,
                Contrast = 100f
            },
            Purple = new BackgroundColorData()
            {
                Hue = 266f,
                Saturation = 82f,
                Lightness = -7f,
                Brightness = -53f,
                Contrast = 100f
            }
        };
        public static BackgroundColorSet pod = new BackgroundColorSet()
        {
            Blue = new BackgroundColorData()
            {
                Hue = 231f,
                Saturation = 71f,
                Lightness = -13f,
                Brightness = -4f,
                Contrast = 100f
            },
            Gold = new BackgroundColorData()
            {
                Hue = 23f,
                Saturation = 69f,
                Lightness = -30f,
                Brightness = 60f,
                Contrast = 100f
            },
            Purple = new BackgroundColorData()
            {
                Hue = 266f,
                Saturation = 61f,
                Lightness = -30f,
                Brightness = 40f,
                Contrast = 100f
            }
        };
        public static BackgroundColorSet snailTemple = new BackgroundColorSet()
        {
            Blue = new BackgroundColorData()
            {
                Hue = 230f,
                Saturation = 88f,
                Lightness = 11f,
                Brightness = -58f,
                Contrast = 100f
            },
            Gold = new BackgroundColorData()
            {
                Hue = 25f,
                Saturation = 87f,
                Lightness = 12f,
                Brightness = -84f,
                Contrast = 100f
            },
            Purple = new BackgroundColorData()
            {
                Hue = 266f,
                Saturation = 77f,
                Lightness = 0f,
                Brightness = -47f,
                Contrast = 100f
            }
        };
        /// <summary>
        /// Among the six presets, star has the highest Brightness in each of its three entries:
        /// 111, 150 and 44.
        /// </summary>
        public static BackgroundColorSet star = new BackgroundColorSet()
        {
            Blue = new BackgroundColorData()
            {
                Hue = 234f,
                Saturation = 76f,
                Lightness = -28f,
                Brightness = 111f,
                Contrast = 100f
            },
            Gold = new BackgroundColorData()
            {
                Hue = 23f,
                Saturation = 76f,
                Lightness = -40f,
                Brightness = 150f,
                Contrast = 100f
            },
            Purple = new BackgroundColorData()
            {
                Hue = 266f,
                Saturation = 75f,
                Lightness = -11f,
                Brightness = 44f,
                Contrast = 100f
            }
        };
        public static BackgroundColorSet tally = new BackgroundColorSet()
        {
            Blue = new BackgroundColorData()
            {
                Hue = 234f,
                Saturation = 78f,
                Lightness = -4f,
                Brightness = -25f,
                Contrast = 100f
            },
            Gold = new BackgroundColorData()
            {
                Hue = 23f,
                Saturation = 79f,
                Lightness = -7f,
                Brightness = -44f,
                Contrast = 100f
            },
            Purple = new BackgroundColorData()
            {
                Hue = 266f,
                Saturation = 82f,
                Lightness = 11f,
                Brightness = -89f,
                Contrast = 100f
            }
        };
    }
}
