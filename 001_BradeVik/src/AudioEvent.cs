using UnityEngine;

/// <summary>
/// A sound the game plays by name: the asset says which clips to use and how, and SoundManager
/// supplies the source and the mixer group it asks for.
/// </summary>
public abstract class AudioEvent : ScriptableObject
{
    public abstract void PlaySound(AudioSource source, MatchManager.EntityRelation entityRelation);

    public abstract SoundManager.MixerGroup GetMixerGroup();
}
