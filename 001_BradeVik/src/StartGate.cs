/*
 * Each frame, sizes this object's x and y scale from the dim of the entity its sibling EntityState
 * exposes.
 */
using UnityEngine;
using DG.Tweening;
using NetLib;
using GameLogic;

/*
 * First pass at creating and controlling visuals for startgate
 */
public class StartGate : MonoBehaviour {
    EntityState entityState;

    void Awake(){
        entityState = GetComponent<EntityState>();
    }

    void Update() {
        Entity entity = entityState.entityStateForVisuals;
        // With no entity yet, the previous scale stays.
        if (entity != null){
            transform.localScale = new Vector3(entity.dim.x, entity.dim.y, transform.localScale.z);
        }
    }
}
