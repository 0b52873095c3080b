/*
 * Null-safe readers for the JSON objects exchanged with the engine and the panel, and the one-line
 * serializer of the JSON-lines protocol. Every reader accepts a null object or a missing key and
 * answers null (or the given default) instead of throwing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brironix.VisualStudio.Core.Util
{
    public static class Json
    {
        /// <summary>Parses one line; anything that is not a JSON object gives null.</summary>
        public static JObject? ParseObject(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return JToken.Parse(text) as JObject; }
            catch (JsonException) { return null; }
        }

        /// <summary>One compact line, with no line break inside.</summary>
        public static string Line(JObject obj) => obj.ToString(Formatting.None);

        private static JToken? Get(JObject? obj, string key)
        {
            if (obj == null) return null;
            var token = obj[key];
            return token == null || token.Type == JTokenType.Null ? null : token;
        }

        public static string? Str(JObject? obj, string key)
        {
            var token = Get(obj, key);
            if (token == null || token is JContainer) return null;
            return token.Type == JTokenType.String ? (string?)token : token.ToString(Formatting.None);
        }

        public static string StrOr(JObject? obj, string key, string fallback) => Str(obj, key) ?? fallback;

        /// <summary>True only for a JSON true (or the string "true").</summary>
        public static bool Bool(JObject? obj, string key)
        {
            var token = Get(obj, key);
            if (token == null) return false;
            if (token.Type == JTokenType.Boolean) return (bool)token;
            return token.Type == JTokenType.String && string.Equals((string?)token, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static long? Long(JObject? obj, string key)
        {
            var token = Get(obj, key);
            if (token == null) return null;
            switch (token.Type)
            {
                case JTokenType.Integer: return (long)token;
                case JTokenType.Float: return (long)Math.Round((double)token);
                case JTokenType.String:
                    long value;
                    return long.TryParse((string?)token, out value) ? value : (long?)null;
                default: return null;
            }
        }

        public static JObject? Obj(JObject? obj, string key) => Get(obj, key) as JObject;

        public static JArray? Arr(JObject? obj, string key) => Get(obj, key) as JArray;
    }
}
