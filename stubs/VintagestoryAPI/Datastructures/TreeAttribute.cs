// Stand-in for the engine's attribute trees: they store and return values, keys case-sensitive.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    /// <summary>
    /// The stub interface has only GetValue and Clone. The engine's IAttribute also declares binary
    /// serialization (ToBytes, FromBytes) and an attribute id, so no attribute here can be written
    /// to or read back from bytes.
    /// </summary>
    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    /// <summary>A single value held in a tree.</summary>
    public class ScalarAttribute<T> : IAttribute
    {
        public T value;
        public ScalarAttribute() { }
        public ScalarAttribute(T value) { this.value = value; }
        public object GetValue() => value;
        public virtual IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override string ToString() => value?.ToString() ?? "";
    }

    public class StringAttribute : ScalarAttribute<string> { public StringAttribute() { } public StringAttribute(string v) : base(v) { } }
    public class IntAttribute : ScalarAttribute<int> { public IntAttribute() { } public IntAttribute(int v) : base(v) { } }
    public class LongAttribute : ScalarAttribute<long> { public LongAttribute() { } public LongAttribute(long v) : base(v) { } }
    public class FloatAttribute : ScalarAttribute<float> { public FloatAttribute() { } public FloatAttribute(float v) : base(v) { } }
    public class DoubleAttribute : ScalarAttribute<double> { public DoubleAttribute() { } public DoubleAttribute(double v) : base(v) { } }
    public class BoolAttribute : ScalarAttribute<bool> { public BoolAttribute() { } public BoolAttribute(bool v) : base(v) { } }
    public class ByteArrayAttribute : ScalarAttribute<byte[]> { public ByteArrayAttribute() { } public ByteArrayAttribute(byte[] v) : base(v) { } }

    public class ItemstackAttribute : ScalarAttribute<ItemStack>
    {
        public ItemstackAttribute() { }
        public ItemstackAttribute(ItemStack v) : base(v) { }
        public override IAttribute Clone() => new ItemstackAttribute(value?.Clone());
    }

    public partial interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        string GetString(string key, string defaultValue = null);
        void SetString(string key, string value);
        int GetInt(string key, int defaultValue = 0);
        void SetInt(string key, int value);
        long GetLong(string key, long defaultValue = 0);
        void SetLong(string key, long value);
        float GetFloat(string key, float defaultValue = 0);
        void SetFloat(string key, float value);
        double GetDouble(string key, double defaultValue = 0);
        void SetDouble(string key, double value);
        bool GetBool(string key, bool defaultValue = false);
        void SetBool(string key, bool value);
        byte[] GetBytes(string key, byte[] defaultValue = null);
        void SetBytes(string key, byte[] value);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        void SetItemstack(string key, ItemStack value);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        new ITreeAttribute Clone();
        /// <summary>The tree as JSON.</summary>
        Newtonsoft.Json.Linq.JToken ToJsonToken();
        /// <summary>A number held under the key as int, whatever its stored type.</summary>
        int GetAsInt(string key, int defaultValue = 0);

        void MarkPathDirty(string path);
    }

    public partial class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, IAttribute> attributes = new Dictionary<string, IAttribute>();

        public IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var v) ? v : null;
            set => attributes[key] = value;
        }

        public int Count => attributes.Count;
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public void RemoveAttribute(string key) => attributes.Remove(key);

        T Get<T>(string key, T defaultValue) => attributes.TryGetValue(key, out var v) && v.GetValue() is T t ? t : defaultValue;

        public string GetString(string key, string defaultValue = null) => Get(key, defaultValue);
        public void SetString(string key, string value) => attributes[key] = new StringAttribute(value);
        public int GetInt(string key, int defaultValue = 0) => attributes.TryGetValue(key, out var v) && v.GetValue() is long l ? (int)l : Get(key, defaultValue);
        public void SetInt(string key, int value) => attributes[key] = new IntAttribute(value);
        public long GetLong(string key, long defaultValue = 0) => attributes.TryGetValue(key, out var v) && v.GetValue() is int i ? i : Get(key, defaultValue);
        public void SetLong(string key, long value) => attributes[key] = new LongAttribute(value);
        public float GetFloat(string key, float defaultValue = 0) => attributes.TryGetValue(key, out var v) && v.GetValue() is double d ? (float)d : Get(key, defaultValue);
        public void SetFloat(string key, float value) => attributes[key] = new FloatAttribute(value);
        public double GetDouble(string key, double defaultValue = 0) => attributes.TryGetValue(key, out var v) && v.GetValue() is float f ? f : Get(key, defaultValue);
        public void SetDouble(string key, double value) => attributes[key] = new DoubleAttribute(value);
        public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => attributes[key] = new BoolAttribute(value);
        public byte[] GetBytes(string key, byte[] defaultValue = null) => Get(key, defaultValue);
        public void SetBytes(string key, byte[] value) => attributes[key] = new ByteArrayAttribute(value);
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => Get(key, defaultValue);
        public void SetItemstack(string key, ItemStack value) => attributes[key] = new ItemstackAttribute(value);
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;

        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (this[key] is ITreeAttribute tree) return tree;
            var added = new TreeAttribute();
            attributes[key] = added;
            return added;
        }

        public object GetValue() => this;
        IAttribute IAttribute.Clone() => Clone();

        public virtual ITreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var pair in attributes) copy.attributes[pair.Key] = pair.Value?.Clone();
            return copy;
        }

        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "{" + string.Join(", ", attributes.Select(p => p.Key + ": " + p.Value)) + "}";

        public Newtonsoft.Json.Linq.JToken ToJsonToken()
        {
            var obj = new Newtonsoft.Json.Linq.JObject();
            foreach (var pair in attributes)
                obj[pair.Key] = pair.Value is ITreeAttribute tree ? tree.ToJsonToken() : Newtonsoft.Json.Linq.JToken.FromObject(pair.Value?.GetValue()?.ToString() ?? "");
            return obj;
        }

        public int GetAsInt(string key, int defaultValue = 0)
            => attributes.TryGetValue(key, out var v) && v.GetValue() is System.IConvertible c && !(c is string) ? System.Convert.ToInt32(c) : defaultValue;
        /// <summary>Paths changed since the last sync, for the host to send to the other side.</summary>
        public readonly HashSet<string> DirtyPaths = new HashSet<string>();
        public void MarkPathDirty(string path) => DirtyPaths.Add(path);
    }
}
