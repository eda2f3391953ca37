/*
 * Draws a dust puff entity. On the first update that has an entity, it picks an animator
 * controller; after that, each frame it advances the animation from the entity's data and recolors
 * the sprite using the level's gate shader index.
 */
using UnityEngine;
using GameLogic;
using GameLogic.Animation;

public class Dust : AnimationBase
{
    /// <summary>
    /// Gate shader index that switches dust to its own override controller and limits which puffs
    /// get recolored.
    /// </summary>
    private int QueensKeepShaderIndex = 3;
    private ColorPalette colorPalette;

    // Use this for initialization
    void Awake ()
    {
        // Loads the palette texture before base.Awake runs.
        this.config = GameLogic.Animation.DustAnimator.configMap;

        Texture2D colorMap = GameManager.GMInstance.assetSystem.LoadAsset<Texture2D>("dust puff shaders", "Assets/Sprites/Dust/dust puff shaders.bmp");
        this.colorPalette = new ColorPalette(colorMap);

        base.Awake( );
    }

    // Update is called once per frame
    void Update ()
    {
        Entity entity = this.entityState.entityStateForVisuals;
        if (entity != null)
        {
            int shaderIndex = this.LevelShaderIndex();
            // The controller is chosen only once, while lastAnimatorType is still None. On the
            // QueensKeep index the override controller is loaded; otherwise the controller for the
            // entity's first animator type is used.
            if (this.lastAnimatorType == AnimatorType.None)
      {
                this.lastAnimatorType = entity.animationData[0].animatorType;
                if (shaderIndex == QueensKeepShaderIndex)
                {
                    animator.runtimeAnimatorController = GameManager.GMInstance.assetSystem.LoadAsset<RuntimeAnimatorController>("QueenKeepDustOverrideController", "Assets/Animations/Dust/QueenKeepDustOverrideController.overrideController" );
                }
                else
                {
                    animator.runtimeAnimatorController = ServerAnimator.AnimatorControllerForAnimatorType(this.lastAnimatorType);
                }
            }

            this.UpdateAnimationState(entity);
            // On the QueensKeep level only small puffs get the palette; every other level recolors
            // every state.
            if (entity.animationData[0].animationState == Game.animationStates.small || shaderIndex != QueensKeepShaderIndex)
            {
                this.colorPalette.SetColorPalette(this.spriteRenderer, shaderIndex);
            }
        }
	}
    int LevelShaderIndex()
    {
        // Read again on every call from the current client's level, not cached.
        return MatchManager.Instance.currentClient.gameLogic.gameState.level.gateShaderIndex;
    }
}
