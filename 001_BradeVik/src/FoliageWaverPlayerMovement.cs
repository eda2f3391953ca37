using UnityEngine;

/// <summary>
/// One piece of foliage cut out by FoliageExtractor. Its material sways it with the wind;
/// windMultiplier scales how strongly this piece sways.
/// </summary>
public class FoliageWaverPlayerMovement : MonoBehaviour
{
    public float windMultiplier = 1f;

    void Start()
    {
        Renderer foliageRenderer = GetComponent<Renderer>();
        MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();
        foliageRenderer.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetFloat("_WindMultiplier", windMultiplier);
        foliageRenderer.SetPropertyBlock(materialPropertyBlock);
    }
}
