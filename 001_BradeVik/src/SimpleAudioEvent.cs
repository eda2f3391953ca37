using UnityEngine;

/// <summary>
/// Plays one of its clips, picked at random, at a set volume. SoundManager waits
/// delayBeforeStart seconds before playing it, and plays a monophonic event only while none of
/// its clips is already playing.
/// </summary>
public class SimpleAudioEvent : AudioEvent
{
    public AudioClip[] clips = new AudioClip[0];
    public float volume = 1f;
    public float delayBeforeStart;
    public bool monophonic;
    public SoundManager.MixerGroup mixerGroup = SoundManager.MixerGroup.SFX;

    public override void PlaySound(AudioSource source, MatchManager.EntityRelation entityRelation)
    {
        if (clips.Length == 0)
        {
            return;
        }
        source.clip = clips[Random.Range(0, clips.Length)];
        source.volume = volume;
        source.Play();
    }

    public override SoundManager.MixerGroup GetMixerGroup()
    {
        return mixerGroup;
    }
}
