// Stand-in for the engine's relaxed dictionary: reading a missing key gives the default (null) instead of throwing.
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class RelaxedReadOnlyDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public new TValue this[TKey key]
        {
            get => key != null && TryGetValue(key, out var value) ? value : default;
            set => base[key] = value;
        }
    }
}
