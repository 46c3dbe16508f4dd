// Stand-in for the engine's JsonObject: a thin wrapper around a Newtonsoft token.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures
{
    public class JsonObject
    {
        public JToken Token { get; }

        public JsonObject(JToken token) { Token = token; }

        public JsonObject this[string key] => new JsonObject(Token is JObject obj ? obj[key] : null);
        public bool Exists => Token != null && Token.Type != JTokenType.Null;
        public bool KeyExists(string key) => Token is JObject obj && obj.ContainsKey(key);

        public string AsString(string defaultValue = null) => Exists && Token is JValue ? Token.ToObject<string>() : defaultValue;
        public int AsInt(int defaultValue = 0) => Try(() => Token.ToObject<int>(), defaultValue);
        public long AsLong(long defaultValue = 0) => Try(() => Token.ToObject<long>(), defaultValue);
        public float AsFloat(float defaultValue = 0) => Try(() => Token.ToObject<float>(), defaultValue);
        public double AsDouble(double defaultValue = 0) => Try(() => Token.ToObject<double>(), defaultValue);
        public bool AsBool(bool defaultValue = false) => Try(() => Token.ToObject<bool>(), defaultValue);
        public T AsObject<T>(T defaultValue = default) => Try(() => Token.ToObject<T>(), defaultValue);
        public JsonObject[] AsArray() => Token is JArray arr ? Array.ConvertAll(arr.ToArray(), t => new JsonObject(t)) : null;
        public string[] AsStringArray(string[] defaultValue = null) => Try(() => Token.ToObject<string[]>(), defaultValue);

        T Try<T>(Func<T> read, T defaultValue)
        {
            if (!Exists) return defaultValue;
            try { return read(); } catch (Exception) { return defaultValue; }
        }

        public override string ToString() => Token?.ToString() ?? "";

        public bool IsTrue(string attrName) => this[attrName].AsBool(false);
        /// <summary>
        /// In this stub, defaultDomain is ignored; the engine uses it as the domain for asset codes
        /// that are read without one.
        /// </summary>
        public T[] AsArray<T>(T[] defaultValue = null, string defaultDomain = null) => Try(() => Token.ToObject<T[]>(), defaultValue);
    }
}
