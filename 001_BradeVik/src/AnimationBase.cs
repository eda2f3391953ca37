using GameLogic;
using GameLogic.Animation;
using UnityEngine;

/// <summary>
/// Base of the visuals whose animation is run by the server: each frame the subclass hands in the
/// shown entity, and its main animation track's state and time are played on the animator.
/// config holds the clip lengths of the subclass's animator.
/// </summary>
public class AnimationBase : MonoBehaviour
{
    protected Animator animator;
    protected SpriteRenderer spriteRenderer;
    protected EntityState entityState;
    protected ConfigMap config;
    protected AnimatorType lastAnimatorType = AnimatorType.None;

    protected virtual void Awake()
    {
        animator = GetComponent<Animator>();
        spriteRenderer = GetComponent<SpriteRenderer>();
        entityState = GetComponent<EntityState>();
    }

    protected void UpdateAnimationState(Entity entity)
    {
        Data data = entity.animationData[Data.MainIndex];
        float duration = config[data.animationState].duration;
        // The animator takes the time as a fraction of the clip.
        animator.Play(data.animationState, 0, duration > 0 ? data.animationCurrentTime / duration : 0);
    }
}
