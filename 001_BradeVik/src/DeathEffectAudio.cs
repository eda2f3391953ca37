/*
 * On start, loads one of two AudioEventConfig events through the asset system, choosing the first
 * when the object's name contains "Queen", and plays it once through SoundManager.
 */
using UnityEngine;

public class DeathEffectAudio : MonoBehaviour
{
    AudioEvent deathEvent;
    // Start is called before the first frame update
    void Start()
    {
      if (gameObject.name.Contains("Queen"))
      {
            deathEvent = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.QueenDeathGood);
      }
      else
      {
            deathEvent = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.deathBad);
      }

      SoundManager.PlaySFX(deathEvent, 0, MatchManager.EntityRelation.None, null);
    }

    private void OnDestroy()
    {
    }
}
