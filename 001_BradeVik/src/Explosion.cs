/*
 * Each frame snaps this object to the position of its EntityState's visual entity, converted to a
 * Unity vector; a null entity leaves it unmoved.
 */
using BradeVik.KillerQueenX.Extensions;
using UnityEngine;

public class Explosion : MonoBehaviour
{
  private EntityState entityState;

    void Awake()
    {
      entityState = this.GetComponent<EntityState>();
    }

    // Update is called once per frame
    void Update()
    {
      GameLogic.Entity entity = entityState.entityStateForVisuals;
      if (entity != null)
      {
        this.transform.position = entity.pos.ToUnityV2(); // unit setup
      }
    }
}
