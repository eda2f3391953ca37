using System.Collections.Generic;
using UnityEngine;

/**
 * Script to manage an entity's color palette.  This script loads a 
 * texture which defines several different color palette's.  It uses
 * this texture to create a rectangle of pixels of size
 * {paletteDefinition-width} * {paletted-height}; the rows of this 
 * rectangle are the different colors used in the palette.  Currently
 * all palettes must have the same number of colors (Or else we
 * need to mask off drawing over less alpha pixels) and the width
 * of the color palette texture defines how many colors used in each 
 * palette. 
 * The reason we are determining the colors and allowing for the
 * "colorPalette" concept is because commonly when making 2D
 * animations, all frames need to be repainted if the base color on
 * an entity changes.  Instead we are just varying the colors used for
 * the palette and all artists need to do is ensure the same palette
 * colors are used throughout the animation.  Then we can vary the 
 * application of color WITHOUT delivering additional art assets. 
 * 
 * Example: artist creates an animation which uses 4 colors; C1, C2, C3, C4
 * We can apply a different set of colors to each frame of this animation.
 * C1, C2, C3, C4  can become light Red, medium red, dark red, gold....
 * or it could become: light blue, medium blue, dark blue, gold...
 * or it could become: purple, dark red, light blue, white...
 * or it could become: black, gray, white, gray  (what ever you want...)
 * 
 * By using the texture to define a palette we can simply author more
 * colors by adding more rows to the texture file. 
 * 
 * This script also allows you to manage color changes at runtime.  
 */
public class ColorPalette
{
  private Vector4[][] colors;
  private MaterialPropertyBlock mpb;

  public int colorsPerType { get; private set; }

  /// <summary>
  /// Row j of the palette is taken from texture row (height-1-j), because GetPixels returns the
  /// bottom row first; palette type 0 is therefore the top row of the image.
  /// </summary>
  public ColorPalette(Texture2D paletteDefinition)
  {
    mpb = new MaterialPropertyBlock();
    colors = new Vector4[paletteDefinition.height][];
    colorsPerType = paletteDefinition.width;
    var textureColors = paletteDefinition.GetPixels();
    int textHeight = paletteDefinition.height - 1;
    for (int j = 0; j < colors.Length; j++)
    {
      Vector4[] col = new Vector4[colorsPerType];
      colors[j] = col;
      for (int i = 0; i < colorsPerType; i++)
      {
        // Pixels are row-major from the bottom, so texture row r, column i sits at index r * width
        // + i.
        col[i] = textureColors[textHeight * colorsPerType + i];
      }
      --textHeight;
    }
  }

  /// <summary>
  /// No range check: a type outside [0, height) throws IndexOutOfRangeException.
  /// </summary>
  public Vector4[] ColorsForType(int type)
  {
    return colors[type];
  }

  public void LerpBetweenTypes(List<SpriteRenderer> spriteRenderers, int type1, float t, int type2)
  {
    foreach (SpriteRenderer sr in spriteRenderers)
    {
      LerpBetweenTypes(sr, type1, t, type2);
    }
  }

  /// <summary>
  /// t is passed to Vector4.Lerp, which clamps it, so values outside [0, 1] give type1 or type2
  /// exactly.
  /// </summary>
  public void LerpBetweenTypes(SpriteRenderer spriteRenderer, int type1, float t, int type2)
  {
    var types1 = ColorsForType(type1);
    var types2 = ColorsForType(type2);
    // A new array is made on every call, so the property block never shares storage with the
    // palette rows.
    Vector4[] lerpedColors = new Vector4[colorsPerType];

    for (int i = 0; i < colorsPerType; i++)
    {
      lerpedColors[i] = Vector4.Lerp(types1[i], types2[i], t);
    }
    SetColorPalette(spriteRenderer, lerpedColors);
  }

  public void SetColorPalette(List<SpriteRenderer> spriteRenderers, int type)
  {
    foreach (SpriteRenderer sr in spriteRenderers)
    {
      SetColorPalette(sr, ColorsForType(type));
    }
  }

  public void SetColorPalette(SpriteRenderer spriteRenderer, int type)
  {
    SetColorPalette(spriteRenderer, ColorsForType(type));
  }

  public void SetColorPalette(List<SpriteRenderer> spriteRenderers, Vector4[] colors)
  {
    foreach (SpriteRenderer sr in spriteRenderers)
    {
      SetColorPalette(sr, colors);
    }
  }

  /// <summary>
  /// The shader maps each colour in palette row 0 to the colour at the same index in the given
  /// array, so the array must hold colorsPerType entries and row 0 is always the source palette.
  /// </summary>
  public void SetColorPalette(SpriteRenderer spriteRenderer, Vector4[] colors)
  {
    // A single MaterialPropertyBlock is reused for every renderer; reading the renderer's block
    // into it first keeps that renderer's other properties from being overwritten.
    spriteRenderer.GetPropertyBlock(mpb);
    mpb.SetFloat("_ColorIndexLength", colorsPerType);
    mpb.SetVectorArray("_ColorIndex", ColorsForType(0));
    mpb.SetVectorArray("_ReplaceColorIndex", colors);
    spriteRenderer.SetPropertyBlock(mpb);
  }

  public void ClearColorPalette(List<SpriteRenderer> spriteRenderers)
  {
    foreach (SpriteRenderer sr in spriteRenderers)
    {
      ClearColorPalette(sr);
    }
  }

  public void ClearColorPalette(SpriteRenderer spriteRenderer)
  {
    spriteRenderer.GetPropertyBlock(mpb);
    // A length of zero turns the swap off while the colour arrays stay in the block.
    mpb.SetFloat("_ColorIndexLength", 0);
    spriteRenderer.SetPropertyBlock(mpb);
  }

  public void CycleColors(List<SpriteRenderer> spriteRenderers, int bandStart, int bandEnd, float loopDuration = 3f)
  {
    foreach (SpriteRenderer sr in spriteRenderers)
    {
      CycleColors(sr, bandStart, bandEnd, loopDuration);
    }
  }

  /// <summary>
  /// Moves through palette rows bandStart..bandEnd once every loopDuration seconds and wraps from
  /// the last row back to the first; bandEnd must not be less than bandStart.
  /// </summary>
  public void CycleColors(SpriteRenderer spriteRenderer, int bandStart, int bandEnd, float loopDuration = 3f)
  {
    // this value is [0, 1) 
    float timeValue = (Time.time % loopDuration) / loopDuration;

    int bandSpread = bandEnd - bandStart + 1;
    // Example data: { bandStart:2, bandEnd:4, bandSpread: 3 }
    // Example timeValues and resulting type1 and type2
    // 0.00 -> 2, 3
    // 0.33 -> 3, 4
    // 0.66 -> 4, 2

    int type1 = (int)(bandSpread * timeValue + bandStart);
    // The clamp keeps rounding from ever picking a row past bandEnd.
    type1 = Mathf.Clamp(type1, bandStart, bandEnd);
    int type2 = type1 + 1;

    // t is [0, 1) t val is how close to next color
    float type1ColorLoc = (type1 -bandStart) * (1f / bandSpread);
    float type2ColorLoc = (type2 - bandStart) * (1f / bandSpread);

    // Example: spread 3, timeValue 0.5 gives type1 3 at location 0.333 and type2 at 0.667, so t =
    // 0.5.
    float t = (timeValue - type1ColorLoc )/ (type2ColorLoc - type1ColorLoc);

    // The wrap comes after t is computed, so t still measures against the unwrapped next slot.
    if (type2 > bandEnd)
    {
      type2 = bandStart;
    }

    LerpBetweenTypes(spriteRenderer, type1, t, type2);
  }
}
