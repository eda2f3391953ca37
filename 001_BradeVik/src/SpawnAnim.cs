/*
 * Plays a rise-from-below effect while an entity waits to respawn. Each frame it reads the entity
 * from EntityState and slides this object from one entity height below the spawn point up to it as
 * server time nears the respawn time. It also copies the live sprite and its renderer settings
 * onto its own renderers, with a slice set at the collider's bottom. Once the respawn time is
 * reached, the object destroys itself.
 */
using BradeVik.KillerQueenX.Extensions;
using UnityEngine;

[RequireComponent(typeof(EntityState))]
[RequireComponent(typeof(PlayerVisuals))]
public class SpawnAnim : MonoBehaviour {
    public EntityState entityState;
    public SpriteRenderer spriteRendererToClone;
    public SpriteRenderer botHelmetSpriteRendererToClone;

    private SpriteRenderer spriteRenderer;
    private PlayerVisuals playerVisuals;
    [SerializeField] private SpriteRenderer botHelmetSpriteRenderer;
    // Use this for initialization
    void Start() {
        playerVisuals = GetComponentInParent<PlayerVisuals>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        transform.localRotation = new Quaternion(0, 0, 0, 0);
    }

    // Update is called once per frame
    void Update() {
        GameLogic.Entity entity = entityState.entityStateForVisuals;
        // While no entity is available, nothing moves and the object is kept.
        if(entity != null) {
            float serverTime = entityState.matchClient.gameLogic.gameState.serverTime;
            float respawnDuration = GameLogic.Entity.RespawnTime(entity.entityType);
            if(entity.respawnTime > serverTime) {
                // Progress runs from 0 to 1. With a respawn duration of 2 and 1.5 seconds left, t
                // = 1 - 0.75 = 0.25, so the sprite sits a quarter of the way up from its lowered
                // start.
                float spawnAnimT = 1.0f - ((entity.respawnTime - serverTime) / respawnDuration);

                GameLogic.Math.Vector2 spawnOffsetPosition = new GameLogic.Math.Vector2(0f, entity.dim.y);
                GameLogic.Math.Vector2 entityPosition = GameLogic.Math.Vector2.Lerp(entity.pos- spawnOffsetPosition, entity.pos, spawnAnimT);
                transform.position = entityPosition.ToUnityV2();

                UpdateSprite(entity, spriteRenderer, spriteRendererToClone);
                // The helmet copy is updated only when PlayerVisuals asks for it; otherwise its
                // renderer keeps whatever it last had.
                if(playerVisuals.NeedsBotHelmet()) {
                    UpdateSprite(entity, botHelmetSpriteRenderer, botHelmetSpriteRendererToClone);
                }
            } else {
                // Reached once the respawn time is no longer in the future, so the effect ends as
                // the entity respawns.
                Destroy(gameObject);
            }
        }
    }

    private void UpdateSprite(GameLogic.Entity entity, SpriteRenderer spriteRenderer, SpriteRenderer spriteRendererToClone) {
        spriteRenderer.sprite = spriteRendererToClone.sprite;

        // Bottom edge of the collider along Y; for example, a center of 1.0 and a height of 0.8
        // give 0.6.
        float sliceDistance = entity.colliderCenter.y - entity.dim.y * .5f;

        MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();

        // Starts from the source renderer's property block so its other per-renderer values carry
        // over before the slice values are set.
        spriteRendererToClone.GetPropertyBlock(materialPropertyBlock);
        materialPropertyBlock.SetVector("_SliceNormal", Vector2.up);
        materialPropertyBlock.SetFloat("_SliceDistance", sliceDistance);

        spriteRenderer.SetPropertyBlock(materialPropertyBlock);

        // Sorting, tint and flips are copied every frame so the copy keeps matching the source as
        // it changes.
        spriteRenderer.sortingLayerID = spriteRendererToClone.sortingLayerID;
        spriteRenderer.sortingOrder = spriteRendererToClone.sortingOrder;
        spriteRenderer.color = spriteRendererToClone.color;
        spriteRenderer.flipX = spriteRendererToClone.flipX;
        spriteRenderer.flipY = spriteRendererToClone.flipY;
    }
}
