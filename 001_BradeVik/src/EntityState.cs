using System;
using UnityEngine;
using GameLogic.Utility;
using GameLogic;


public class EntityProperties : MonoBehaviour
{
    public Byte       		tag;
    public bool             hasFriction;
}

/// <summary>
/// Entity objects are allocated once per cache. Init clears and reuses them, so an entity ID can be
/// recycled without new allocations.
/// </summary>
public class EntityState_Cache
{
     public EntityHistory entityHistory;
     public Entity predictionCheckEntity;
     public Entity lastLerpedEntity;

    public EntityState_Cache(int historyLength)
    {
        this.entityHistory = new EntityHistory(historyLength, 0);
        this.predictionCheckEntity = new Entity();
        this.lastLerpedEntity = new Entity();
    }
    public void Init( uint entityID )
    {
        entityHistory.Clear();
        entityHistory.entityID = entityID;
        this.predictionCheckEntity.Initialize();
        this.lastLerpedEntity.Initialize();
    }
}

/// <summary>
/// The view side of one simulation entity. MatchClient records the entity's past states into
/// entityHistory each frame and then calls UpdateState, which interpolates that history to the
/// rendered frame into entityStateForVisuals, the state every visual component of the object
/// reads, and places the object there. Once the shown state is no longer in use, the object is
/// queued for removal.
/// </summary>
public class EntityState : MonoBehaviour
{
    public BradeVik.KillerQueenX.MatchClient matchClient;
    public uint entityID;
    public EntityState_Cache cache;
    /// <summary>
    /// Player-controlled entities get their own interpolator state, made by MatchClient.
    /// </summary>
    public BradeVik.KillerQueenX.EntityInterpolatorState entityInterpolatorState;
    /// <summary>
    /// Null until the first UpdateState.
    /// </summary>
    public Entity entityStateForVisuals;

    public EntityHistory entityHistory
    {
        get { return cache != null ? cache.entityHistory : null; }
    }

    public Game game
    {
        get { return matchClient.gameLogic; }
    }

    /// <summary>
    /// True for entities that this client's own players control, which input prediction moves
    /// ahead of the server.
    /// </summary>
    public bool isLocalControlled
    {
        get
        {
            Entity entity = GetCurrentEntity();
            return entity != null && entity.isPlayerControlled && entity.actorNr == matchClient.actorNr;
        }
    }

    /// <summary>
    /// The cache comes from MatchManager's pool, already cleared for entityID.
    /// </summary>
    public void Init(EntityState_Cache cache)
    {
        this.cache = cache;
        entityInterpolatorState = null;
        entityStateForVisuals = null;
    }

    /// <summary>
    /// The entity as the client's game holds it now, or null once it is no longer in use.
    /// </summary>
    public Entity GetCurrentEntity()
    {
        return matchClient.GetEntityByEntityID(entityID);
    }

    public void UpdateState(BradeVik.KillerQueenX.EntityInterpolatorState interpolatorState, bool visualizeInterpolants)
    {
        Entity lerpedEntity = cache.lastLerpedEntity;
        bool hasState = interpolatorState.entityInterpolator.Interpolate(entityHistory, lerpedEntity, interpolatorState.currentFrame, interpolatorState.currentRenderTime);

        if (!hasState)
        {
            Entity currentEntity = GetCurrentEntity();
            if (currentEntity != null)
            {
                // Until the history reaches the rendered frame, a new entity is shown as the game
                // holds it; after that the last shown state is kept.
                if (entityStateForVisuals == null)
                {
                    currentEntity.CopyTo(lerpedEntity);
                    hasState = true;
                }
            }
            else if (entityHistory.latestEntry == null || !entityHistory.latestEntry.entity.inUse)
            {
                // The entity has ended and the rendered frame is past its recorded states.
                lerpedEntity.inUse = false;
                hasState = true;
            }
        }

        if (hasState)
        {
            if (lerpedEntity.inUse)
            {
                entityStateForVisuals = lerpedEntity;
                transform.position = BradeVik.KillerQueenX.Extensions.Vector2Extensions.ToUnityV2(lerpedEntity.pos);
            }
            else
            {
                // MatchManager applies the removal after UpdateEntities returns.
                MatchManager.Instance.RemoveGameObjectByEntityID(entityID);
            }
        }
    }
}
