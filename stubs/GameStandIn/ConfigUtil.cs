// Stand-in for the game's Vintagestory.API.Config (Lang) and Vintagestory.API.Util helpers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        /// <summary>Translations by full key, "domain:key"; filled by the host from each domain's lang/en.json.</summary>
        internal static readonly Dictionary<string, string> Entries = new();

        public static string Get(string key, params object[] args)
        {
            string full = key.Contains(':') ? key : "game:" + key;
            var text = Entries.GetValueOrDefault(full) ?? key;
            return args.Length > 0 ? string.Format(text, args) : text;
        }
    }
}

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, params T[] values) => (array ?? new T[0]).Concat(values ?? new T[0]).ToArray();
        public static T[] Remove<T>(this T[] array, T value) => array.Where(v => !Equals(v, value)).ToArray();
    }

    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> createHandler)
        {
            if (api.ObjectCache.TryGetValue(key, out var v) && v is T t) return t;
            t = createHandler();
            api.ObjectCache[key] = t;
            return t;
        }

        public static T TryGet<T>(ICoreAPI api, string key) => api.ObjectCache.TryGetValue(key, out var v) && v is T t ? t : default;
    }
}
