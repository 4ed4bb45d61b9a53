// Stand-in for the game's blocks, items, their behaviours, stacks and block entities (Vintagestory.API.Common).
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// Declares collectibles, blocks, items and their behaviours, block entities and item stacks. A
    /// block's interaction, placement and removal hooks run its behaviours in array order, before
    /// or after touching the world's block accessor. A block entity tracks its tick listener ids so
    /// it can unregister them on removal or unload. A stack sends its attributes over protobuf as
    /// bytes.
    /// </summary>
    public delegate bool ActionConsumable();
    public delegate void DrawSkillIconDelegate(Cairo.Context cr, int x, int y, float width, float height, double[] rgba);

    public class CompositeShape
    {
        public AssetLocation Base { get; set; }
    }

    public class BlockSelection
    {
        public BlockPos Position { get; set; }
        public BlockFacing Face { get; set; }
        public Vec3d HitPosition { get; set; }
        public int SelectionBoxIndex { get; set; }
        public Block Block { get; set; }
        public BlockSelection() { }
        public BlockSelection(BlockPos pos, BlockFacing face, Block block) { Position = pos; Face = face; Block = block; }
        public BlockSelection Clone() => new BlockSelection { Position = Position?.Copy(), Face = Face, HitPosition = HitPosition?.Clone(), SelectionBoxIndex = SelectionBoxIndex, Block = Block };
    }

    public class SkillItem
    {
        public AssetLocation Code { get; set; }
        public string Name { get; set; }
        public object Data { get; set; }
        public bool Enabled { get; set; } = true;
        public DrawSkillIconDelegate RenderHandler { get; set; }
        public string IconCode { get; set; }
        public SkillItem WithIcon(ICoreClientAPI capi, DrawSkillIconDelegate onDrawIcon) { RenderHandler = onDrawIcon; return this; }
        /// <summary>
        /// Only stores the code in this stub, unlike the game, which renders the named icon into a
        /// texture for the skill item.
        /// </summary>
        public SkillItem WithIcon(ICoreClientAPI capi, string iconCode) { IconCode = iconCode; return this; }
    }

    public class WorldInteraction
    {
        public string ActionLangCode { get; set; }
        public string HotKeyCode { get; set; }
        public EnumMouseButton MouseButton { get; set; }
        public ItemStack[] Itemstacks { get; set; }
    }

    public abstract class CollectibleBehavior
    {
        public CollectibleObject collObj;
        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }
        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnLoaded(ICoreAPI api) { }
        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => null;
        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) { }
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
    }

    public class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public JsonObject Attributes;
        public int MaxStackSize = 64;
        public int Durability;
        public EnumTool? Tool;
        public EnumItemDamageSource[] DamagedBy;
        public byte[] LightHsv = new byte[3];
        public CollectibleBehavior[] CollectibleBehaviors = new CollectibleBehavior[0];
        public string Class;
        public VariantDictionary<string, string> Variant = new();
        public object GrindingProps;
        public bool IsMissing;
        protected ICoreAPI api;

        public virtual EnumItemClass ItemClass => EnumItemClass.Item;
        public string FirstCodePart() => Code?.Path.Split('-')[0];
        public string LastCodePart(int posFromRight = 0) { var p = Code.Path.Split('-'); return p[p.Length - 1 - posFromRight]; }

        public virtual void OnLoaded(ICoreAPI api)
        {
            this.api = api;
            foreach (var b in CollectibleBehaviors) b.OnLoaded(api);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;

        public T GetCollectibleInterface<T>() where T : class =>
            this as T ?? CollectibleBehaviors.OfType<T>().FirstOrDefault();

        /// <summary>
        /// withInheritance is ignored in this stub, so a behaviour whose type derives from T is
        /// returned even when it is false; in that case the game matches the exact type, as
        /// HasBehavior below does.
        /// </summary>
        public T GetCollectibleBehavior<T>(bool withInheritance) where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Uses the code path alone as the language key, or the full code outside the "game"
        /// domain. The game instead asks for a key built from the domain, "block" or "item", and
        /// the path.
        /// </summary>
        public virtual string GetHeldItemName(ItemStack itemStack) => Lang.Get(Code.Domain == "game" ? Code.Path : Code.ToString());

        public virtual int GetMaxDurability(ItemStack itemstack) => Durability;

        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));

        /// <summary>Takes durability; a tool worn to 0 is gone from the slot.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            var stack = itemslot.Itemstack;
            if (stack == null || GetMaxDurability(stack) <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            stack.Attributes.SetInt("durability", left);
            if (left <= 0) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }

        /// <summary>The block is broken by the world; tools that take damage from breaking lose one durability.</summary>
        public virtual bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            IPlayer byPlayer = byEntity is EntityPlayer ep ? world.PlayerByUid(ep.PlayerUID) : null;
            world.BlockAccessor.GetBlock(blockSel.Position).OnBlockBroken(world, blockSel.Position, byPlayer, dropQuantityMultiplier);
            if (DamagedBy != null && DamagedBy.Contains(EnumItemDamageSource.BlockBreaking)) DamageItem(world, byEntity, itemslot);
            return true;
        }

        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) =>
            CollectibleBehaviors.Select(b => b.GetToolModes(slot, forPlayer, blockSel)).FirstOrDefault(m => m != null);
        public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => slot?.Itemstack?.Attributes.GetInt("toolMode") ?? 0;
        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
            slot.Itemstack?.Attributes.SetInt("toolMode", toolMode);
            foreach (var b in CollectibleBehaviors) b.SetToolMode(slot, byPlayer, blockSelection, toolMode);
        }

        /// <summary>Right click with the item: its behaviours answer first.</summary>
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            foreach (var b in CollectibleBehaviors)
            {
                var bhHandling = EnumHandling.PassThrough;
                b.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling, ref bhHandling);
                if (bhHandling == EnumHandling.PreventSubsequent) return;
            }
        }
        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling) { }
    }

    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }

    public class EntitySelection
    {
        public Entity Entity;
    }

    public class Item : CollectibleObject
    {
        public int ItemId { get => Id; set => Id = value; }
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public class BlockDropItemStack
    {
        public EnumItemClass Type;
        public AssetLocation Code;
        public int Quantity = 1;
    }

    public class Block : CollectibleObject
    {
        public int BlockId { get => Id; set => Id = value; }
        public override EnumItemClass ItemClass => EnumItemClass.Block;
        public EnumBlockMaterial BlockMaterial;
        public EnumDrawType DrawType = EnumDrawType.Cube;
        public CompositeShape Shape;
        public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
        public BlockEntityBehaviorType[] BlockEntityBehaviors = new BlockEntityBehaviorType[0];
        public string EntityClass;
        public Cuboidf[] SelectionBoxes = { Cuboidf.Default() };
        public Cuboidf[] CollisionBoxes = { Cuboidf.Default() };
        public BlockDropItemStack[] Drops;
        public int Replaceable;
        public bool PlacedPriorityInteract;
        public BlockSounds Sounds = new();
        public int MaterialDensity = 600;
        public int LightAbsorption;
        public bool[] SideSolid = new bool[6];

        public AssetLocation CodeWithParts(params string[] components) =>
            new(Code.Domain, string.Join("-", Code.Path.Split('-')[..^components.Length].Concat(components)));
        public AssetLocation CodeWithVariant(string type, string value) =>
            new(Code.Domain, string.Join("-", Variant.Select(kv => kv.Key == type ? value : kv.Value).Prepend(FirstCodePart())));

        /// <summary>The horizontal facing the player looks toward, then its opposite.</summary>
        public static BlockFacing[] SuggestedHVOrientation(IPlayer byPlayer, BlockSelection blockSel)
        {
            var facing = BlockFacing.HorizontalFromYaw(byPlayer?.Entity.Pos.Yaw ?? 0);
            return new[] { facing, facing.Opposite };
        }

        public virtual void OnUnloaded(ICoreAPI api) { }
        public virtual bool SideIsSolid(BlockPos pos, int faceIndex) => SideSolid[faceIndex];
        public virtual bool SideIsSolid(IBlockAccessor blockAccess, BlockPos pos, int faceIndex) => SideSolid[faceIndex];
        public virtual bool DisplacesLiquids(IBlockAccessor blockAccess, BlockPos pos) => SideSolid.All(s => s);
        public virtual float GetLiquidBarrierHeightOnSide(BlockFacing face, BlockPos pos) => SideSolid[face.Index] ? 1 : 0;
        public virtual bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra) { extra = null; return false; }
        public virtual void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null) { }
        /// <summary>
        /// Takes off exactly dt per call in this stub, whatever tool is held; for example, 2.0
        /// resistance and dt 0.05 leave 1.95. The game scales this drop by the held tool's mining
        /// speed.
        /// </summary>
        public virtual float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter) => remainingResistance - dt;
        public virtual BlockSounds GetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack = null) => Sounds;
        public virtual Block GetSnowCoveredVariant(BlockPos pos, float snowLevel) => this;
        public virtual bool AllowSnowCoverage(IWorldAccessor world, BlockPos blockPos) => SideSolid[BlockFacing.UP.Index];
        public virtual void PerformSnowLevelUpdate(IBulkBlockAccessor ba, BlockPos pos, Block newBlock, float snowLevel) { }
        public virtual Vec4f GetSelectionColor(ICoreClientAPI capi, BlockPos pos) => new() { R = 0, G = 0, B = 0, A = 0.5f };
        public virtual AssetLocation GetRotatedBlockCode(int angle) => Code;
        public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer) => "";
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => GetCollisionBoxes(blockAccessor, pos);
        public virtual int GetLightAbsorption(IBlockAccessor blockAccessor, BlockPos pos) => LightAbsorption;
        public virtual int GetLightAbsorption(IWorldChunk chunk, BlockPos pos) => LightAbsorption;
        public virtual int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type) => 0;
        public virtual EnumBlockMaterial GetBlockMaterial(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => BlockMaterial;
        public virtual bool DoParticalSelection(IWorldAccessor world, BlockPos pos) => false;
        public virtual bool DoEmitSideAo(IGeometryTester caller, BlockFacing facing) => SideSolid[facing.Index];
        public virtual bool DoEmitSideAoByFlag(IGeometryTester caller, Vec3iAndFacingFlags vec, int flags) => false;
        public virtual bool CanAttachBlockAt(IBlockAccessor blockAccessor, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null) => SideSolid[blockFace.Index];
        public virtual void GetDecal(IWorldAccessor world, BlockPos pos, ITexPositionSource decalTexSource, ref MeshData decalModelData, ref MeshData blockModelData) { }
        /// <summary>
        /// Gives the untinted color in this stub, unlike the game, which applies the block's
        /// climate and season color maps to it.
        /// </summary>
        public virtual int GetColor(ICoreClientAPI capi, BlockPos pos) => GetColorWithoutTint(capi, pos);
        public virtual int GetColorWithoutTint(ICoreClientAPI capi, BlockPos pos) => GetRandomColor(capi, pos, BlockFacing.UP);

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            foreach (var b in BlockBehaviors) b.OnLoaded(api);
        }

        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            bool preventDefault = false;
            foreach (var b in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                bool result = b.OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
                if (handling != EnumHandling.PassThrough) preventDefault = true;
                if (handling == EnumHandling.PreventSubsequent) return result;
            }
            if (preventDefault) return true;
            return world.BlockAccessor.GetBlockEntity(blockSel.Position) is IBlockEntityInteractable be && be.OnPlayerRightClick(byPlayer, blockSel);
        }

        public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
        public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) { }

        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
        {
            foreach (var b in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                if (!b.CanPlaceBlock(world, byPlayer, blockSel, ref handling, ref failureCode)) return false;
            }
            return world.BlockAccessor.GetBlock(blockSel.Position).Replaceable >= 6000 || world.BlockAccessor.GetBlock(blockSel.Position).BlockId == 0;
        }

        public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;
            return DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            world.BlockAccessor.SetBlock(BlockId, blockSel.Position, byItemStack);
            return true;
        }

        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack = null)
        {
            if (EntityClass != null) world.BlockAccessor.SpawnBlockEntity(EntityClass, blockPos, byItemStack);
            foreach (var b in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                b.OnBlockPlaced(world, blockPos, ref handling);
            }
        }

        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            foreach (var b in BlockBehaviors)
            {
                var handling = EnumHandling.PassThrough;
                b.OnBlockRemoved(world, pos, ref handling);
            }
            if (EntityClass != null) world.BlockAccessor.RemoveBlockEntity(pos);
        }

        public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (world.Side == EnumAppSide.Server && (byPlayer == null || byPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative))
            {
                foreach (var stack in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? new ItemStack[0])
                    world.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
            world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
            world.BlockAccessor.SetBlock(0, pos);
        }

        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (Drops == null) return new[] { new ItemStack(this) };
            var list = new List<ItemStack>();
            foreach (var d in Drops)
            {
                int qty = (int)Math.Round(d.Quantity * dropQuantityMultiplier);
                CollectibleObject c = d.Type == EnumItemClass.Block ? world.GetBlock(d.Code) : world.GetItem(d.Code);
                if (c != null && qty > 0) list.Add(new ItemStack(c, qty));
            }
            return list.ToArray();
        }

        public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => SelectionBoxes;

        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;

        public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => new WorldInteraction[0];

        public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => GetHeldItemName(new ItemStack(this));

        public virtual ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos) => new ItemStack(this);

        /// <summary>
        /// Derived from BlockId in this stub, unlike the game, which picks a color from the block's
        /// texture; facing and rndIndex are ignored. For BlockId 10 this gives red 114, green 142,
        /// blue 130 and alpha 255.
        /// </summary>
        public virtual int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1) =>
            ColorUtil.ColorFromRgba(BlockId * 37 % 256, BlockId * 91 % 256, BlockId * 13 % 256, 255);

        public virtual void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos) { }

        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => api.World.BlockAccessor.GetBlockEntity(pos) as T;

        public T GetBEBehavior<T>(BlockPos pos) where T : BlockEntityBehavior => api.World.BlockAccessor.GetBlockEntity(pos)?.GetBehavior<T>();

        public T GetBehavior<T>() where T : BlockBehavior => BlockBehaviors.OfType<T>().FirstOrDefault();

        public bool HasBehavior<T>(bool withInheritance = false) where T : BlockBehavior =>
            withInheritance ? GetBehavior<T>() != null : BlockBehaviors.Any(b => b.GetType() == typeof(T));
    }

    /// <summary>Lets a block entity answer a right click (the game's block classes forward to their entity).</summary>
    public interface IBlockEntityInteractable
    {
        bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel);
    }

    public abstract class BlockBehavior
    {
        public Block block;
        protected BlockBehavior(Block block) { this.block = block; }
        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnLoaded(ICoreAPI api) { }
        public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling) => false;
        public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode) => true;
        public virtual void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ref EnumHandling handling) { }
        public virtual void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling) { }
    }

    public class BlockEntityBehaviorType
    {
        public string Name;
        public JsonObject properties;
    }

    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public ICoreAPI Api;
        public BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;
        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
        public virtual void Initialize(ICoreAPI api, JsonObject properties) { Api = api; }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void OnBlockRemoved() { }
    }

    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block { get; set; }
        public List<BlockEntityBehavior> Behaviors = new();
        protected List<long> TickHandlers = new();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (var b in Behaviors) b.Initialize(api, Block.BlockEntityBehaviors.FirstOrDefault(t => b.GetType().Name.Contains(t.Name))?.properties);
        }

        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id);
            return id;
        }

        public virtual void UnregisterGameTickListener(long listenerId) { Api.Event.UnregisterGameTickListener(listenerId); TickHandlers.Remove(listenerId); }

        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            foreach (var b in Behaviors) b.FromTreeAttributes(tree, worldAccessForResolve);
        }

        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X); tree.SetInt("posy", Pos.Y); tree.SetInt("posz", Pos.Z);
            tree.SetString("blockCode", Block?.Code?.ToString());
            foreach (var b in Behaviors) b.ToTreeAttributes(tree);
        }

        /// <summary>Marks the entity for saving and sends its tree to the client.</summary>
        public virtual void MarkDirty(bool redrawOnClient = false) => Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos);
        /// <summary>
        /// skipPlayer is ignored here, unlike the game, which sends the update to every player but
        /// that one.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient, IPlayer skipPlayer) => MarkDirty(redrawOnClient);
        public virtual void OnPlacementBySchematic(Server.ICoreServerAPI api, IBlockAccessor blockAccessor, BlockPos pos, Dictionary<int, Dictionary<int, int>> replaceBlocks, int centerrockblockid, Block layerBlock, bool resolveImports) => Pos = pos.Copy();
        public virtual void HistoryStateRestore() { }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }

        public virtual void OnBlockRemoved()
        {
            foreach (var id in TickHandlers.ToArray()) UnregisterGameTickListener(id);
            foreach (var b in Behaviors) b.OnBlockRemoved();
        }

        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockUnloaded()
        {
            foreach (var id in TickHandlers.ToArray()) UnregisterGameTickListener(id);
        }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        /// <summary>
        /// Creates no behaviours in this stub, unlike the game, which builds one per entry in the
        /// block's BlockEntityBehaviors.
        /// </summary>
        public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve) { }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
    }

    [ProtoBuf.ProtoContract]
    public class ItemStack
    {
        [ProtoBuf.ProtoMember(1)] public EnumItemClass Class;
        [ProtoBuf.ProtoMember(2)] public int Id;
        [ProtoBuf.ProtoMember(3)] public int StackSize;

        /// <summary>The attributes on the wire; the block or item is resolved again by id where the stack arrives.</summary>
        [ProtoBuf.ProtoMember(4)]
        byte[] AttributeBytes { get => ((TreeAttribute)Attributes).ToBytes(); set => Attributes = TreeAttribute.FromBytes(value); }
        public CollectibleObject Collectible;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ITreeAttribute TempAttributes = new TreeAttribute();

        public Block Block => Collectible as Block;
        public Item Item => Collectible as Item;

        public ItemStack() { }
        public ItemStack(int id, EnumItemClass itemClass, int stacksize, TreeAttribute stackAttributes, IWorldAccessor resolveWorld)
        {
            Id = id; Class = itemClass; StackSize = stacksize; Attributes = stackAttributes ?? new TreeAttribute();
            ResolveBlockOrItem(resolveWorld);
        }

        public ItemStack(CollectibleObject collectible, int stacksize = 1)
        {
            Collectible = collectible; Class = collectible.ItemClass; Id = collectible.Id; StackSize = stacksize;
        }

        public ItemStack Clone() => new ItemStack
        {
            Class = Class, Id = Id, StackSize = StackSize, Collectible = Collectible,
            Attributes = Attributes.Clone(), TempAttributes = TempAttributes.Clone()
        };

        public bool ResolveBlockOrItem(IWorldAccessor resolver)
        {
            Collectible = Class == EnumItemClass.Block ? resolver.GetBlock(Id) : resolver.GetItem(Id);
            (Attributes as TreeAttribute)?.ResolveStacks(resolver);
            return Collectible != null;
        }

        public string GetName() => Collectible.GetHeldItemName(this);

        /// <summary>Same block or item and equal attributes, but for the ignored keys.</summary>
        public bool Equals(IWorldAccessor worldForResolve, ItemStack sourceStack, params string[] ignoreAttributeSubTrees) =>
            sourceStack != null && sourceStack.Class == Class && sourceStack.Id == Id && AttributesEqual(Attributes, sourceStack.Attributes, ignoreAttributeSubTrees ?? new string[0]);

        static bool AttributesEqual(ITreeAttribute a, ITreeAttribute b, string[] ignore)
        {
            var keys = a.Select(kv => kv.Key).Union(b.Select(kv => kv.Key)).Where(k => !ignore.Contains(k));
            foreach (var k in keys)
            {
                object x = a[k], y = b[k];
                if (x is ITreeAttribute tx && y is ITreeAttribute ty) { if (!AttributesEqual(tx, ty, ignore)) return false; }
                else if (x is ItemStack sx && y is ItemStack sy) { if (!sx.Equals(null, sy) || sx.StackSize != sy.StackSize) return false; }
                else if (x is byte[] bx && y is byte[] by) { if (!bx.SequenceEqual(by)) return false; }
                else if (!Equals(x, y)) return false;
            }
            return true;
        }

        public override string ToString() => $"{StackSize}x {Collectible?.Code}";
    }
}
