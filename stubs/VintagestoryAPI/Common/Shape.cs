// Stand-in for the engine's shapes: a model's named elements (boxes) and its texture codes, read from JSON.
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public class ShapeElement
    {
        public string Name;
        public double[] From;
        public double[] To;
        public ShapeElement[] Children;
    }

    public class Shape
    {
        public Dictionary<string, AssetLocation> Textures = new Dictionary<string, AssetLocation>();
        public ShapeElement[] Elements;

        /// <summary>The shape at that asset location, or null when there is none.</summary>
        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath)
        {
            var path = shapePath.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            var asset = api.Assets.TryGet(path);
            if (asset == null) return null;
            try { return asset.ToObject<Shape>(); } catch (Newtonsoft.Json.JsonException) { return null; }
        }
    }
}
