/*
 * Loads per-sound playback settings, each a file name with volume and pitch bounds, from a JSON
 * resource into the static Instance. Init reads the packaged resource and Reload reads the JSON
 * file under Assets/Resources. Both rewind the stream and deserialize it, replacing Instance with
 * a new object.
 */
using System.IO;
using GameLogic.Utility;
using GameLogic.Interfaces;
using Newtonsoft.Json;

/// <summary>
/// OptIn means only [JsonProperty] members are filled from JSON; a clip whose key is missing stays
/// null.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public class AudioConfig
{
    static string configName = "JSON/AudioConfig";
    public static AudioConfig Instance;

    [JsonProperty]
    public AudioClipConfig blessGate;
    [JsonProperty]
    public AudioClipConfig dash;
    [JsonProperty]
    public AudioClipConfig death;
    [JsonProperty]
    public AudioClipConfig depositBerry;
    [JsonProperty]
    public AudioClipConfig dive;
    [JsonProperty]
    public AudioClipConfig endGameShowScore;
    [JsonProperty]
    public AudioClipConfig endGameTextDrop;
    [JsonProperty]
    public AudioClipConfig endGameTextLand;
    [JsonProperty]
    public AudioClipConfig jump;
    [JsonProperty]
    public AudioClipConfig gameover;
    [JsonProperty]
    public AudioClipConfig glance;
    [JsonProperty]
    public AudioClipConfig laserShot;
    [JsonProperty]
    public AudioClipConfig laserShotExplosion;
    [JsonProperty]
    public AudioClipConfig pickUpBerry;
    [JsonProperty]
    public AudioClipConfig queenSpawn;
    [JsonProperty]
    public AudioClipConfig respawn;
    [JsonProperty]
    public AudioClipConfig rideSnail;
    [JsonProperty]
    public AudioClipConfig screenShake;
    [JsonProperty]
    public AudioClipConfig snailEat;
    [JsonProperty]
    public AudioClipConfig threeWaysToWin;
    [JsonProperty]
    public AudioClipConfig useGate;
    [JsonProperty]
    public AudioClipConfig wingFlap;

    /// <summary>
    /// Each bound is read as given; a missing bound stays 0 and a missing fileName stays null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AudioClipConfig
    {
        [JsonProperty]
        public string fileName;
        [JsonProperty]
        public float volumeMin;
        [JsonProperty]
        public float volumeMax;       
        [JsonProperty]
        public float pitchMin;
        [JsonProperty]
        public float pitchMax;
    }


    public static void Init(IPlatform platform)
    {
        using (Stream stream = platform.LoadResource(configName, ""))
        {
            LoadFromStream(stream);
        }
    }

    /// <summary>
    /// Builds the path from configName, giving "Assets/Resources/JSON/AudioConfig.json", and wraps
    /// the bytes in a MemoryStream so the loader can seek.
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
        // Rewinds so parsing starts at the beginning; if deserialization throws, Instance keeps
        // its previous value.
        stream.Seek(0, SeekOrigin.Begin);
        Instance = GameLogic.Utility.JsonSerializer.DeserializeFromStream<AudioConfig>(stream);
    }
}
