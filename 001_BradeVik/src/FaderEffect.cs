/*
 * Fades a sprite out over maxLifetime seconds, advancing lifetime each frame. When a ColorShift
 * with a color index is present, it also steps the sprite's palette through four color bands and
 * pushes the result to the shader through a MaterialPropertyBlock. Otherwise it only fades alpha.
 */
using UnityEngine;

// This class controls an entity that Fades out.
public class FaderEffect : MonoBehaviour
{
  public float maxLifetime;
  public float highlightDuration = 0.3f;

  public SpriteRenderer spriteRenderer;
  public ColorShift colorShift;
  public float lifetime;

  MaterialPropertyBlock mpb;
  
  /// <summary>
  /// One band of the timeline: it is active while t is above percentBase and at or below
  /// percentCutoff, and it lerps from startColors to endColors over duration.
  /// </summary>
  struct BandAnimation
  {
    public float percentCutoff;
    public float percentBase;
    public float duration;
    public Vector4[] startColors;
    public Vector4[] endColors;
  }
  BandAnimation[] bandAnimation;
  Vector4[] replaceColors;

  void Awake()
  {
    this.spriteRenderer = this.GetComponent<SpriteRenderer>();
    this.mpb = new MaterialPropertyBlock();
  }

  public void Update()
  {
    this.lifetime += Time.deltaTime;
    // t is the normalized age, clamped to 1 so that alpha and the band lookup stay in range after
    // maxLifetime.
    float t = System.Math.Min(1.0f, this.lifetime / maxLifetime);

    if (this.colorShift.colorIndex != null)
    {
      float t2 = 0.0f;
      Vector4[] startColors = null;
      Vector4[] endColors = null;

      if (this.replaceColors == null || 
          this.replaceColors.Length != colorShift.colorIndex.Length)
      {
        this.replaceColors = new Vector4[colorShift.colorIndex.Length];
      }

      if (bandAnimation == null)
      {
        bandAnimation = new BandAnimation[5];
      }

      // Band 0 holds firstBand for highlightDuration, and the rest of the timeline is split across
      // four bands. With 0.3, each band gets 0.175, giving cutoffs 0.3, 0.475, 0.65, 0.825 and
      // 1.0, so t = 0.4 lands in band 1 with t2 = 0.1 / 0.175 ≈ 0.57.
      float bandDuration = (1.0f - highlightDuration) / 4.0f;

      bandAnimation[0].percentCutoff = highlightDuration;
      bandAnimation[0].percentBase = 0.0f;
      bandAnimation[0].duration = highlightDuration;
      bandAnimation[0].startColors = colorShift.firstBand;
      bandAnimation[0].endColors = colorShift.firstBand;

      bandAnimation[1].startColors = colorShift.firstBand;
      bandAnimation[1].endColors = colorShift.secondBand;

      bandAnimation[2].startColors = colorShift.secondBand;
      bandAnimation[2].endColors = colorShift.thirdBand;

      bandAnimation[3].startColors = colorShift.thirdBand;
      bandAnimation[3].endColors = colorShift.fourthBand;

      bandAnimation[4].startColors = colorShift.fourthBand;
      bandAnimation[4].endColors = colorShift.fourthBand;

      for (int i = 1; i < 5; ++i)
      {
        bandAnimation[i].percentCutoff = bandAnimation[i-1].percentCutoff + bandDuration;
        bandAnimation[i].percentBase = bandAnimation[i - 1].percentCutoff;
        bandAnimation[i].duration = bandDuration;
      }


      for (int i = 0; i < 5; ++i)
      {
        if (t <= bandAnimation[i].percentCutoff)
        {
          startColors = bandAnimation[i].startColors;
          endColors = bandAnimation[i].endColors;
          t2 = (t - bandAnimation[i].percentBase) / bandAnimation[i].duration;
          break;
        }
      }

      // Each colorShift band array must hold at least colorIndex.Length entries.
      for (int i = 0; i < colorShift.colorIndex.Length; ++i)
      {
        
        Vector4 startColor = startColors[i];
        Vector4 endColor = endColors[i];
        replaceColors[i] = Vector4.Lerp(startColor, endColor, t2);
      }

      var c = spriteRenderer.color;
      c.a = 1.0f - t;
      spriteRenderer.color = c;

      spriteRenderer.GetPropertyBlock(this.mpb);
      this.mpb.SetFloat("_ColorIndexLength", colorShift.colorIndex.Length);
      this.mpb.SetVectorArray("_ColorIndex", colorShift.colorIndex);
      this.mpb.SetVectorArray("_ReplaceColorIndex", replaceColors);
      spriteRenderer.SetPropertyBlock(this.mpb);
    }
    else
    {
      var c = spriteRenderer.color;
      // Without a palette, the sprite fades from half opacity to zero.
      c.a = 0.5f - .5f * t;
      this.spriteRenderer.color = c;
    }
  }
}
