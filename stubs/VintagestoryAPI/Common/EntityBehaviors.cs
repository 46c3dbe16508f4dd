// Stand-in for the engine's entity tags and entity stats (named stat values made of keyed modifiers).
using System.Collections.Generic;
using System.Linq;
namespace Vintagestory.API.Datastructures
{
    /// <summary>A set of up to 64 entity tags, as bits of the ids the tag registry gives them.</summary>
    public struct TagSetFast
    {
        public ulong Bits;

        public TagSetFast(ulong bits) { Bits = bits; }

        public bool IsEmpty => Bits == 0;

        /// <summary>Every tag of this set is also in the other.</summary>
        public bool IsFullyContainedIn(ref TagSetFast other) => (Bits & other.Bits) == Bits;
    }

    public interface IEntityTagRegistry
    {
        bool TryCreateTagSetAndLogIssues(out TagSetFast tagSet, params string[] tags);
    }
}

namespace Vintagestory.API.Common.Entities
{
    /// <summary>Each stat is a base value of 1 plus the sum of its keyed modifiers.</summary>
    public class EntityStats
    {
        readonly Dictionary<string, Dictionary<string, float>> stats = new Dictionary<string, Dictionary<string, float>>();

        public void Set(string category, string code, float value, bool persistent = false)
        {
            if (!stats.TryGetValue(category, out var mods)) stats[category] = mods = new Dictionary<string, float>();
            mods[code] = value;
        }

        public void Remove(string category, string code)
        {
            if (stats.TryGetValue(category, out var mods)) mods.Remove(code);
        }

        public float GetBlended(string category) => 1 + (stats.TryGetValue(category, out var mods) ? mods.Values.Sum() : 0);

        public bool Has(string category, string code) => stats.TryGetValue(category, out var mods) && mods.ContainsKey(code);
    }
}
