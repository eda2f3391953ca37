/*
 * Drives a berry's trail and impact sounds from the entity state kept for visuals. Awake finds the
 * EntityState and loads the sound, and Start attaches a TrailEffect. Each Update then shows the
 * trail only while the berry is thrown, and compares the glance type with last frame's flags to
 * play a sound when it turns to Bump or Regular. All berries share one static ColorShift for their
 * trails.
 */
using BradeVik.KillerQueenX;
using UnityEngine;
using GameLogic;

public class Berry : MonoBehaviour
{
	private TrailEffect trailEffect;
	private EntityState entityState;

	private bool didBump;
	private bool didGlance;

	private AudioEvent bumpEvent;

	private bool firstUpdateComplete;

	/// <summary>
	/// Read fresh on each access and may be null, so every use in Update checks it first.
	/// </summary>
	private Entity entity
	{
		get
		{
			return entityState.entityStateForVisuals;
		}
	}


	/// <summary>
	/// Built once in the static constructor and shared by every Berry's trail, so changing it
	/// affects all berries.
	/// </summary>
	public static ColorShift colorShift;

	static Berry()
	{
		// Each band holds six colors, one per entry of colorIndex.
		colorShift = new ColorShift
		{
			colorIndex = new Vector4[]
			{
				(Color)new Color32(6, 10, 25, 255),
				(Color)new Color32(44, 79, 136, 255),
				(Color)new Color32(55, 94, 212, 255),
				(Color)new Color32(143, 44, 244, 255),
				new Vector4(0.56078434f, 0.18333334f, 0.95686275f, 1f),
				(Color)new Color32(251, 240, 255, 255),
			},
			firstBand = new Vector4[]
			{
				//default
				(Color)new Color32(188, 0, 255, 255),
				(Color)new Color32(222, 0, 255, 255),
				(Color)new Color32(255, 0, 255, 255),
				(Color)new Color32(255, 137, 255, 255),
				(Color)new Color32(255, 137, 255, 255),
				(Color)new Color32(255, 137, 255, 255)
			},
			secondBand = new Vector4[]
			{
				//default
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(92, 0, 255, 255),
				(Color)new Color32(150, 0, 255, 255),
				(Color)new Color32(150, 0, 255, 255),
				(Color)new Color32(255, 0, 255, 255),
				(Color)new Color32(255, 0, 255, 255)
			},
			thirdBand = new Vector4[]
			{
				//default
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(212, 0, 255, 255),
				(Color)new Color32(212, 0, 255, 255)
			},
			fourthBand = new Vector4[]
			{
				//default
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255),
				(Color)new Color32(50, 0, 255, 255)
			}
		};

	}
	
	private void Start()
	{
		// Update writes to trailEffect, so it relies on Start having run, as Unity ensures before
		// the first Update.
		trailEffect = gameObject.AddComponent<TrailEffect>();
		trailEffect.spriteRendererToTrail = GetComponent<SpriteRenderer>();
		trailEffect.colorShift = colorShift;
		trailEffect.faderMaxLifetime = .15f;
		trailEffect.spawnInterval = .02f;
		trailEffect.highlightDuration = .1f;
	}

	public void Awake()
	{
		entityState = GetComponent<EntityState>();

		bumpEvent = GameManager.GMInstance.assetSystem.LoadAudioEvent(AudioEventConfig.Instance.warriorBump);
	}

	private void Update()
	{
		// The trail is off on frames where entityStateForVisuals is null.
		trailEffect.active = entity != null && entity.isThrownBerry;

		if (entity != null)
		{
			// Skips sounds on the first frame that has an entity, so a berry that already starts
			// in Bump or Regular stays silent while the flags below still record that state.
			if (firstUpdateComplete)
			{
				if (didBump == false && entity.glanceType == Entity.GlanceType.Bump)
				{
					// Sounds play only on the frame the glance type changes to Bump or Regular, not
					// while it holds.
					SoundManager.PlaySFX(bumpEvent, BradeVik.KillerQueenX.Extensions.Vector2Extensions.ToUnityV2(entity.pos).x / 22f); // assumes level is 22 units wide
				}

				if (didGlance == false && entity.glanceType == Entity.GlanceType.Regular)
				{
					// Regular glances reuse bumpEvent, and the pan is x over 22, so x = 11 pans to
					// 0.5 and x = 0 to center.
					SoundManager.PlaySFX(bumpEvent, BradeVik.KillerQueenX.Extensions.Vector2Extensions.ToUnityV2(entity.pos).x / 22f); // assumes level is 22 units wide
				}
			}

			// Flags change only on frames with an entity, so a null frame in between cannot
			// retrigger a sound for an unchanged glance.
			didBump = Entity.GlanceType.Bump == entity.glanceType;
			didGlance = Entity.GlanceType.Regular == entity.glanceType;
			firstUpdateComplete = true;
		}
	}
}
