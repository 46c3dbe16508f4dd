// Stand-in for the engine's JSON patches: assets/<domain>/patches/*.json change other assets' JSON before types are made.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Host
{
    public static class JsonPatcher
    {
        /// <summary>The asset's JSON with every patch for it applied: ops add, replace and remove on "/key/key" paths.</summary>
        public static JObject Load(AssetManager assets, IAsset asset)
        {
            var json = JObject.Parse(asset.ToText());
            foreach (var patchFile in assets.GetMany("patches/"))
            {
                foreach (var patch in JArray.Parse(patchFile.ToText()).OfType<JObject>())
                {
                    var file = AssetLocation.Create((string)patch["file"], patchFile.Location.Domain);
                    if (!file.WithPathAppendixOnce(".json").Equals(asset.Location)) continue;
                    var keys = ((string)patch["path"]).Trim('/').Split('/');
                    var parent = keys.Take(keys.Length - 1).Aggregate((JToken)json, (token, key) => token?[key]) as JObject;
                    if (parent == null) continue;
                    if ((string)patch["op"] == "remove") parent.Remove(keys[^1]);
                    else parent[keys[^1]] = patch["value"]?.DeepClone();
                }
            }
            return json;
        }
    }
}
