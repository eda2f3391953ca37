/*
 * Turns objects into JSON with Newtonsoft.Json, either written indented to a UTF-8 file or
 * returned compact as UTF-8 bytes, and reads typed objects back from a platform resource, a stream
 * or a byte array. The resource and byte-array readers both pass their stream to
 * DeserializeFromStream. Its readers close that stream when they are disposed, so a caller's
 * stream can't be reused afterwards.
 */
using System.IO;
using System.Text;
using GameLogic.Interfaces;
using Newtonsoft.Json;

namespace GameLogic.Utility
{
    /// <summary>
    /// Reads and writes the game's JSON (configuration, animation and map data, lobby state, match
    /// stats) with Newtonsoft.Json, as UTF-8.
    /// </summary>
    public static class JsonSerializer
    {
        public static void Serialize(object value, string filePath)
        {
            File.WriteAllText(filePath, JsonConvert.SerializeObject(value, Formatting.Indented), Encoding.UTF8);
        }

        public static byte[] Serialize(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        public static T DeserializeFromResource<T>(IPlatform platform, string name)
        {
            using (Stream stream = platform.LoadResource(name))
            {
                return DeserializeFromStream<T>(stream);
            }
        }

        public static T DeserializeFromStream<T>(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var jsonReader = new JsonTextReader(reader))
            {
                // CreateDefault applies JsonConvert.DefaultSettings when they are set, just as the
                // SerializeObject calls do, so any global settings affect reading and writing
                // alike.
                return Newtonsoft.Json.JsonSerializer.CreateDefault().Deserialize<T>(jsonReader);
            }
        }

        public static T DeserializeFromBytes<T>(byte[] bytes)
        {
            return DeserializeFromStream<T>(new MemoryStream(bytes));
        }
    }
}
