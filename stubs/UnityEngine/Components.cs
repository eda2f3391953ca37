// Stand-in for the engine's Animator, audio (AudioSource, AudioClip, UnityEngine.Audio's mixer) and 2D
// physics components. No animation, sound or physics runs: an Animator records its parameters and the
// state last played, and sends the events of the clips that its triggers and bool parameters start (the
// host gives them: Engine.AddAnimationEvent); an AudioSource plays for its clip's length (0 for the blank
// clips), a mixer keeps its exposed values.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
	public class RuntimeAnimatorController : Object
	{
	}

	public class AnimationClip : Object
	{
	}

	public struct AnimatorStateInfo
	{
		public int fullPathHash { get; internal set; }
	}

	public struct AnimatorClipInfo
	{
		public AnimationClip clip { get; internal set; }
	}

	public sealed class Animator : Behaviour
	{
		private static readonly Dictionary<int, string> stateNames = new Dictionary<int, string>();
		private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
		private readonly HashSet<string> triggers = new HashSet<string>();
		private int stateHash;
		private string stateName = "";
		// The events of its clips: the trigger (or "bool=value") that starts the clip, and the method it calls.
		internal List<(string trigger, string method)> events = new List<(string, string)>();

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		// A stable hash of the name (FNV-1a); the names seen are remembered so a played hash names its state.
		public static int StringToHash( string name )
		{
			uint hash = 2166136261;
			foreach ( char c in name )
			{
				hash = ( hash ^ c ) * 16777619;
			}
			lock ( stateNames )
			{
				stateNames[(int)hash] = name;
			}
			return (int)hash;
		}

		public bool GetBool( string name )
		{
			return bools.TryGetValue( name, out bool value ) && value;
		}

		public void SetBool( string name, bool value )
		{
			bools[name] = value;
			Engine.StartClip( this, name + "=" + ( value ? "true" : "false" ) );
		}

		// No state machine consumes it: the trigger stays set until reset.
		public void SetTrigger( string name )
		{
			triggers.Add( name );
			Engine.StartClip( this, name );
		}

		public void ResetTrigger( string name )
		{
			triggers.Remove( name );
		}

		public void Play( string stateName )
		{
			Play( StringToHash( "Base Layer." + stateName ), -1, 0f );
		}

		public void Play( int stateNameHash, int layer, float normalizedTime )
		{
			stateHash = stateNameHash;
			lock ( stateNames )
			{
				stateName = stateNames.TryGetValue( stateNameHash, out string name ) ? name.Substring( name.LastIndexOf( '.' ) + 1 ) : "";
			}
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo( int layerIndex )
		{
			return new AnimatorStateInfo { fullPathHash = stateHash };
		}

		// One clip, named after the state last played.
		public AnimatorClipInfo[] GetCurrentAnimatorClipInfo( int layerIndex )
		{
			return new[] { new AnimatorClipInfo { clip = new AnimationClip { name = stateName } } };
		}
	}

	public class AudioClip : Object
	{
		public float length { get; internal set; }
	}

	public sealed class AudioSource : Behaviour
	{
		private bool playing;
		private float startTime;

		public AudioClip clip { get; set; }

		// A field, as the scene data sets it.
		public AudioMixerGroup outputAudioMixerGroup;

		public bool loop { get; set; }

		public bool playOnAwake { get; set; } = true;

		public float volume { get; set; } = 1f;

		public float panStereo { get; set; }

		public bool isPlaying
		{
			get { return playing && clip != null && ( loop || Time.unscaledTime - startTime < clip.length ); }
		}

		public void Play()
		{
			playing = true;
			startTime = Time.unscaledTime;
		}

		public void Stop()
		{
			playing = false;
		}
	}

	public class Collider2D : Behaviour
	{
		public Vector2 offset { get; set; }
	}

	public sealed class BoxCollider2D : Collider2D
	{
		public Vector2 size { get; set; } = new Vector2( 1f, 1f );
	}

	public sealed class PolygonCollider2D : Collider2D
	{
		public Vector2[] points { get; set; } = new Vector2[0];
	}

	public enum RigidbodyType2D
	{
		Static = 2
	}

	public sealed class Rigidbody2D : Component
	{
		public RigidbodyType2D bodyType { get; set; }
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixer : Object
	{
		private readonly Dictionary<string, float> values = new Dictionary<string, float>();

		public bool SetFloat( string name, float value )
		{
			values[name] = value;
			return true;
		}

		// False for a parameter never set.
		public bool GetFloat( string name, out float value )
		{
			return values.TryGetValue( name, out value );
		}
	}

	public class AudioMixerGroup : Object
	{
		public AudioMixer audioMixer { get; } = new AudioMixer();
	}
}
