// Stand-in for the game's Vintagestory.API.Datastructures: tree attributes that store and clone, JSON values over JToken.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface IAttribute { }

    /// <summary>A dictionary whose indexer answers the default value for a missing key, as a block's Variant does.</summary>
    public class VariantDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public VariantDictionary() { }
        public VariantDictionary(IDictionary<TKey, TValue> values) : base(values) { }
        public new TValue this[TKey key] => TryGetValue(key, out var value) ? value : default;
    }

    public interface ITreeAttribute : IEnumerable<KeyValuePair<string, object>>
    {
        object this[string key] { get; set; }
        int Count { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        void SetInt(string key, int value);
        int GetInt(string key, int defaultValue = 0);
        int GetAsInt(string key, int defaultValue = 0);
        int? TryGetInt(string key);
        void SetFloat(string key, float value);
        float GetFloat(string key, float defaultValue = 0);
        float? TryGetFloat(string key);
        void SetBool(string key, bool value);
        bool GetBool(string key, bool defaultValue = false);
        bool? TryGetBool(string key);
        bool GetAsBool(string key, bool defaultValue = false);
        void SetString(string key, string value);
        string GetString(string key, string defaultValue = null);
        void SetBytes(string key, byte[] value);
        byte[] GetBytes(string key, byte[] defaultValue = null);
        void SetItemstack(string key, ItemStack stack);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        ITreeAttribute Clone();
    }

    public class TreeAttribute : ITreeAttribute, IAttribute
    {
        /// <summary>
        /// Values are held as plain objects, so the indexer returns the raw int, string or tree;
        /// the game's tree wraps each value in an IAttribute and its indexer gives that wrapper.
        /// </summary>
        protected readonly Dictionary<string, object> values = new();

        public object this[string key] { get => values.GetValueOrDefault(key); set => values[key] = value; }
        public int Count => values.Count;
        public bool HasAttribute(string key) => values.ContainsKey(key);
        public void RemoveAttribute(string key) { values.Remove(key); OnModified(key); }
        protected virtual void OnModified(string key) { }
        void Set(string key, object value) { values[key] = value; OnModified(key); }

        public void SetInt(string key, int value) => Set(key, value);
        public int GetInt(string key, int defaultValue = 0) => TryGetInt(key) ?? defaultValue;
        public int GetAsInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) ? v switch
        {
            int i => i, long l => (int)l, float f => (int)f, double d => (int)d, bool b => b ? 1 : 0, string s when int.TryParse(s, out var p) => p, _ => defaultValue
        } : defaultValue;
        public int? TryGetInt(string key) => values.TryGetValue(key, out var v) && v is int i ? i : null;
        public void SetFloat(string key, float value) => Set(key, value);
        public float GetFloat(string key, float defaultValue = 0) => TryGetFloat(key) ?? defaultValue;
        public float? TryGetFloat(string key) => values.TryGetValue(key, out var v) && v is float f ? f : null;
        public void SetBool(string key, bool value) => Set(key, value);
        public bool GetBool(string key, bool defaultValue = false) => TryGetBool(key) ?? defaultValue;
        public bool? TryGetBool(string key) => values.TryGetValue(key, out var v) && v is bool b ? b : null;
        public bool GetAsBool(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) ? v switch
        {
            bool b => b, int i => i != 0, string s => s == "true" || s == "1", _ => defaultValue
        } : defaultValue;
        public void SetString(string key, string value) => Set(key, value);
        public string GetString(string key, string defaultValue = null) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public void SetBytes(string key, byte[] value) => Set(key, value);
        public byte[] GetBytes(string key, byte[] defaultValue = null) => values.TryGetValue(key, out var v) && v is byte[] b ? b : defaultValue;
        public void SetItemstack(string key, ItemStack stack) => Set(key, stack?.Clone());
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => values.TryGetValue(key, out var v) && v is ItemStack s ? s : defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => values.GetValueOrDefault(key) as ITreeAttribute;
        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (GetTreeAttribute(key) is { } t) return t;
            var n = new TreeAttribute();
            values[key] = n;
            return n;
        }

        public virtual ITreeAttribute Clone()
        {
            var t = new TreeAttribute();
            CopyInto(t);
            return t;
        }

        protected void CopyInto(TreeAttribute t)
        {
            foreach (var (k, v) in values)
                t.values[k] = v switch { ITreeAttribute a => a.Clone(), ItemStack s => s.Clone(), byte[] b => (byte[])b.Clone(), IntArrayAttribute ia => new IntArrayAttribute((int[])ia.value.Clone()), _ => v };
        }

        /// <summary>Points every stack in this tree at the given world's own block or item of the same id.</summary>
        public void ResolveStacks(IWorldAccessor world)
        {
            foreach (var v in values.Values)
                if (v is ItemStack s) s.ResolveBlockOrItem(world);
                else if (v is TreeAttribute t) t.ResolveStacks(world);
        }

        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            Write(w);
            return ms.ToArray();
        }

        public static TreeAttribute FromBytes(byte[] data)
        {
            using var r = new BinaryReader(new MemoryStream(data ?? new byte[0]));
            return data == null || data.Length == 0 ? new TreeAttribute() : Read(r);
        }

        void Write(BinaryWriter w)
        {
            w.Write(values.Count);
            foreach (var (k, v) in values)
            {
                w.Write(k);
                switch (v)
                {
                    case int i: w.Write((byte)1); w.Write(i); break;
                    case long l: w.Write((byte)2); w.Write(l); break;
                    case float f: w.Write((byte)3); w.Write(f); break;
                    case double d: w.Write((byte)4); w.Write(d); break;
                    case bool b: w.Write((byte)5); w.Write(b); break;
                    case string s: w.Write((byte)6); w.Write(s); break;
                    case byte[] bytes: w.Write((byte)7); w.Write(bytes.Length); w.Write(bytes); break;
                    case TreeAttribute t: w.Write((byte)8); t.Write(w); break;
                    case ItemStack st: w.Write((byte)9); w.Write((int)st.Class); w.Write(st.Id); w.Write(st.StackSize); ((TreeAttribute)st.Attributes).Write(w); break;
                    case IntArrayAttribute ia: w.Write((byte)10); w.Write(ia.value.Length); foreach (var x in ia.value) w.Write(x); break;
                    default: w.Write((byte)0); break;
                }
            }
        }

        static TreeAttribute Read(BinaryReader r)
        {
            var t = new TreeAttribute();
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                string k = r.ReadString();
                t.values[k] = r.ReadByte() switch
                {
                    1 => r.ReadInt32(), 2 => r.ReadInt64(), 3 => r.ReadSingle(), 4 => r.ReadDouble(), 5 => r.ReadBoolean(), 6 => r.ReadString(),
                    7 => r.ReadBytes(r.ReadInt32()), 8 => Read(r),
                    9 => new ItemStack { Class = (EnumItemClass)r.ReadInt32(), Id = r.ReadInt32(), StackSize = r.ReadInt32(), Attributes = Read(r) },
                    10 => new IntArrayAttribute(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray()),
                    _ => null
                };
            }
            return t;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => values.GetEnumerator();
    }

    public class IntArrayAttribute : IAttribute
    {
        public int[] value;
        public IntArrayAttribute(int[] value) { this.value = value; }
    }

    /// <summary>A tree attribute whose changes are marked for sending to the other side.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        public bool Dirty;
        /// <summary>
        /// Only one flag is set, for any key; the game's synced tree also tracks which paths
        /// changed and calls listeners registered for them.
        /// </summary>
        protected override void OnModified(string key) => Dirty = true;
    }

    public class JsonObject
    {
        readonly JToken token;
        public JsonObject(JToken token) { this.token = token; }
        public JsonObject this[string key] => new JsonObject((token as JObject)?[key]);
        public bool Exists => token != null && token.Type != JTokenType.Null;
        public string AsString(string defaultValue = null) => Exists ? token.ToString() : defaultValue;
        public bool AsBool(bool defaultValue = false) => Exists && token.Type is JTokenType.Boolean or JTokenType.String ? (bool)token : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists && token.Type is JTokenType.Integer or JTokenType.Float ? (int)token : defaultValue;
        public T AsObject<T>(T defaultValue = default) => Exists ? token.ToObject<T>() : defaultValue;
        public override string ToString() => token?.ToString(Formatting.None);
    }
}
