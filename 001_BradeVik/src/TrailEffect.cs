/*
 * Update adds up frame time while active, and each time the total reaches spawnInterval,
 * SpawnFader clones the trailed renderer's transform and sprite settings onto a new GameObject
 * that carries a FaderEffect. Turning active off zeroes the timer, so after re-activation the
 * first copy appears a full interval later.
 */
using UnityEngine;

/// <summary>
/// While active, leaves a copy of the trailed sprite behind every spawnInterval seconds. Each copy
/// fades out with its colours shifted over faderMaxLifetime and is then destroyed.
/// </summary>
public class TrailEffect : MonoBehaviour
{
    public bool active;
    public SpriteRenderer spriteRendererToTrail;
    public ColorShift colorShift;
    public float faderMaxLifetime;
    public float spawnInterval;
    public float highlightDuration;

    private float timeSinceSpawn;

    void Update()
    {
        if (!active)
        {
            timeSinceSpawn = 0;
            return;
        }

        timeSinceSpawn += Time.deltaTime;
        // Example: spawnInterval 0.1 at 60 fps (deltaTime about 0.0167) spawns on the sixth frame.
        // Resetting to 0 rather than subtracting drops the overshoot, and an interval of 0 spawns
        // a copy every frame.
        if (timeSinceSpawn >= spawnInterval)
        {
            timeSinceSpawn = 0;
            SpawnFader();
        }
    }

    private void SpawnFader()
    {
        GameObject fader = new GameObject(name + " Trail");
        fader.transform.position = spriteRendererToTrail.transform.position;
        fader.transform.rotation = spriteRendererToTrail.transform.rotation;
        fader.transform.localScale = spriteRendererToTrail.transform.localScale;

        SpriteRenderer spriteRenderer = fader.AddComponent<SpriteRenderer>();
        spriteRenderer.sprite = spriteRendererToTrail.sprite;
        spriteRenderer.color = spriteRendererToTrail.color;
        spriteRenderer.flipX = spriteRendererToTrail.flipX;
        spriteRenderer.flipY = spriteRendererToTrail.flipY;
        spriteRenderer.sortingLayerID = spriteRendererToTrail.sortingLayerID;
        // One below the source, so each copy draws behind the live sprite.
        spriteRenderer.sortingOrder = spriteRendererToTrail.sortingOrder - 1;

        FaderEffect faderEffect = fader.AddComponent<FaderEffect>();
        faderEffect.maxLifetime = faderMaxLifetime;
        faderEffect.highlightDuration = highlightDuration;
        faderEffect.colorShift = colorShift;

        // Unity's timed Destroy removes the copy after the same lifetime handed to FaderEffect.
        Destroy(fader, faderMaxLifetime);
    }
}
