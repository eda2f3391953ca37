using UnityEngine;

/// <summary>
/// A palette swap for a fading sprite: the colours in colorIndex are replaced by the matching
/// entries of the four bands in turn. Without a colorIndex, FaderEffect only fades.
/// </summary>
public struct ColorShift
{
    public Vector4[] colorIndex;
    public Vector4[] firstBand;
    public Vector4[] secondBand;
    public Vector4[] thirdBand;
    public Vector4[] fourthBand;
}
