/*
 * Holds three named sets of shader colour settings and applies one set to a UI Image by giving the
 * Image its own material copy carrying those values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BradeVik.KillerQueenX
{
    public class BackgroundColorSet
    {
        public BackgroundColorData Blue;
        public BackgroundColorData Gold;
        public BackgroundColorData Purple;
    }

    public class BackgroundColorData
    {
        public float Hue;
        public float Saturation;
        public float Lightness;
        public float Brightness;
        public float Contrast;

        /// <summary>
        /// Copies the Image's current material first, so the new values land on this Image only.
        /// Other Images sharing the old material keep their look. Each call makes a fresh Material.
        /// </summary>
        public void PushValues(Image img)
        {
            var matInstance = new Material(img.material);
            matInstance.SetFloat("_Hue", Hue);
            matInstance.SetFloat("_Saturation", Saturation);
            // Lightness is written to the shader's "_Value" property, not to a property named
            // after it.
            matInstance.SetFloat("_Value", Lightness);
            matInstance.SetFloat("_Brightness", Brightness);
            matInstance.SetFloat("_Contrast", Contrast);
            img.material = matInstance;
        }
    }

}
