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
        this.entityHistory = new EntityHistory(historyLength);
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
