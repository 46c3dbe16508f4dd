// Stand-in for the engine's read-only dictionary of a collectible's variant values.
using System.Collections;
using System.Collections.Generic;

namespace Vintagestory.API.Util
{
    /// <summary>A read-only view whose indexer gives null for a missing key instead of throwing.</summary>
    public class RelaxedReadOnlyDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        readonly IDictionary<TKey, TValue> inner;

        public RelaxedReadOnlyDictionary(IDictionary<TKey, TValue> inner) { this.inner = inner; }

        public TValue this[TKey key] => inner.TryGetValue(key, out var value) ? value : default;
        public IEnumerable<TKey> Keys => inner.Keys;
        public IEnumerable<TValue> Values => inner.Values;
        public int Count => inner.Count;
        public bool ContainsKey(TKey key) => inner.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => inner.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => inner.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
