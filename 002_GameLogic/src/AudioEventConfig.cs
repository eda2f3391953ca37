/*
 * Holds the audio event assets, each a file name plus an asset type, that callers look up by named
 * field, loaded from a JSON resource into the static Instance. Init reads the packaged resource
 * and Reload reads the JSON file from disk; both go through LoadFromStream. LoadFromStream
 * deserializes only [JsonProperty] members, then uses reflection to gather every non-null
 * single-asset field into the audioEventAssets list, so callers can walk all assets without naming
 * each field. The list is built on a fresh object and Instance is swapped in only afterwards, so
 * readers of Instance see either the old config or the fully built new one.
 */
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using GameLogic.Utility;
using GameLogic.Interfaces;
using Newtonsoft.Json;

/// <summary>
/// OptIn means only members marked [JsonProperty] are read from JSON; members without it, such as
/// audioEventAssets, are never filled from the file.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class AudioEventConfig
{
    /// <summary>
    /// Resource name without extension; Reload adds the path prefix and ".json", giving
    /// "Assets/Resources/JSON/AudioEventConfig.json".
    /// </summary>
    static string configName = "JSON/AudioEventConfig";
    /// <summary>
    /// Null until Init or Reload completes; each load replaces it with a new object rather than
    /// updating the old one, so references taken earlier keep the previous values.
    /// </summary>
    public static AudioEventConfig Instance;
    /// <summary>
    /// Not a [JsonProperty], so deserialization leaves it as the empty list from this initializer;
    /// LoadFromStream fills it afterwards from the single-asset fields.
    /// </summary>
    public List<AudioEventAssetConfig> audioEventAssets = new List<AudioEventAssetConfig>();

    /// <summary>
    /// Each event field stays null when its key is missing from the JSON, and a null field is left
    /// out of audioEventAssets.
    /// </summary>
    [JsonProperty]
    public AudioEventAssetConfig blessGate;
    [JsonProperty]
    public AudioEventAssetConfig dash;
    [JsonProperty]
    public AudioEventAssetConfig death;
    [JsonProperty]
    public AudioEventAssetConfig depositBerry;
    [JsonProperty]
    public AudioEventAssetConfig dive;
    [JsonProperty]
    public AudioEventAssetConfig endGameShowScore;
    [JsonProperty]
    public AudioEventAssetConfig endGameTextDrop;
    [JsonProperty]
    public AudioEventAssetConfig endGameTextLand;
    [JsonProperty]
    public AudioEventAssetConfig jump;
    [JsonProperty]
    public AudioEventAssetConfig gameover;
    [JsonProperty]
    public AudioEventAssetConfig glance;
    [JsonProperty]
    public AudioEventAssetConfig laserShot;
    [JsonProperty]
    public AudioEventAssetConfig laserShotExplosion;
    [JsonProperty]
    public AudioEventAssetConfig pickUpBerry;

    /// <summary>
    /// queenSpawn, queenSpawnBlue and queenSpawnGold are three independent entries; this class does
    /// no fallback from one to another when one is null.
    /// </summary>
    [JsonProperty]
    public AudioEventAssetConfig queenSpawn;
    [JsonProperty]
    public AudioEventAssetConfig queenSpawnBlue;
    [JsonProperty]
    public AudioEventAssetConfig queenSpawnGold;

    [JsonProperty]
    public AudioEventAssetConfig respawn;
    [JsonProperty]
    public AudioEventAssetConfig respawnBlue;
    [JsonProperty]
    public AudioEventAssetConfig respawnGold;

    [JsonProperty]
    public AudioEventAssetConfig rideSnail;
    [JsonProperty]
    public AudioEventAssetConfig screenShake;
    [JsonProperty]
    public AudioEventAssetConfig snailEat;
    [JsonProperty]
    public AudioEventAssetConfig threeWaysToWin;
    [JsonProperty]
    public AudioEventAssetConfig useGate;
    [JsonProperty]
    public AudioEventAssetConfig wingFlap;

    [JsonProperty]
    public AudioEventAssetConfig mutate;
    [JsonProperty]
    public AudioEventAssetConfig deathGood;
    [JsonProperty]
    public AudioEventAssetConfig deathBad;
    [JsonProperty]
    public AudioEventAssetConfig QueenDeathGood;
    [JsonProperty]
    public AudioEventAssetConfig QueenDeathBad;
    [JsonProperty]
    public AudioEventAssetConfig deathThisPlayer;
    [JsonProperty]
    public AudioEventAssetConfig roundOverWin;
    [JsonProperty]
    public AudioEventAssetConfig roundOverLose;

    [JsonProperty]
    public AudioEventAssetConfig levelBackground;
    [JsonProperty]
    public AudioEventAssetConfig levelStart;

    [JsonProperty]
    public AudioEventAssetConfig mainMenuMusic;
    [JsonProperty]
    public AudioEventAssetConfig throwBerry;
    [JsonProperty]
    public AudioEventAssetConfig runnerPowerUp;
    [JsonProperty]
    public AudioEventAssetConfig warriorBump;
    [JsonProperty]
    public AudioEventAssetConfig gateNeed;
    [JsonProperty]
    public AudioEventAssetConfig gateHold;
    [JsonProperty]
    public AudioEventAssetConfig ourBaseEconClose;
    [JsonProperty]
    public AudioEventAssetConfig ourBaseNeedClear;

    [JsonProperty]
    public AudioEventAssetConfig ourBaseRunningBerries;
    [JsonProperty]
    public AudioEventAssetConfig ourBaseDefending;
    [JsonProperty]
    public AudioEventAssetConfig enemyBaseWatchEcon;

    [JsonProperty]
    public AudioEventAssetConfig enemyBaseGuardingBase;
    [JsonProperty]
    public AudioEventAssetConfig enemyBaseGuardTheirEcon;

    [JsonProperty]
    public AudioEventAssetConfig snailGeneral;
    [JsonProperty]
    public AudioEventAssetConfig snailDefend;
    [JsonProperty]
    public AudioEventAssetConfig snailAttack;

    [JsonProperty]
    public AudioEventAssetConfig attackLance;
    [JsonProperty]
    public AudioEventAssetConfig attackMorningStar;
    [JsonProperty]
    public AudioEventAssetConfig attackSword;
    [JsonProperty]
    public AudioEventAssetConfig shieldSpawn;
    [JsonProperty]
    public AudioEventAssetConfig shieldBreak;

    [JsonProperty]
    public AudioEventAssetConfig offerBerry;
    [JsonProperty]
    public AudioEventAssetConfig maidenSelectionToggle;
    [JsonProperty]
    public AudioEventAssetConfig maidenSelectionSelect;

    [JsonProperty]
    public AudioEventAssetConfig menuToggle;
    [JsonProperty]
    public AudioEventAssetConfig menuSelect;
    [JsonProperty]
    public AudioEventAssetConfig warDrums;

    [JsonProperty]
    public AudioEventAssetConfig voicePTTOn;
    [JsonProperty]
    public AudioEventAssetConfig voicePTTOff;
    [JsonProperty]
    public AudioEventAssetConfig voiceChannelJoin;
    [JsonProperty]
    public AudioEventAssetConfig voiceChannelLeave;

    /// <summary>
    /// acknowledge holds several assets in a list; because its field type is a List, the exact-type
    /// check in LoadFromStream skips it, so its entries never appear in audioEventAssets.
    /// </summary>
    [JsonProperty]
    public List<AudioEventAssetConfig> acknowledge;

    // Warrior Awakes
    [JsonProperty]
    public AudioEventAssetConfig warriorAwakeLance;
    [JsonProperty]
    public AudioEventAssetConfig warriorAwakeMorningStar;
    [JsonProperty]
    public AudioEventAssetConfig warriorAwakeLaser;
    [JsonProperty]
    public AudioEventAssetConfig warriorAwakeSword;
    [JsonProperty]
    public AudioEventAssetConfig warriorAwakeShield;

    // Round over specials
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_hex;
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_hexFamily;
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_headShot;
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_hatTrick;
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_onFire;
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_amore;
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_reunion;
    [JsonProperty]
    public AudioEventAssetConfig roundOverSpecial_nonStopSnail;

    [JsonProperty]
    public AudioEventAssetConfig pointsUp;
    [JsonProperty]
    public AudioEventAssetConfig promotion;

    [JsonProperty]
    public AudioEventAssetConfig tutorialToggle;
    [JsonProperty]
    public AudioEventAssetConfig unlockTutorial;
    [JsonProperty]
    public AudioEventAssetConfig tutorialSelect;
    [JsonProperty]
    public AudioEventAssetConfig textHighlight;
    [JsonProperty]
    public AudioEventAssetConfig promotionQueen;
    [JsonProperty]
    public AudioEventAssetConfig promotionFirst;

    [JsonProperty]
    public AudioEventAssetConfig blackTeamChallenge;
    [JsonProperty]
    public AudioEventAssetConfig blackTeamDefeat;
    [JsonProperty]
    public AudioEventAssetConfig blackTeamDefeatDuringChallenge;
    [JsonProperty]
    public AudioEventAssetConfig blackTeamChallengeWin;
    [JsonProperty]
    public AudioEventAssetConfig blackTeamWin;
    [JsonProperty]
    public AudioEventAssetConfig blackTeam;
    [JsonProperty]
    public AudioEventAssetConfig blackTeamLoseStatus;
    [JsonProperty]
    public AudioEventAssetConfig menuSubtleSoundtrack;
    [JsonProperty]
    public AudioEventAssetConfig blackTeamSoundtrack;
    [JsonProperty]
    public AudioEventAssetConfig skinSelectSoundtrack;
    [JsonProperty]
    public AudioEventAssetConfig skinSelectSoundtrack2;
    [JsonProperty]
    public AudioEventAssetConfig customMatchSoundtrack;
    [JsonProperty]
    public AudioEventAssetConfig tutorialSelectSoundtrack;

    [JsonProperty]
    public AudioEventAssetConfig postMatchSoundtrack;
    [JsonProperty]
    public AudioEventAssetConfig introLoadMusic;

    [JsonProperty]
    public AudioEventAssetConfig danceWarrior;
    [JsonProperty]
    public AudioEventAssetConfig danceQueen;
    [JsonProperty]
    public AudioEventAssetConfig clapWarrior;
    [JsonProperty]
    public AudioEventAssetConfig clapQueen;

    [JsonProperty]
    public AudioEventAssetConfig readyWarrior;
    [JsonProperty]
    public AudioEventAssetConfig readyQueen;
    [JsonProperty]
    public AudioEventAssetConfig readyWarriorOther;
    [JsonProperty]
    public AudioEventAssetConfig readyQueenOther;
    [JsonProperty]
    public AudioEventAssetConfig readyDeselect;

    [JsonProperty]
    public AudioEventAssetConfig simpleNotify;
    [JsonProperty]
    public AudioEventAssetConfig simpleNotifyEscape;

    [JsonProperty]
    public AudioEventAssetConfig victoryMilitary;
    [JsonProperty]
    public AudioEventAssetConfig victoryEconomic;
    [JsonProperty]
    public AudioEventAssetConfig victorySnail;
    
    [JsonProperty]
    public AudioEventAssetConfig allCharactersReady;

    [JsonProperty]
    public AudioEventAssetConfig uiPanelIn;
    [JsonProperty]
    public AudioEventAssetConfig uiPanelOut;

    [JsonProperty]
    public AudioEventAssetConfig friendInvite;
    [JsonProperty]
    public AudioEventAssetConfig friendAccept;
    [JsonProperty]
    public AudioEventAssetConfig friendDecline;
    [JsonProperty]
    public AudioEventAssetConfig friendLeft;
    [JsonProperty]
    public AudioEventAssetConfig friendPanelIn;
    [JsonProperty]
    public AudioEventAssetConfig friendPanelOut;
    [JsonProperty]
    public AudioEventAssetConfig friendProfile;
    [JsonProperty]
    public AudioEventAssetConfig friendGroupDisband;

    [JsonProperty]
    public AudioEventAssetConfig customMatchToggle;
    [JsonProperty]
    public AudioEventAssetConfig customMatchLock;
    [JsonProperty]
    public AudioEventAssetConfig customMatchUnlock;
    [JsonProperty]
    public AudioEventAssetConfig customMatchSelect;
    [JsonProperty]
    public AudioEventAssetConfig noMusicGlue;

    /// <summary>
    /// A new event needs only a public field of type AudioEventAssetConfig marked [JsonProperty];
    /// it is then loaded and picked up into audioEventAssets with no change to LoadFromStream.
    /// </summary>
    [JsonProperty]
    public AudioEventAssetConfig controllerConnect;
    /// <summary>
    /// Category carried by each asset entry; the JSON gives it by name through the converter on
    /// assetType.
    /// </summary>
    public enum AudioEventAssetType
    {
        Other,
        Gameplay,
    }

    /// <summary>
    /// One event entry: a file name and a category. Both keep their defaults, null and Other, when
    /// missing from the JSON, since Other is the enum's zero value.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AudioEventAssetConfig
    {
        [JsonProperty]
        public string fileName;
        /// <summary>
        /// StringEnumConverter reads and writes the enum by member name, so the JSON holds
        /// "Gameplay" rather than 1.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public AudioEventAssetType assetType;
    }

    /// <summary>
    /// Must run before Instance is read, since Instance is null until a load completes; the
    /// resource stream is disposed once parsing ends.
    /// </summary>
    public static void Init(IPlatform platform)
    {
        using (Stream stream = platform.LoadResource(configName, ""))
        {
            LoadFromStream(stream);
        }
    }

    /// <summary>
    /// Reads the current contents of the file under Assets/Resources rather than the packaged
    /// resource, and wraps the bytes in a MemoryStream so the shared loader gets a seekable stream.
    /// </summary>
    public static void Reload(IPlatform platform)
    {
        byte[] bytes = platform.LoadFile("Assets/Resources/" + configName + ".json");
        using (MemoryStream stream = new MemoryStream(bytes))
        {
            LoadFromStream(stream);
        }
    }

    static void LoadFromStream(Stream stream)
    {
        // Rewinds so parsing starts at the first byte even if the caller already read from the
        // stream; this needs a seekable stream, which the MemoryStream from Reload is.
        stream.Seek(0, SeekOrigin.Begin);
        // Deserializes into a local rather than Instance so the asset list is complete before
        // anything can see the object; if parsing throws, Instance keeps its previous value.
        AudioEventConfig audioEventConfig = GameLogic.Utility.JsonSerializer.DeserializeFromStream<AudioEventConfig>(stream);

        // List of all top level fields in the class.
        FieldInfo[] fields = typeof(AudioEventConfig).GetFields();
        // GetFields with no arguments returns the public fields, static ones included; the static
        // Instance and the audioEventAssets list both fail the type check below. Reflection does
        // not promise declaration order, so nothing should rely on the list order matching the
        // field order.
        foreach (FieldInfo field in fields)
        {
            // Exact type comparison: only fields declared as AudioEventAssetConfig count, so a
            // List<AudioEventAssetConfig> or a field of a derived type is skipped.
            if (field.FieldType == typeof(AudioEventAssetConfig))
            {
                AudioEventAssetConfig audioEventAssetConfig = (AudioEventAssetConfig)field.GetValue(audioEventConfig);
                // Fields whose key was absent or null in the JSON are skipped, so the list holds
                // only the events the file actually defines.
                if (audioEventAssetConfig != null)
                {
                    audioEventConfig.audioEventAssets.Add(audioEventAssetConfig);
                }
            }
        }

        // Published last, after the list is filled; a later load builds a new list on a new
        // object, so entries are never appended twice to the same list.
        Instance = audioEventConfig;
    }
}
