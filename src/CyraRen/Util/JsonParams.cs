/*
 * Parses a bridge call's JSON text, which must be an object or Parse throws, and reads its keys as
 * strings.
 */
using Newtonsoft.Json.Linq;

namespace Zaldalia.Flare.Util
{
    /// <summary>Reads the single JSON-object argument that each bridge method takes.</summary>
    public static class JsonParams
    {
        public static JObject Parse(string json) => JObject.Parse(json);

        /// <summary>The key's string value, or null when the key is absent.</summary>
        public static string Get(JObject parsed, string key) => (string)parsed[key];
    }
}
