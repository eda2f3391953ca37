using DG.Tweening;
using BradeVik.KillerQueenX;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

using System.Collections;
using System.Collections.Generic;

using static MatchManager;

/// <summary>
/// Used for all your audio needs.
/// </summary>
public class SoundManager : MonoBehaviour
{
	// Set these in Unity.
	public AudioMixerGroup sfxMixerGroup              = null;
	public AudioMixerGroup musicMixerGroup            = null;
	public AudioMixerGroup communicationsMixerGroup   = null;


	// The "war drums" AudioEvent.
	public static AudioEvent warDrums;


	public enum MixerGroup
	{
		None,
		SFX,
		Music,
		Communications
	}


	// Instance.
	private static SoundManager _instance;


	// Private vars used for the procedural audio code.
	private List<AudioSource>     sfxSources                                = null;
	private List<GameObject>      sfxObjectsWhichNeedPanning                = null;
	private List<AudioSource>     sfxAudiosourcesWhichNeedPanning           = null;
	private List<Coroutine>       sfxDelayedCoroutines                      = null;
	private static AudioMixer     audioMixer                                = null;
	private static bool           isMuted                                   = false;
	private static bool           firstSound                                = true;

	public static string PLAYER_PREF_MASTER_VOLUME_KEY = "sound.defaultMasterVolume"; // 0-1.
	public static string PLAYER_PREF_SFX_VOLUME_KEY = "sound.defaultSfxVolume"; // 0-1.
	public static string PLAYER_PREF_MUSIC_VOLUME_KEY = "sound.defaultMusicVolume"; // 0-1.
	public static string PLAYER_PREF_VOICE_VOLUME_KEY = "sound.defaultVoiceVolume"; // 0-1.

	public static string MIXER_MASTER_VOLUME_KEY = "MasterAudioVolume"; // -60 - 20.
	public static string MIXER_SFX_VOLUME_KEY = "SFXAudioVolume"; // -60 - 20.
	public static string MIXER_MUSIC_VOLUME_KEY = "MusicAudioVolume"; // -60 - 20.
	public static string MIXER_COMM_VOLUME_KEY = "CommunicationsAudioVolume"; // -60 - 20.
	public static string MIXER_DANCE_EFFECT_KEY = "DanceEffectVolume"; // -60 - 20.


	private static bool soundDebug = false;
	private static string currentMusic = "none";
	private static bool changeMusicWithinScene = false;


	private void Awake()
	{
		// Only the first SoundManager survives; any later copy destroys its whole GameObject
		// before touching shared state.
		if ((_instance != null) && (_instance != this))
		{
			Destroy(this.gameObject);
			return;
		}

		_instance = this;
		_instance.sfxSources = new List<AudioSource>();

		// The mixer is taken from this object's own AudioSource, so the manager's GameObject must
		// carry an AudioSource routed to a mixer group or every volume call below does nothing.
		audioMixer = GetComponent<AudioSource>().outputAudioMixerGroup.audioMixer;

		// set default values.
		SetDefaultValues();
		
		// force debug logging on, but only on the sound developer's device
		if (SystemInfo.deviceName.Contains("sounddev"))
		{
			soundDebug = true;
		}
	}

	private void Update()
	{
		if (_instance.sfxObjectsWhichNeedPanning != null)
		{
			// Walks backwards so RemoveAt keeps the earlier indices valid; the two panning lists
			// must stay index-aligned, so entries are always removed from both together.
			for (int i = _instance.sfxObjectsWhichNeedPanning.Count - 1; i >= 0; i--)
			{
				GameObject gameObject = _instance.sfxObjectsWhichNeedPanning[i];
				// Entries whose object or source was destroyed are never removed here and stay in
				// both lists.
				if (gameObject != null)
				{
					AudioSource source = _instance.sfxAudiosourcesWhichNeedPanning[i];
					if (source != null)
					{
						if (source.isPlaying)
						{
							// Pan is x divided by 22, so x of 11 gives 0.5; values beyond plus or
							// minus 22 are clamped by Unity to the -1..1 range.
							source.panStereo = gameObject.transform.position.x / 22f; // assumes the intro scene is 22 units wide from left to right
						}
						else
						{
							_instance.sfxObjectsWhichNeedPanning.RemoveAt(i);
							_instance.sfxAudiosourcesWhichNeedPanning.RemoveAt(i);
						}
					}
				}
			}
		}
	}
	

	// ====================================================================================================
	// called whenever a new scene is loaded and setup. supports fading audiosources :)
	// ====================================================================================================
	public static void PlaySceneStartAudio(string scene)
	{
		SoundDebugLog("PlaySceneStartAudio: " + scene);


		// Any dance effect is cleared on every scene start.
		DanceOff();


		SoundDebugLog("The music volume is set to: " + PlatformPlayerPrefs.GetFloat(PLAYER_PREF_MUSIC_VOLUME_KEY, 0f));
		// if the music is set to off, then don't start a new song.
		if (PlatformPlayerPrefs.GetFloat(PLAYER_PREF_MUSIC_VOLUME_KEY, 0f) < 0.01f)
		{
			SoundDebugLog("***** Player has music turned off");
			PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.noMusicGlue), 0f, EntityRelation.None);

			return;
		}


		// Unlisted scenes, and the two empty cases, start no music but still update currentMusic.
		switch (scene)  // STUDIO NOTE - this data should be delivered from Unity / Serverside config.
		{
			case "MainMenu":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.mainMenuMusic), 0f, EntityRelation.None);
				break;
			case "PostMatch":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.postMatchSoundtrack), 0f, EntityRelation.None);
				break;
			case "TiledScene":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.levelBackground), 0f, EntityRelation.None); // level background
				break;
			case "FindingMatch":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.skinSelectSoundtrack), 0f, EntityRelation.None);
				break;
			case "SkinSelection":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.skinSelectSoundtrack2), 0f, EntityRelation.None);
				break;
			case "Spectate":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.menuSubtleSoundtrack), 0f, EntityRelation.None);
				break;
			case "CustomMatchLobby":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.customMatchSoundtrack), 0f, EntityRelation.None);
				break;
			case "RoleSelect":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.blackTeamSoundtrack), 0f, EntityRelation.None);
				break;
			case "TutorialSelection":
				PlaySFX(GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.tutorialSelectSoundtrack), 0f, EntityRelation.None);
				break;
			case "ConfidentialityAgreement":
				break;
			case "Loading":
				break;
		}

		currentMusic = scene;
	}

	// ====================================================================================================
	// to ensure this manager is loaded into the scene - used in lobby screen and the match scene
	// ====================================================================================================
	public static void Initialize()
	{
		SoundDebugLog("Initialize method");

		// load the "war drums" once
		if (warDrums == null)
		{
			warDrums = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.warDrums);
		}
	}

	// ====================================================================================================
	// Default values for the audio settings when working with the Mixer and the mixer sliders UI
	// ====================================================================================================
	private static void SetDefaultValues()
	{
		// Master falls back to the configured SFX default, not a separate master default.
		float masterVol	= PlatformPlayerPrefs.GetFloat(PLAYER_PREF_MASTER_VOLUME_KEY, GameLogic.Game.gameConfiguration.defaultSFXAudioVolume);
		float sfxVol	= PlatformPlayerPrefs.GetFloat(PLAYER_PREF_SFX_VOLUME_KEY, GameLogic.Game.gameConfiguration.defaultSFXSFXAudioVolume);
		float musicVol	= PlatformPlayerPrefs.GetFloat(PLAYER_PREF_MUSIC_VOLUME_KEY, GameLogic.Game.gameConfiguration.defaultSFXMusicAudioVolume);

		// Passing false writes the prefs without saving them to disk.
		AdjustVolume(masterVol, sfxVol, musicVol, false);
	}

	private void Start()
	{
		SoundDebugLog("START method");
		SceneManager.sceneUnloaded += OnSceneUnloaded;
	}
		
	public static void AdjustVolume(float sliderMasterVol, float sliderSFXVol, float sliderMusicVol, bool flush)
	{
		// Pass in values for each mixer slider, and prepare them for the recalculatiopn
		AdjustVolume(MIXER_MASTER_VOLUME_KEY, sliderMasterVol);
		AdjustVolume(MIXER_SFX_VOLUME_KEY, sliderSFXVol);
		AdjustVolume(MIXER_MUSIC_VOLUME_KEY, sliderMusicVol);
				

		// store values for the next round of sound manager or game start.  (aka Next time I play)
		PlatformPlayerPrefs.SetFloat(PLAYER_PREF_MASTER_VOLUME_KEY, sliderMasterVol);
		PlatformPlayerPrefs.SetFloat(PLAYER_PREF_SFX_VOLUME_KEY, sliderSFXVol);
		PlatformPlayerPrefs.SetFloat(PLAYER_PREF_MUSIC_VOLUME_KEY, sliderMusicVol);

		// flush the preference values if so set.
		if (flush)
		{
			PlatformPlayerPrefs.Save();
		}
	}



	/// <summary>
	/// Makes a call to the audio mixer to adjust volumes
	/// </summary>
	/// <param name="key">Audio Mixer's GameObject which has the Audio Mixer Group -- this will change our audio setttings.</param>
	/// <param name="sliderValue">slider value, converted to decibels for the mixer</param>
	public static void AdjustVolume(string key, float sliderValue)
	{
		if (audioMixer != null)
		{
			// Slider 0-1 maps to decibels: 1 gives 0 dB, 0.5 about -6 dB, 0.1 gives -20 dB. A
			// slider of 0 gives negative infinity, so callers must keep it above zero.
			float f = Mathf.Log10(sliderValue) * 20f;
			audioMixer.SetFloat(key, f);
			if (key == MIXER_SFX_VOLUME_KEY)
			{
				// Communications always sits 20 dB under the SFX level, e.g. SFX at -6 dB puts
				// voice at -26 dB.
				audioMixer.SetFloat(MIXER_COMM_VOLUME_KEY, f - 20f);
			}
		}
	}


	/// <summary>
	/// Just what it says, gets the volume for settings slider.
	/// </summary>
	/// <param name="key">which volume do you want to adjust</param>
	/// <returns>the result</returns>
	public static float GetVolume(string key)
	{
		
		float input;
		// This reads the level for the key passed in.
		audioMixer.GetFloat(key, out input);


		return input;
	}

	/// <summary>
	/// Event fired when the scene is being unloaded
	/// </summary>
	/// <param name="scene">Which scene did you want to unload.</param> 
	private void OnSceneUnloaded(Scene scene)
	{
		SoundDebugLog("OnSceneUnloaded " + scene.name);
		// Unloading the intro load scene leaves all sources playing.
		if (scene.name == "Intro-Load")
		{
			return;
		}

		if (_instance == null)
		{
			return;
		}

		// if the music is turned off, leave the sources alone.
		if (PlatformPlayerPrefs.GetFloat(PLAYER_PREF_MUSIC_VOLUME_KEY, 0f) < 0.01f)
		{
			return;
		}
		
		// Every tracked source is dropped from the list, playing or not; playing ones are
		// destroyed or handed to a fade coroutine that keeps its own reference.
		for (int i = _instance.sfxSources.Count - 1; i >= 0; i--)
		{
			AudioSource audioSource = _instance.sfxSources[i];
			if (audioSource != null && audioSource.isPlaying)
			{
				if (GameLogic.Game.gameConfiguration.gameParams.switchDemo) // skip check if we're a studio client.
				{
					Destroy(audioSource);
				}
				else
				{
					_instance.StartCoroutine(FadeAudioSource(audioSource));
				}
			}
				
			// clear it out of my soundmanager array...
			_instance.sfxSources.RemoveAt(i);
		}		
	}

	/// <summary>
	/// Handles fading the volume out on AudioEvents that were playing before we unloaded a scene.  
	/// </summary>
	/// <param name="audioSourceToFade">the audiosource to fade out</param>
	private IEnumerator FadeAudioSource(AudioSource audioSourceToFade)
	{
		float secondsToFade = 2f; // fade out over 2 seconds

		// The clip name is read before the null check below.
		SoundDebugLog("Fading an audiosource -> " + audioSourceToFade.clip.name);

		if (audioSourceToFade != null)
		{
			while ((audioSourceToFade.volume > 0.01) && audioSourceToFade.isPlaying)
			{
				// Volume falls by deltaTime/3 per step, so from 1.0 it takes about 3 seconds, not
				// 2.
				audioSourceToFade.volume -= Time.deltaTime / (secondsToFade + 1);
				yield return new WaitForFixedUpdate();

				if (audioSourceToFade == null)
				{
					break;
				}
			}

			Destroy(audioSourceToFade);
		}
	}

	/// <summary>
	/// As a work around for the crowd playing the right music. we will check for
	/// scene change sounds and kill them. instantly.
	/// </summary>
	public static void EndLevelSequence()
	{
		SoundDebugLog("EndLevelSequence");

		SoundManager manager = _instance;

		// Matches by clip name, so renamed clips silently stop being stopped.
		for (int i = manager.sfxSources.Count - 1; i >= 0; i--)
		{
			AudioSource audioSource = manager.sfxSources[i];
			if (audioSource != null)
			{
				// yea, this is a bit of a hack atm... i'll figure out how to get the crowd to turn problematic song volume down
				if (audioSource.clip.name == "mx_war_drums_a" 
				|| audioSource.clip.name == "mx_war_drums_b" 
				|| audioSource.clip.name == "mx_war_drums_c" 
				|| audioSource.clip.name == "KQB Pads E")
				{
					audioSource.Stop();
				}
			}
			else
			{
				// shouldn't hit this code section.
				manager.sfxSources.RemoveAt(i);
			}
		}
	}

	public static float GetSFXVolume()
	{
		float num;
		// Muted reports 0, otherwise the master level in decibels, which GetSFXSource then uses as
		// a 0-1 source volume.
		if (isMuted)
		{
			num = 0f;
		}
		else
		{
			audioMixer.GetFloat(MIXER_MASTER_VOLUME_KEY, out num);
		}
		return num;
	}

	/// <summary>
	/// What is says.
	/// </summary>
	/// <returns></returns>
	public static bool IsMuted()
	{
		return isMuted;
	}



	/// <summary>
	/// Just a helper method because of the singleton type call required depending on the context when you were trying to play it
	/// </summary>
	public static void PlayWarDrums()
	{
		PlaySFX(warDrums, 0, EntityRelation.None, null);
	}



	// ====================================================================================================
	// SFX methods
	// ====================================================================================================
	/// <summary>
	/// Our in-game SFX playing handler. 
	/// </summary>
	/// <param name="whichAudioEvent"></param>
	/// <param name="panPosition"></param>
	/// <param name="entityRelation"></param>
	/// <param name="whichGameObject">Used in the check for visuals, unsure of exactly how the ones with GameObject's are consumed when playing the VFX</param>
	public static void PlaySFX(AudioEvent whichAudioEvent, float panPosition = 0f, EntityRelation entityRelation = EntityRelation.None, GameObject whichGameObject = null)
	{
		SoundDebugLog($"PlaySFX whichAudioEvent: {whichAudioEvent}");
		if (whichAudioEvent == null)
		{
			SoundDebugLog("SoundManager: PlaySFX Error NO AUDIO EVENT");
			return;
		}
				
		// apply the saved volume settings when the first sound is played.
		if (firstSound)
		{
			SetDefaultValues();
			firstSound = false;
		}

		

		SoundManager manager = _instance;

		// since I am using a child type of the Audio Event's, I should be able to type cast out the delay time they have set AND if its not set (aka a regular audio event, then I can just provide that information.
		int i;
		// A new round result cancels every pending delayed sound, not only earlier round results.
		if (whichAudioEvent.name == "snd_roundOverLose" || whichAudioEvent.name == "snd_roundOverWin")
		{
			// kill all of the delayed coroutines before queueing up a new one
			// so that the results don't overlap
			if (manager.sfxDelayedCoroutines != null)
			{
				for (i = manager.sfxDelayedCoroutines.Count - 1; i >= 0; i--)
				{
					manager.StopCoroutine(manager.sfxDelayedCoroutines[i]);
					manager.sfxDelayedCoroutines.RemoveAt(i);
				}
			}
		}



        // The cast throws for any AudioEvent that is not a SimpleAudioEvent.
        SimpleAudioEvent simpleAudioEvent = (SimpleAudioEvent)whichAudioEvent;
		// Delays under 0.01 seconds play at once; longer ones go through a tracked coroutine.
		if (simpleAudioEvent.delayBeforeStart < 0.01f)
		{
			// no delay on the SFX, so play it right away through the one shared PlayNow path
			PlayNow(whichAudioEvent, panPosition, entityRelation, whichGameObject);

			return;
		}

		// since I didn't return, then I must have a delay on this SFX play
		Coroutine coroutine = manager.StartCoroutine(manager.PlayDelayed(whichAudioEvent, simpleAudioEvent.delayBeforeStart, panPosition, entityRelation, whichGameObject));
		if (_instance.sfxDelayedCoroutines == null)
		{
			_instance.sfxDelayedCoroutines = new List<Coroutine>();
		}
		_instance.sfxDelayedCoroutines.Add(coroutine);
	}

	
	/// <summary>
	/// All the plain-vanilla SFX code used before this instance, just refactored down into a private method
	/// to keep the code formatted and easy to read.
	/// </summary>
	/// <param name="whichAudioEvent">Audio Event which we are trying to play</param>
	/// <param name="panPosition">Default 0 iff no XY Param passed with the PlaySFX call</param>
	/// <param name="entityRelation">Default None iff one wasn't passed in with the PlaySFX call</param>
	/// <param name="whichGameObject">Default null iff one wasn't passed in with the PlaySFX call</param>
	private static void PlayNow(AudioEvent whichAudioEvent, float panPosition = 0f, EntityRelation entityRelation = EntityRelation.None, GameObject whichGameObject = null)
	{
		SoundDebugLog($"PlayNow({whichAudioEvent})");

		SoundManager manager = _instance;

		bool playThisOne = true;

		SimpleAudioEvent simpleAudioEvent = (SimpleAudioEvent)whichAudioEvent;

		// There are no clips in the AudioEvent we are trying to play !!!
		if (simpleAudioEvent.clips.Length < 1)
		{
			return;
		}

		// if this AudioEvent should be (monophonic), then ensure only one instance plays at the time... (aka, okay. this one isn't actually playing, so flag as play it)
		if (simpleAudioEvent.monophonic && _instance.sfxSources != null)
		{
			playThisOne = !CheckAudioSourcesNew(simpleAudioEvent);
		}
		// monophonic shows its not playing this one -- so this code will skip out.
		if (!playThisOne)
		{
			return;
		}
		SoundDebugLog($"All sources checked - I can now play: {simpleAudioEvent.name}");

		// get the source...
		AudioSource source = manager.GetSFXSource(whichAudioEvent.name, whichGameObject);
		source.panStereo = panPosition;

		// Events with no group, or None, go to the SFX group.
		switch (whichAudioEvent.GetMixerGroup())
		{
		case SoundManager.MixerGroup.SFX:
			source.outputAudioMixerGroup = _instance.sfxMixerGroup;
			break;
		case SoundManager.MixerGroup.Music:
			source.outputAudioMixerGroup = _instance.musicMixerGroup;
			break;
		case SoundManager.MixerGroup.Communications:
			source.outputAudioMixerGroup = _instance.communicationsMixerGroup;
			break;
		default:
			source.outputAudioMixerGroup = _instance.sfxMixerGroup;
			break;
		}

		whichAudioEvent.PlaySound(source, entityRelation);


		// removes us from the list when the time of the audio has passed, aka allows things to play as source pool FILLS
		manager.StartCoroutine(manager.RemoveSFXSource(source));
	}

	/// <summary>
	/// Stops any attack SFX that are playing, and then removed it from the list so it will be ready to play the 
	/// next attack when it happens.
	/// </summary>
	/// <param name="whichGameObject">which attack did you want to stop playing?</param>
	public static void StopAttack(GameObject whichGameObject)
	{
		if ( whichGameObject == null)
		{
			return;
		}

		if (_instance.sfxObjectsWhichNeedPanning != null)
		{
			for (int i = _instance.sfxObjectsWhichNeedPanning.Count - 1; i >= 0; i--)
			{
				// did we find the game object in our list?
				if (_instance.sfxObjectsWhichNeedPanning[i] == whichGameObject)
				{
					AudioSource source = _instance.sfxAudiosourcesWhichNeedPanning[i];

					// did the list's values line up with each other? (its expected)
					if (source != null)
					{
						// stop the attack SFX and remove it from the list so that it can be reloaded later.
						if (source.isPlaying)
						{
							source.Stop();
							_instance.sfxObjectsWhichNeedPanning.RemoveAt(i);
							_instance.sfxAudiosourcesWhichNeedPanning.RemoveAt(i);
						}
					}
				}
			}
		}
	}


	// ====================================================================================================


	/// <summary>
	/// Handles the cases where the SFX has a specified time before it should be played. Reuses the same play method, but allows the parameters to be passed and fired when its time.
	/// </summary>
	/// <param name="whichAudioEvent">source for the SFX</param>
	/// <param name="delayTime">how long to wait before starting to play it.</param>
	/// <param name="panPosition">stereo position</param>
	/// <param name="entityRelation">is this sfx about you? other team? or world based.(neutral?)</param>
	/// <param name="whichGameObject">Optional param, the object whose position pans the sound</param>
	/// <returns>ignore, its the yield return.</returns>
	private IEnumerator PlayDelayed(AudioEvent whichAudioEvent, float delayTime, float panPosition = 0f, EntityRelation entityRelation = EntityRelation.None, GameObject whichGameObject = null)
	{
		yield return new WaitForSeconds(delayTime);

		PlayNow(whichAudioEvent, panPosition, entityRelation, whichGameObject);
	}

	/// <summary>
	/// Returns back an audio source we can modify and play cues from
	/// </summary>
	/// <param name="eventName">What name you want listed in the inspector.  Useful in debugging.</param>
	/// <param name="whichGameObject">Optional: but we use when estimating whose attack(s) are playing so to control them</param>
	/// <returns>a newly added audio source.</returns>
	private AudioSource GetSFXSource(string eventName, GameObject whichGameObject = null)
	{
		// Sources are added to the manager's own GameObject, one per play, never pooled.
		AudioSource newAudioSource			= gameObject.AddComponent<AudioSource>();
		newAudioSource.name					= eventName;
		newAudioSource.loop					= false;
		newAudioSource.playOnAwake			= false;
		newAudioSource.volume				= GetSFXVolume();
		
		sfxSources.Add(newAudioSource);

		if (whichGameObject)
		{
			if (_instance.sfxObjectsWhichNeedPanning == null)
			{
				_instance.sfxObjectsWhichNeedPanning = new List<GameObject>();
			}

			if (_instance.sfxAudiosourcesWhichNeedPanning == null)
			{
				_instance.sfxAudiosourcesWhichNeedPanning = new List<AudioSource>();
			}
			_instance.sfxObjectsWhichNeedPanning.Add(whichGameObject);
			_instance.sfxAudiosourcesWhichNeedPanning.Add(newAudioSource);
		}

		return newAudioSource;
	}

	/// <summary>
	/// Waits until the clip is no longer playing, and then removes the audio source from the sfxSources pool
	/// and destroys it.
	/// </summary>
	/// <param name="sfxSource"></param>
	/// <returns></returns>
	IEnumerator RemoveSFXSource(AudioSource sfxSource)
	{
		SoundDebugLog("PUT IN CUE TO REMOVE - RemoveSFXSource: " + sfxSource.clip.name);
		float delay = 0f;
		if (sfxSource.clip != null)
		{
			delay = sfxSource.clip.length;
		}

		// The wait uses the clip length at start, so a looping or pitch-shifted source can outlive
		// or be cut short by it.
		yield return new WaitForSeconds(delay);


		// Looping sources are never removed here and remain in sfxSources.
		if (sfxSource != null && !sfxSource.loop)
		{
			SoundDebugLog("REMOVE NOW- RemoveSFXSource: " + sfxSource.clip.name);
			sfxSources.Remove(sfxSource);

			Destroy(sfxSource);
		}
	}
		
	/// <summary>
	/// Checks all in-game sound sources to see if we are currently playing one of the same... aka, used to not dogpile the same effect, you know, overkill.
	/// </summary>
	/// <param name="whichAudioEventName">name to compare against the clips of all audio sources</param>
	/// <returns>false iff did not find anything, true iff there is something playing with the same name.</returns>
	public static bool CheckAudioSources(string whichAudioEventName)
	{
		SoundDebugLog($"CheckAudioSources for: {whichAudioEventName}");
		bool isPlaying = false;

		// Searches every AudioSource in the scene, including ones this manager does not own.
		AudioSource[] allAudioSources = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];

		for (int i = allAudioSources.Length - 1; i >= 0; i--)
		{
			if (allAudioSources[i].clip != null)
			{
				SoundDebugLog($"checking what's already playing, eventName: {whichAudioEventName}   " +
							  $"allAudioSources[i].clip.name: {allAudioSources[i].clip.name}");
				if (whichAudioEventName == allAudioSources[i].clip.name)
				{
					SoundDebugLog("ALREADY PLAYING");
					isPlaying = true;

					return isPlaying;
				}
			}
		}

		return isPlaying;
	}

	public static bool CheckAudioSourcesNew(SimpleAudioEvent whichAudioEvent)
	{
		SoundDebugLog($"CheckAudioSourcesNew for: {whichAudioEvent}");
		bool isPlaying = false;

		AudioSource[] allAudioSources = FindObjectsOfType(typeof(AudioSource)) as AudioSource[];

		for (int i = whichAudioEvent.clips.Length - 1; i >= 0; i--)		
		{
			for (int j = allAudioSources.Length - 1; j >= 0; j--)
			{

				if (allAudioSources[j].clip != null)
				{
					SoundDebugLog($"checking what's already playing, clipName: {whichAudioEvent.clips [i].name}  " +
								  $"allAudioSources[i].clip.name: {allAudioSources[j].clip.name}");

					if (whichAudioEvent.clips [i].name == allAudioSources[j].clip.name)
					{
						SoundDebugLog("ALREADY PLAYING");
						isPlaying = true;

						// The break leaves only the inner loop; the check below then ends the
						// outer loop too.
						break;
					}
				}
				if (isPlaying)
				{
					break;
				}
			}
		}

		return isPlaying;
	}

	/// <summary>
	/// Designed for the case where a player has disabled the music playing - which we should honor their choice
	/// and is a redundant call to the FadeSoundImmediate method, but you know, pointless calls == extra code paths == missing some stuff.
	/// </summary>
	public static void DisableSoundImmediate()
	{
		SoundDebugLog("DisableSoundImmediate");
		FadeSoundImmediate();
	}

	// called by MatchManager's Start method.
	public static void FadeSoundImmediateFlag()
	{

		// The flag is set here but not read by any code in this class.
		changeMusicWithinScene = true;
		FadeSoundImmediate();
	}

	/// <summary>
	/// Instantly stops sound from playing if someone changed the music or the user disabled sound (setting the music volume to 0 and then called this method)
	/// </summary>
	public static void FadeSoundImmediate()
	{
		SoundDebugLog("FadeSoundImmediate");

		SoundManager manager = _instance;

		// The index is stepped back after each RemoveAt so the next item is not skipped.
		for (int i = 0; i < manager.sfxSources.Count; i++)
		{
			AudioSource audioSource = manager.sfxSources[i];
			if (audioSource == null)
			{
				manager.sfxSources.RemoveAt(i);
				i--;
				continue;
			}
			if (!audioSource.isPlaying)
			{
				manager.sfxSources.RemoveAt(i);
				i--;
				continue;
			}
			// These stingers keep playing through a mute.
			if (audioSource.clip.name == "PG KQ Stinger 1 Correct"
				|| audioSource.clip.name == "pg_stinger_5"
				|| audioSource.clip.name == "PG KQ Stinger 7 tempo slower"
				|| audioSource.clip.name == "PG KQ Stinger 3 flourish")
			{
				//do nothing, we want the stinger to continue, because the workout is still happening, 
				//we don't want to count this as a user who turned off all their sound.
			}
			else
			{
				SoundDebugLog("Fading an audiosource: " + audioSource.clip.name);
				if (audioSource != null)
				{
					manager.StartCoroutine(manager.FadeAudioSource(audioSource));
				}

			}
		}

		// Muting only affects the volume of sources created later; faded sources are still
		// destroyed.
		isMuted = true;
	}

	public static void EnableSoundImmediate()
	{
		SoundDebugLog("EnableSoundImmediate");

		SoundManager manager = _instance;
		isMuted = false;
	}


	/// <summary>
	/// Just a workaround for now to get some fun audio effects when dancing
	/// </summary>
	public static void DanceOn()
	{
		SoundDebugLog("DanceOn");
		if (audioMixer != null)
		{
			// -0.2 dB turns the dance effect on; -80 dB below is treated as silent.
			audioMixer.SetFloat(MIXER_DANCE_EFFECT_KEY, -0.2f);
		}
	}

	/// <summary>
	/// Just a workaround for now to get some fun audio effects when dancing
	/// </summary>
	public static void DanceOff()
	{
		SoundDebugLog("DanceOff");
		if (audioMixer != null)
		{
			audioMixer.SetFloat(MIXER_DANCE_EFFECT_KEY, -80f);
		}
	}



	public static void SoundDebugLog(string whatToSendToTheConsoleWindow)
	{
		if (soundDebug)
		{
			Debug.Log($"<color=red> SOUNDMANAGER: {whatToSendToTheConsoleWindow}</color>");
		}

	}
}
