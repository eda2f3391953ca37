using GameLogic.Interfaces;
using Newtonsoft.Json;

namespace GameLogic.Utility
{
    /// <summary>
    /// The game's version, read once from the Version.json resource. A server accepts only clients
    /// whose handshake carries the same version string.
    /// </summary>
    public static class Version
    {
        [JsonObject(MemberSerialization.OptIn)]
        public class VersionInfo
        {
            [JsonProperty] public string version;
        }

        static VersionInfo versionInfo;

        public static VersionInfo GetVersionInfo(IPlatform platform)
        {
            if (versionInfo == null)
            {
                versionInfo = JsonSerializer.DeserializeFromResource<VersionInfo>(platform, "Version.json");
            }
            return versionInfo;
        }

        public static string GetVersion(IPlatform platform)
        {
            return GetVersionInfo(platform).version;
        }
    }
}
