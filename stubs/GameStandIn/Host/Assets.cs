// Stand-in for the game's asset system: assets by domain and path, JSON patches, lang files, and blocks and items
// created from their blocktypes/itemtypes through the registered classes and behaviours.
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GameStandIn
{
    public class Asset : IAsset
    {
        public Asset(AssetLocation location, byte[] data) { Location = location; Data = data; }
        public AssetLocation Location { get; }
        public byte[] Data { get; }
        public string ToText() => Encoding.UTF8.GetString(Data);
        public T ToObject<T>() => JsonConvert.DeserializeObject<T>(ToText());
    }

    public class AssetManager : IAssetManager
    {
        public readonly Dictionary<AssetLocation, Asset> All = new();

        /// <summary>Adds every file under folder/<domain>/ as domain:path.</summary>
        public void AddFolder(string assetsFolder)
        {
            if (!Directory.Exists(assetsFolder)) return;
            foreach (var domainDir in Directory.GetDirectories(assetsFolder))
            {
                string domain = Path.GetFileName(domainDir);
                foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
                {
                    var loc = new AssetLocation(domain, Path.GetRelativePath(domainDir, file).Replace('\\', '/').ToLowerInvariant());
                    All[loc] = new Asset(loc, File.ReadAllBytes(file));
                }
            }
        }

        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("Asset not found: " + location);
        public IAsset TryGet(AssetLocation location) => All.GetValueOrDefault(location);
        public List<IAsset> GetMany(string pathBegins, string domain = null) =>
            All.Values.Where(a => a.Location.Path.StartsWith(pathBegins) && (domain == null || a.Location.Domain == domain)).OrderBy(a => a.Location.ToString()).Cast<IAsset>().ToList();

        public void LoadLang()
        {
            // Only the English entries are read here. The game also loads the language chosen in
            // its settings.
            foreach (var a in GetMany("lang/en.json"))
                foreach (var (k, v) in a.ToObject<Dictionary<string, string>>())
                    Lang.Entries[k.Contains(':') ? k : a.Location.Domain + ":" + k] = v;
        }

        /// <summary>The JSON of each blocktype or itemtype with the patches applied ("add" at a path).</summary>
        public List<(AssetLocation, JObject)> PatchedTypes(string folder)
        {
            var types = GetMany(folder + "/").Select(a => (a.Location, JObject.Parse(a.ToText()))).ToList();
            foreach (var patchAsset in GetMany("patches/"))
                foreach (var patch in JArray.Parse(patchAsset.ToText()))
                {
                    var file = new AssetLocation((string)patch["file"]).WithPathAppendixOnce(".json");
                    var target = types.FirstOrDefault(t => t.Item1.Equals(file)).Item2;
                    // Only patches with the op add are applied, and all other patches are skipped.
                    // The game also applies other ops, such as remove and replace. A missing
                    // parent on the path is created here as an empty array, whereas JSON Patch
                    // rejects a path whose parent does not exist.
                    if (target == null || (string)patch["op"] != "add") continue;
                    var parts = ((string)patch["path"]).Trim('/').Split('/');
                    JToken node = target;
                    foreach (var p in parts[..^1]) node = node[p] ??= new JArray();
                    if (parts[^1] == "-") ((JArray)node).Add(patch["value"].DeepClone());
                    else node[parts[^1]] = patch["value"].DeepClone();
                }
            return types;
        }
    }

    /// <summary>Creates blocks and items from their JSON types, expanding variant groups and *ByType properties.</summary>
    public static class ContentLoader
    {
        static IEnumerable<(string code, Dictionary<string, string> variant)> Variants(JObject type)
        {
            IEnumerable<(string, Dictionary<string, string>)> acc = new[] { ((string)type["code"], new Dictionary<string, string>()) };
            // Each group is multiplied with the groups before it, so a group of 2 states and a
            // group of 3 states give 6 codes. The game also reads a group's combine mode, such as
            // add, and the type's allowedVariants and skipVariants, none of which this stub reads.
            foreach (var group in type["variantgroups"] ?? new JArray())
            {
                string gcode = (string)group["code"];
                var states = group["states"].Select(s => (string)s).ToArray();
                acc = acc.SelectMany(a => states.Select(s => (a.Item1 + "-" + s, new Dictionary<string, string>(a.Item2) { [gcode] = s }))).ToList();
            }
            return acc;
        }

        static bool WildcardMatch(string pattern, string code) =>
            Regex.IsMatch(code, "^" + Regex.Escape(pattern.Contains(':') ? pattern.Split(':')[1] : pattern).Replace("\\*", ".*") + "$");

        static JObject Resolve(JObject type, string code, Dictionary<string, string> variant)
        {
            var o = (JObject)type.DeepClone();
            foreach (var prop in o.Properties().ToList())
            {
                if (!prop.Name.EndsWith("ByType") || prop.Value is not JObject byType) continue;
                var match = byType.Properties().FirstOrDefault(p => WildcardMatch(p.Name, code));
                prop.Remove();
                if (match != null) o[prop.Name[..^6]] = match.Value.DeepClone();
            }
            var text = o.ToString();
            foreach (var (k, v) in variant) text = text.Replace("{" + k + "}", v);
            return JObject.Parse(text);
        }

        /// <summary>The behaviours a type lists by registered name, each made for its owner and given its properties.</summary>
        static T[] Behaviors<T>(JToken list, Dictionary<string, Type> classes, object owner, Action<T, JsonObject> initialize) =>
            (list ?? new JArray()).Select(b =>
            {
                var behavior = (T)Activator.CreateInstance(classes[(string)b["name"]], owner);
                initialize(behavior, new JsonObject(b["properties"]));
                return behavior;
            }).ToArray();

        static T Get<T>(JObject o, string key, T def = default) => o[key] is { } t && t.Type != JTokenType.Null ? t.ToObject<T>() : def;

        static void Fill(CoreApiBase api, CollectibleObject c, JObject o, string domain, string code, Dictionary<string, string> variant)
        {
            c.CollectibleBehaviors = Behaviors(o[c is Block ? "collectibleBehaviors" : "behaviors"], api.CollectibleBehaviorClasses, c,
                (CollectibleBehavior b, JsonObject props) => b.Initialize(props));
            c.Code = new AssetLocation(domain, code);
            c.Class = Get<string>(o, "class");
            c.Variant = new(variant);
            c.Attributes = o["attributes"] is JObject a ? new JsonObject(a) : null;
            c.MaxStackSize = Get(o, "maxstacksize", c.MaxStackSize);
            c.Durability = Get(o, "durability", 0);
            if (o["tool"] != null) c.Tool = Enum.Parse<EnumTool>(Get<string>(o, "tool"), true);
            if (o["damagedby"] is JArray d) c.DamagedBy = d.Select(x => Enum.Parse<EnumItemDamageSource>((string)x, true)).ToArray();
            c.LightHsv = Get(o, "lightHsv", new byte[3]);
        }

        public static void Load(CoreApiBase api, AssetManager assets, GameWorld world)
        {
            var air = new Block { Code = new AssetLocation("air"), BlockMaterial = EnumBlockMaterial.Air, DrawType = EnumDrawType.Empty, Replaceable = 9999 };
            air.SelectionBoxes = air.CollisionBoxes = new Cuboidf[0];
            world.BlockList.Add(air);
            foreach (var (block, o) in Create<Block>(api, assets, "blocktypes", api.BlockClasses))
                {
                    block.BlockId = world.BlockList.Count;
                    block.EntityClass = Get<string>(o, "entityClass");
                    block.BlockMaterial = Get(o, "blockmaterial", EnumBlockMaterial.Stone);
                    block.DrawType = Get(o, "drawtype", EnumDrawType.Cube);
                    if (o["sounds"] is JObject sounds) block.Sounds = sounds.ToObject<BlockSounds>();
                    if (o["drops"] is JArray drops) block.Drops = drops.Select(x => new BlockDropItemStack
                    {
                        Type = Enum.Parse<EnumItemClass>(Get(x as JObject, "type", "block"), true), Code = new AssetLocation(Get<string>(x as JObject, "code")), Quantity = Get(x as JObject, "quantity", 1)
                    }).ToArray();
                    block.BlockBehaviors = Behaviors(o["behaviors"], api.BlockBehaviorClasses, block, (BlockBehavior b, JsonObject props) => b.Initialize(props));
                    block.BlockEntityBehaviors = (o["entityBehaviors"] ?? new JArray())
                        .Select(b => new BlockEntityBehaviorType { Name = (string)b["name"], properties = new JsonObject(b["properties"]) }).ToArray();
                    world.BlockList.Add(block);
                }
            foreach (var (item, _) in Create<Item>(api, assets, "itemtypes", api.ItemClasses))
            {
                item.ItemId = world.ItemList.Count + 1;
                world.ItemList.Add(item);
            }
        }

        /// <summary>One collectible of its registered class per variant of each type in the folder, with its resolved JSON.</summary>
        static IEnumerable<(T, JObject)> Create<T>(CoreApiBase api, AssetManager assets, string folder, Dictionary<string, Type> classes) where T : CollectibleObject
        {
            foreach (var (loc, type) in assets.PatchedTypes(folder))
                foreach (var (code, variant) in Variants(type))
                {
                    var o = Resolve(type, code, variant);
                    var c = (T)Activator.CreateInstance(classes[Get(o, "class", typeof(T).Name)]);
                    Fill(api, c, o, loc.Domain, code, variant);
                    yield return (c, o);
                }
        }
    }
}
