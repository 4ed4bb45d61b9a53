// Stand-in for the game's worlds: one per side, with blocks, chunks (mod data), block entities, entities and players.
// Rendering, particles and sound draw nothing; the world records what was asked.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GameStandIn
{
    public class Chunk : IWorldChunk
    {
        internal GameWorld World;
        public BlockEntity GetLocalBlockEntityAtBlockPos(BlockPos pos) => World.GetBlockEntity(pos);
        public Dictionary<string, object> LiveModData { get; set; } = new();
        public readonly Dictionary<string, object> ModData = new();
        public T GetModdata<T>(string key, T defaultValue = default) => ModData.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        /// <summary>
        /// Does nothing here; in the game, marking a chunk modified on the server makes it be saved
        /// at the next autosave or on shutdown.
        /// </summary>
        public void MarkModified() { }
    }

    public record SoundPlayed(AssetLocation Location, Vec3d Pos, float Volume);

    public abstract class GameWorld : IWorldAccessor, IBulkBlockAccessor, ILandClaimAPI
    {
        public ILandClaimAPI Claims => this;
        /// <summary>
        /// Every access is allowed here; the game denies access that land claims or the player's
        /// permissions forbid.
        /// </summary>
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;
        public Item[] SearchItems(AssetLocation wildcard) => ItemList.Where(i => WildcardUtil.Match(wildcard, i.Code)).ToArray();
        public void SpawnParticles(IParticlePropertiesProvider particlePropertiesProvider, IPlayer dualCallByPlayer = null) => ParticlesSpawned += particlePropertiesProvider.Quantity;
        internal readonly CoreApiBase api;
        public readonly List<Block> BlockList = new();
        public readonly List<Item> ItemList = new();
        internal readonly Dictionary<BlockPos, int> blockIds = new();
        internal readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
        internal readonly Dictionary<(int, int, int), Chunk> chunks = new();
        public readonly Dictionary<long, Entity> Entities = new();
        internal readonly List<StandInPlayer> players = new();
        internal readonly HashSet<BlockPos> dirtyBlocks = new();
        public readonly List<SoundPlayed> Sounds = new();
        public int ParticlesSpawned;
        long nextEntityId = 1;

        protected GameWorld(CoreApiBase api) { this.api = api; }

        public ICoreAPI Api => api;
        public EnumAppSide Side => api.Side;
        public ILogger Logger => api.Logger;
        public IBlockAccessor BlockAccessor => this;
        public IList<Block> Blocks => BlockList;
        public IList<Item> Items => ItemList;
        public IEnumerable<CollectibleObject> Collectibles => BlockList.Cast<CollectibleObject>().Concat(ItemList);
        public ITreeAttribute Config => api.Host.WorldConfig;
        /// <summary>
        /// A fixed seed gives the same sequence on every run, unlike the game's world random.
        /// </summary>
        public Random Rand { get; } = new Random(1);
        public long ElapsedMilliseconds => api.Host.ElapsedMs;
        public IPlayer[] AllOnlinePlayers => players.ToArray();
        public IPlayer[] AllPlayers => players.ToArray();
        public IPlayer PlayerByUid(string playerUid) => players.FirstOrDefault(p => p.PlayerUID == playerUid);

        public Block GetBlock(int blockId) => blockId >= 0 && blockId < BlockList.Count ? BlockList[blockId] : null;
        public Block GetBlock(AssetLocation code) => BlockList.FirstOrDefault(b => b.Code.Equals(code));
        public Item GetItem(int itemId) => ItemList.FirstOrDefault(i => i.Id == itemId);
        public Item GetItem(AssetLocation code) => ItemList.FirstOrDefault(i => i.Code.Equals(code));

        // ---- block accessor ----
        public Block GetBlock(BlockPos pos) => BlockList[GetBlockId(pos)];
        public Block GetBlock(int x, int y, int z) => GetBlock(new BlockPos(x, y, z));
        public int GetBlockId(BlockPos pos) => blockIds.GetValueOrDefault(pos);

        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        /// <summary>Sets the block, then tells the old block it was removed and the new one it was placed.</summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            pos = pos.Copy();
            var old = GetBlock(pos);
            if (blockId == 0) blockIds.Remove(pos); else blockIds[pos] = blockId;
            if (old.BlockId != 0) old.OnBlockRemoved(this, pos);
            if (blockId != 0) GetBlock(blockId).OnBlockPlaced(this, pos, byItemstack);
            MarkBlockDirty(pos);
            TriggerNeighbourBlockUpdate(pos);
        }

        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f) => GetBlock(pos).OnBlockBroken(this, pos, byPlayer, dropQuantityMultiplier);

        public BlockEntity GetBlockEntity(BlockPos position) => position == null ? null : blockEntities.GetValueOrDefault(position);
        public T GetBlockEntity<T>(BlockPos position) where T : BlockEntity => GetBlockEntity(position) as T;

        internal BlockEntity CreateBlockEntity(string classname, BlockPos pos)
        {
            var be = (BlockEntity)Activator.CreateInstance(api.BlockEntityClasses[classname]);
            be.Pos = pos.Copy();
            be.Block = GetBlock(pos);
            foreach (var t in be.Block.BlockEntityBehaviors)
                be.Behaviors.Add((BlockEntityBehavior)Activator.CreateInstance(api.BlockEntityBehaviorClasses[t.Name], be));
            blockEntities[be.Pos] = be;
            return be;
        }

        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null)
        {
            var be = CreateBlockEntity(classname, position);
            be.Initialize(api);
            be.OnBlockPlaced(byItemStack);
            MarkBlockEntityDirty(position);
        }

        public void RemoveBlockEntity(BlockPos position)
        {
            if (blockEntities.Remove(position, out var be)) be.OnBlockRemoved();
        }

        public IWorldChunk GetChunkAtBlockPos(BlockPos pos)
        {
            // A chunk is made on first request, so this never gives null here; the game gives null
            // for a chunk that is not loaded.
            var key = (pos.X >> 5, pos.Y >> 5, pos.Z >> 5);
            if (!chunks.TryGetValue(key, out var c)) chunks[key] = c = new Chunk { World = this };
            return c;
        }

        public void TriggerNeighbourBlockUpdate(BlockPos pos)
        {
            foreach (var f in BlockFacing.ALLFACES)
            {
                var npos = pos.AddCopy(f);
                var b = GetBlock(npos);
                if (b.BlockId != 0) b.OnNeighbourBlockChange(this, npos, pos);
            }
        }

        public void MarkBlockDirty(BlockPos pos) => dirtyBlocks.Add(pos.Copy());
        public void MarkBlockEntityDirty(BlockPos pos) => dirtyBlocks.Add(pos.Copy());

        // ---- entities, sounds, particles ----
        public void SpawnEntity(Entity entity)
        {
            entity.EntityId = nextEntityId++;
            entity.Initialize(api);
            entity.ServerPos.SetPos(entity.Pos.XYZ);
            Entities[entity.EntityId] = entity;
        }

        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null) =>
            Entities.Values.Where(e => e.Alive && Math.Abs(e.Pos.X - position.X) <= horRange && Math.Abs(e.Pos.Z - position.Z) <= horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e)))
                .OrderBy(e => e.Pos.XYZ.DistanceTo(position)).FirstOrDefault();

        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            // The velocity argument is ignored and the item entity starts at rest; in the game it
            // sets the entity's starting motion.
            var e = new EntityItem { Itemstack = itemstack, Code = new AssetLocation("item") };
            e.Pos.SetPos(position);
            SpawnEntity(e);
            return e;
        }

        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            Sounds.Add(new SoundPlayed(location, pos.ToVec3d().Add(0.5, 0.5 + yOffset, 0.5), volume));

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            Sounds.Add(new SoundPlayed(location, new Vec3d(posx, posy, posz), volume));

        public void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1f, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null) =>
            ParticlesSpawned += (int)quantity;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => api.Event.UnregisterGameTickListener(listenerId);

        internal void TickEntities(float dt)
        {
            foreach (var e in Entities.Values.ToArray())
            {
                e.OnGameTick(dt);
                if (e.ShouldDespawn) Entities.Remove(e.EntityId);
            }
        }
    }

    public class ServerWorld : GameWorld, IServerWorldAccessor
    {
        public ServerWorld(CoreApiBase api) : base(api) { }
    }

    /// <summary>A sound that plays nothing; it records whether and how often it was started and stopped.</summary>
    public class LoadedSound : ILoadedSound
    {
        public readonly SoundParams Params;
        public int Starts, Stops;
        public LoadedSound(SoundParams param) { Params = param; }
        public bool IsPlaying { get; private set; }
        public void Start() { IsPlaying = true; Starts++; }
        public void Stop() { IsPlaying = false; Stops++; }
        public void Dispose() => IsPlaying = false;
    }

    public class ClientWorld : GameWorld, IClientWorldAccessor
    {
        public readonly List<LoadedSound> LoadedSounds = new();
        public ClientWorld(CoreApiBase api) : base(api) { }
        public IClientPlayer Player => players.FirstOrDefault();
        /// <summary>The stand-in world has no climate: no colour map data, and colours stay as they are.</summary>
        public ColorMapData? GetColorMapData(Block block, int posX, int posY, int posZ) => null;
        public int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int color, int rain, int temp, bool flipRb = true) => color;
        public ILoadedSound LoadSound(SoundParams param)
        {
            var sound = new LoadedSound(param);
            LoadedSounds.Add(sound);
            return sound;
        }
    }

    public class WorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
    }

    public class PlayerInventoryManager : IPlayerInventoryManager
    {
        readonly StandInPlayer player;
        public readonly InventoryGeneric Hotbar;
        public readonly InventoryGeneric Mouse;
        public readonly Dictionary<string, IInventory> Opened = new();

        public PlayerInventoryManager(StandInPlayer player, ICoreAPI api)
        {
            this.player = player;
            Hotbar = new InventoryGeneric(11, "hotbar", player.PlayerUID, api);
            Mouse = new InventoryGeneric(1, "mouse", player.PlayerUID, api);
        }

        public int ActiveHotbarSlotNumber { get; set; }
        public ItemSlot ActiveHotbarSlot => Hotbar[ActiveHotbarSlotNumber];
        public ItemSlot OffhandHotbarSlot => Hotbar[10];
        public ItemSlot MouseItemSlot => Mouse[0];
        public IInventory GetHotbarInventory() => Hotbar;

        internal IInventory FindInventory(string id) =>
            id == Hotbar.InventoryID ? Hotbar : id == Mouse.InventoryID ? Mouse : Opened.GetValueOrDefault(id);

        public object OpenInventory(IInventory inventory)
        {
            Opened[inventory.InventoryID] = inventory;
            return (inventory as InventoryBase)?.Open(player);
        }

        /// <summary>Closes the inventory open under that id; a client's close is sent on to the server.</summary>
        public object CloseInventory(IInventory inventory)
        {
            if (Opened.Remove(inventory.InventoryID, out var open)) (open as InventoryBase)?.Close(player);
            if (player.Api.Side == EnumAppSide.Client)
            {
                var id = inventory.InventoryID;
                player.Host.Queue(EnumAppSide.Client, () =>
                {
                    var sp = player.Host.ServerPlayer;
                    if (sp.Inventories.Opened.TryGetValue(id, out var inv)) sp.Inventories.CloseInventory(inv);
                });
            }
            return null;
        }
    }

    public class StandInPlayer : IServerPlayer, IClientPlayer
    {
        internal readonly StandInHost Host;
        internal readonly ICoreAPI Api;
        public readonly PlayerInventoryManager Inventories;
        public StandInPlayer(StandInHost host, ICoreAPI api, string uid, string name)
        {
            Host = host; Api = api; PlayerUID = uid; PlayerName = name;
            Entity = new EntityPlayer { PlayerUID = uid, Code = new AssetLocation("player") };
            Inventories = new PlayerInventoryManager(this, api);
        }
        public string PlayerUID { get; }
        public int ClientId => 1;
        public string PlayerName { get; }
        public EntityPlayer Entity { get; }
        public IPlayerInventoryManager InventoryManager => Inventories;
        public IWorldPlayerData WorldData { get; } = new WorldPlayerData();
        public BlockSelection CurrentBlockSelection { get; set; }
    }
}
