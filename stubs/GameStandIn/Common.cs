// Stand-in for the game's Vintagestory.API.Common: the mod lifecycle, core API, world, network and player interfaces.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }
    public enum EnumItemClass { Block, Item }
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }
    public enum EnumDrawType { BlockLayer_1, Cube, Liquid, JSON, Empty, Crossed, Transparent, SurfaceLayer, JSONAndWater }
    public enum EnumItemDamageSource { BlockBreaking, Attacking, Fall }
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Spear, Bow, Shears, Sickle, Hoe, Saw, Chisel, Scythe, Sling, Wrench, Probe, Meter, Drill }
    public enum EnumMouseButton { Left, Middle, Right, None }
    public enum EnumParticleModel { Quad, Cube }
    public enum EnumModType { Theme, Content, Code }

    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain { get; set; }
        public string Path { get; set; }
        public AssetLocation(string code)
        {
            int i = code?.IndexOf(':') ?? -1;
            Domain = i > 0 ? code.Substring(0, i) : "game";
            Path = i > 0 ? code.Substring(i + 1) : code;
        }
        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }
        public static implicit operator AssetLocation(string code) => code == null ? null : new AssetLocation(code);
        public static implicit operator string(AssetLocation location) => location?.ToString();
        public AssetLocation Clone() => new AssetLocation(Domain, Path);
        public AssetLocation WithPathAppendixOnce(string appendix) => Path.EndsWith(appendix) ? Clone() : new AssetLocation(Domain, Path + appendix);
        public string FirstCodePart() => Path.Split('-')[0];
        public bool Equals(AssetLocation other) => other != null && other.Domain == Domain && other.Path == Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }

    public class ModInfo
    {
        public EnumModType Type { get; set; }
        public string ModID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class Mod
    {
        public ModInfo Info { get; internal set; }
        public ILogger Logger { get; internal set; }
        public string SourcePath { get; internal set; }
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILogger
    {
        void Notification(string message, params object[] args);
        void Event(string message, params object[] args);
        void Error(string message, params object[] args);
        void VerboseDebug(string message, params object[] args);
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
        string ToText();
        T ToObject<T>();
    }

    public interface IAssetManager
    {
        IAsset Get(AssetLocation location);
        IAsset TryGet(AssetLocation location);
        List<IAsset> GetMany(string pathBegins, string domain = null);
    }

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IModLoader ModLoader { get; }
        IWorldAccessor World { get; }
        ILogger Logger { get; }
        IAssetManager Assets { get; }
        INetworkAPI Network { get; }
        IEventAPI Event { get; }
        Dictionary<string, object> ObjectCache { get; }
        void RegisterBlockClass(string className, Type blockType);
        void RegisterItemClass(string className, Type itemType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType<T>();
        INetworkChannel RegisterMessageType(Type type);
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        int ActiveHotbarSlotNumber { get; set; }
        ItemSlot OffhandHotbarSlot { get; }
        ItemSlot MouseItemSlot { get; }
        IInventory GetHotbarInventory();
        object OpenInventory(IInventory inventory);
        object CloseInventory(IInventory inventory);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        int ClientId { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
        IWorldPlayerData WorldData { get; }
        BlockSelection CurrentBlockSelection { get; }
    }

    public interface IWorldChunk
    {
        Dictionary<string, object> LiveModData { get; set; }
        T GetModdata<T>(string key, T defaultValue = default);
        void MarkModified();
        BlockEntity GetLocalBlockEntityAtBlockPos(BlockPos pos);
    }

    public interface IBlockAccessor
    {
        Block GetBlock(BlockPos pos);
        Block GetBlock(int x, int y, int z);
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation code);
        int GetBlockId(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f);
        BlockEntity GetBlockEntity(BlockPos position);
        T GetBlockEntity<T>(BlockPos position) where T : BlockEntity;
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void RemoveBlockEntity(BlockPos position);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        void MarkBlockDirty(BlockPos pos);
        void MarkBlockEntityDirty(BlockPos pos);
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IBlockAccessor BlockAccessor { get; }
        IList<Block> Blocks { get; }
        IList<Item> Items { get; }
        IEnumerable<CollectibleObject> Collectibles { get; }
        ITreeAttribute Config { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer[] AllPlayers { get; }
        IPlayer PlayerByUid(string playerUid);
        ILandClaimAPI Claims { get; }
        Item[] SearchItems(AssetLocation wildcard);
        void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null);
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation code);
        Item GetItem(int itemId);
        Item GetItem(AssetLocation code);
        void SpawnEntity(Entity entity);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1f, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null);
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
    }

    public delegate bool ActionConsumable<T>(T t1);
}

namespace Vintagestory.API.Common.Entities { }
