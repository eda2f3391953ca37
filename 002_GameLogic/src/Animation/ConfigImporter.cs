/*
 * Loads animation clip settings from JSON, with one list of named clips per animated kind. Each
 * list becomes a ConfigMap keyed by state ID and is stored in a static field of the matching
 * animator. Import reads from a platform resource and ImportFromByes reads from a byte array; both
 * deserialize and then call UpdateAnimators. Those static maps are shared by every entity and read
 * by each animator's Update, so an import must come before the first update, and a later import
 * replaces all of them.
 */
using System.IO;
using System.Collections.Generic;
using GameLogic.Interfaces;
using GameLogic.Utility;
using Newtonsoft.Json;

namespace GameLogic.Animation
{
	/// <summary>
	/// name is turned into a state ID when the map is built, and animators compare duration against
	/// the slot's elapsed time.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Config
	{
		[JsonProperty]public string name;
		[JsonProperty]public float duration;
		[JsonProperty]public bool loop;
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class ConfigImporter
	{
		/// <summary>
		/// With opt-in serialization only these JsonProperty fields are filled, and the field names
		/// act as the JSON keys.
		/// </summary>
		[JsonProperty]public List<Config> berryOffering;
		[JsonProperty]public List<Config> berryStacks;
		[JsonProperty]public List<Config> brokenShield;
		[JsonProperty]public List<Config> runner;
		[JsonProperty]public List<Config> warrior;
		[JsonProperty]public List<Config> warriorWings;
		[JsonProperty]public List<Config> queen;
		[JsonProperty]public List<Config> queenWings;
		[JsonProperty]public List<Config> dust;
		[JsonProperty]public List<Config> laserMuzzleShot;
		[JsonProperty]public List<Config> laserShot;
		[JsonProperty]public List<Config> laserWeapon;
		[JsonProperty]public List<Config> shield;
		[JsonProperty]public List<Config> snail;
		[JsonProperty]public List<Config> queenSpawn;
		[JsonProperty]public List<Config> morningStarAttack;
		[JsonProperty]public List<Config> transformGate;
		[JsonProperty]public List<Config> transformGateUpgrade;

		public static ConfigImporter LoadConfig(IPlatform platform, string filePath)
		{
			ConfigImporter config;

			// The using block disposes the resource stream after deserializing, even when
			// deserialization throws.
			using (Stream stream = platform.LoadResource(filePath))
			{
				config = DeserializeFromStream(stream);
			}

			return config;
		}
		
		public static void Import(States animationStates, IPlatform platform, string filePath)
		{
			ConfigImporter config = LoadConfig(platform, filePath);
			UpdateAnimators(animationStates, config);
		}

		public static void ImportFromByes(States animationStates, byte[] bytes)
		{
			MemoryStream stream = new MemoryStream(bytes);                                                                           
			stream.Seek(0, SeekOrigin.Begin);
			
			ConfigImporter config = DeserializeFromStream(stream);
			UpdateAnimators(animationStates, config);
		}

		private static void UpdateAnimators(States animationStates, ConfigImporter config)
		{
			Game.staticLogger.Debug("Updating animation configuration");

			// Runner gets a second map from berryOffering; warrior and queen each get separate
			// body and wing maps.
			BerryStackAnimator.configMap = CreateConfigMap(animationStates, config.berryStacks);
			RunnerAnimator.configMap = CreateConfigMap(animationStates, config.runner);
			RunnerAnimator.berryOfferingConfigMap = CreateConfigMap(animationStates, config.berryOffering);
			WarriorAnimator.bodyConfigMap = CreateConfigMap(animationStates, config.warrior);
			WarriorAnimator.wingsConfigMap = CreateConfigMap(animationStates, config.warriorWings);
			QueenAnimator.bodyConfigMap = CreateConfigMap(animationStates, config.queen);
			QueenAnimator.wingsConfigMap = CreateConfigMap(animationStates, config.queenWings);
			DustAnimator.configMap = CreateConfigMap(animationStates, config.dust);
			LaserMuzzleFlashAnimator.configMap = CreateConfigMap(animationStates, config.laserMuzzleShot);
			LaserShotAnimator.configMap = CreateConfigMap(animationStates, config.laserShot);
			LaserWeaponAnimator.configMap = CreateConfigMap(animationStates, config.laserWeapon);
			ShieldAnimator.configMap = CreateConfigMap(animationStates, config.shield);
			SnailAnimator.configMap = CreateConfigMap(animationStates, config.snail);
			QueenSpawnAnimator.configMap = CreateConfigMap(animationStates, config.queenSpawn);
			TransformGateAnimator.gateConfigMap = CreateConfigMap(animationStates, config.transformGate);
			TransformGateAnimator.upgradeConfigMap = CreateConfigMap(animationStates, config.transformGateUpgrade);
		}

		public static ConfigImporter DeserializeFromStream(Stream stream)
		{
			ConfigImporter state = GameLogic.Utility.JsonSerializer.DeserializeFromStream<ConfigImporter>(stream);
			return state;
		}

		private static ConfigMap CreateConfigMap(States animationStates, List<Config> configs)
		{
			ConfigMap map = new ConfigMap();
			
			for (int i = 0; i < configs.Count; i++)
			{
				Config config = configs[i];
				// Because this assigns through the indexer, two clips that resolve to the same
				// state ID do not throw; the later one in the list wins. configs must not be null,
				// since its Count is read.
				map[animationStates.StateNameToID(config.name)] = config;
			}

			return map;
		}
	}
}
