// Stand-in for the game's inventories and slots (Vintagestory.API.Common): slots move stacks, inventories tell of changes.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public class ItemSlot
    {
        protected ItemStack itemstack;
        protected InventoryBase inventory;
        public ItemSlot(InventoryBase inventory) { this.inventory = inventory; }

        public InventoryBase Inventory => inventory;
        public virtual ItemStack Itemstack { get => itemstack; set => itemstack = value; }
        public bool Empty => itemstack == null || itemstack.StackSize <= 0;
        public int StackSize => itemstack?.StackSize ?? 0;
        public virtual int MaxSlotStackSize { get; set; } = 999999;

        /// <summary>
        /// In this stub a slot accepts any source slot, whereas the game's ItemSlot refuses when
        /// its inventory is put-locked and also checks the slot's storage type.
        /// </summary>
        public virtual bool CanHold(ItemSlot sourceSlot) => true;
        /// <summary>
        /// Always true in this stub; the game's ItemSlot refuses to give when its inventory is
        /// take-locked.
        /// </summary>
        public virtual bool CanTake() => true;

        public virtual ItemStack TakeOutWhole()
        {
            var s = itemstack;
            itemstack = null;
            return s;
        }

        public virtual ItemStack TakeOut(int quantity)
        {
            if (itemstack == null) return null;
            if (quantity >= itemstack.StackSize) return TakeOutWhole();
            var s = itemstack.Clone();
            s.StackSize = quantity;
            itemstack.StackSize -= quantity;
            return s;
        }

        /// <summary>Moves up to quantity items into sink where it is empty or holds the same stack; returns how many moved.</summary>
        public virtual int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity = 1)
        {
            if (Empty || !sinkSlot.CanHold(this) || !CanTake()) return 0;
            if (!sinkSlot.Empty && !sinkSlot.Itemstack.Equals(world, itemstack)) return 0;
            int max = Math.Min(sinkSlot.MaxSlotStackSize, itemstack.Collectible.MaxStackSize) - sinkSlot.StackSize;
            int moved = Math.Min(quantity, Math.Min(max, itemstack.StackSize));
            if (moved <= 0) return 0;
            var taken = TakeOut(moved);
            if (sinkSlot.Empty) sinkSlot.Itemstack = taken;
            else sinkSlot.Itemstack.StackSize += moved;
            MarkDirty();
            sinkSlot.MarkDirty();
            return moved;
        }

        public virtual void MarkDirty() => inventory?.DidModifyItemSlot(this);

        public override string ToString() => $"slot ({itemstack})";
    }

    public class ItemSlotSurvival : ItemSlot
    {
        public ItemSlotSurvival(InventoryBase inventory) : base(inventory) { }
    }

    public interface IInventory : IEnumerable<ItemSlot>
    {
        string InventoryID { get; }
        int Count { get; }
        ItemSlot this[int slotId] { get; set; }
        bool RemoveOnClose { get; }
        bool CanPlayerAccess(IPlayer player, EntityPos position);
        int GetSlotId(ItemSlot slot);
        void MarkSlotDirty(int slotId);
        object ActivateSlot(int slotId, ItemSlot sourceSlot);
    }

    public delegate bool OnInventorySlot(ItemSlot slot);
    public delegate void OnInventoryClosedDelegate(IPlayer player);

    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        protected float baseWeight;
        protected string className;
        protected string instanceID;
        public HashSet<string> openedByPlayerGUIds = new();

        public event Action<int> SlotModified;
        public event OnInventoryClosedDelegate OnInventoryClosed;

        protected InventoryBase(string className, string instanceID, ICoreAPI api)
        {
            this.className = className; this.instanceID = instanceID; Api = api;
        }

        protected InventoryBase(string inventoryID, ICoreAPI api)
        {
            className = inventoryID?.Split('-', 2)[0]; instanceID = inventoryID?.Split('-', 2).ElementAtOrDefault(1); Api = api;
        }

        public string InventoryID => className + "-" + instanceID;
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        public virtual bool RemoveOnClose => false;
        public virtual bool Empty => this.All(s => s.Empty);

        /// <summary>Sets the id and api of an inventory made without them, and resolves the stacks it loaded.</summary>
        public virtual void LateInitialize(string inventoryID, ICoreAPI api)
        {
            int i = inventoryID.IndexOf('-');
            className = inventoryID.Substring(0, i); instanceID = inventoryID.Substring(i + 1); Api = api;
            AfterBlocksLoaded(api.World);
        }

        public virtual void AfterBlocksLoaded(IWorldAccessor world)
        {
            foreach (var slot in this) slot.Itemstack?.ResolveBlockOrItem(world);
        }

        public ItemSlot[] Slots => this.ToArray();

        public InventoryNetworkUtil InvNetworkUtil => new(this);

        public virtual bool CanPlayerAccess(IPlayer player, EntityPos position) => true;

        public int GetSlotId(ItemSlot slot)
        {
            for (int i = 0; i < Count; i++) if (this[i] == slot) return i;
            return -1;
        }

        public virtual void DidModifyItemSlot(ItemSlot slot) => MarkSlotDirty(GetSlotId(slot));
        public virtual void MarkSlotDirty(int slotId) => OnItemSlotModified(slotId);
        protected virtual void OnItemSlotModified(int slotId) => SlotModified?.Invoke(slotId);

        /// <summary>A mouse click on a slot: pick up, put down, merge or swap with the stack held on the mouse.</summary>
        public virtual object ActivateSlot(int slotId, ItemSlot sourceSlot)
        {
            var slot = this[slotId];
            var world = Api.World;
            if (sourceSlot.Empty) { if (!slot.Empty && slot.CanTake()) { sourceSlot.Itemstack = slot.TakeOutWhole(); slot.MarkDirty(); } }
            else if (slot.Empty || slot.Itemstack.Equals(world, sourceSlot.Itemstack)) sourceSlot.TryPutInto(world, slot, sourceSlot.StackSize);
            else if (slot.CanHold(sourceSlot) && slot.CanTake())
            {
                (slot.Itemstack, sourceSlot.Itemstack) = (sourceSlot.Itemstack, slot.Itemstack);
                slot.MarkDirty();
            }
            return new Packet_ActivateInventorySlot { InventoryId = InventoryID, SlotId = slotId };
        }

        public virtual void OnOpened(IPlayer player) => openedByPlayerGUIds.Add(player.PlayerUID);
        public virtual void OnClosed(IPlayer player) { openedByPlayerGUIds.Remove(player.PlayerUID); OnInventoryClosed?.Invoke(player); }

        public virtual object Open(IPlayer player) { OnOpened(player); return null; }
        public virtual object Close(IPlayer player) { OnClosed(player); return null; }

        public abstract void FromTreeAttributes(ITreeAttribute tree);
        public abstract void ToTreeAttributes(ITreeAttribute tree);

        public virtual void DropAll(Vintagestory.API.MathTools.Vec3d pos)
        {
            foreach (var slot in this)
                if (!slot.Empty) { Api.World.SpawnItemEntity(slot.TakeOutWhole(), pos); slot.MarkDirty(); }
        }

        public IEnumerator<ItemSlot> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        protected ItemSlot[] SlotsFromTreeAttributes(ITreeAttribute tree, ItemSlot[] slots)
        {
            var t = tree.GetTreeAttribute("slots");
            for (int i = 0; i < slots.Length; i++)
            {
                var s = t?.GetItemstack(i.ToString())?.Clone();
                if (Api != null) s?.ResolveBlockOrItem(Api.World);
                slots[i].Itemstack = s;
            }
            return slots;
        }

        protected void SlotsToTreeAttributes(ItemSlot[] slots, ITreeAttribute tree)
        {
            tree.SetInt("qslots", slots.Length);
            var t = new TreeAttribute();
            for (int i = 0; i < slots.Length; i++) if (!slots[i].Empty) t.SetItemstack(i.ToString(), slots[i].Itemstack);
            tree["slots"] = t;
        }
    }

    /// <summary>Applies an inventory packet that came as a block-entity packet: data holds the clicked slot's id.</summary>
    public class InventoryNetworkUtil
    {
        readonly InventoryBase inventory;
        public InventoryNetworkUtil(InventoryBase inventory) { this.inventory = inventory; }
        /// <summary>
        /// This stub ignores packetId and reads only a four-byte slot id from data to click that
        /// slot with the mouse slot, whereas the game's InventoryNetworkUtil decodes the data
        /// according to the packet id.
        /// </summary>
        public void HandleClientPacket(IPlayer player, int packetId, byte[] data)
        {
            if (data?.Length >= 4 && inventory.CanPlayerAccess(player, player.Entity.Pos)) inventory.ActivateSlot(BitConverter.ToInt32(data, 0), player.InventoryManager.MouseItemSlot);
        }
    }

    /// <summary>A slot that only gives: nothing can be put into it by hand.</summary>
    public class ItemSlotOutput : ItemSlot
    {
        public ItemSlotOutput(InventoryBase inventory) : base(inventory) { }
        public override bool CanHold(ItemSlot sourceSlot) => false;
    }

    /// <summary>An inventory of plain slots, kept in its tree as "slots".</summary>
    public class InventoryGeneric : InventoryBase
    {
        protected ItemSlot[] slots;
        public InventoryGeneric(int quantitySlots, string className, string instanceId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null)
            : base(className, instanceId, api)
        {
            slots = new ItemSlot[quantitySlots];
            for (int i = 0; i < quantitySlots; i++) slots[i] = onNewSlot?.Invoke(i, this) ?? new ItemSlotSurvival(this);
        }
        public InventoryGeneric(int quantitySlots, string invId, ICoreAPI api, Func<int, InventoryGeneric, ItemSlot> onNewSlot = null)
            : this(quantitySlots, invId?.Split('-', 2)[0], invId?.Split('-', 2).ElementAtOrDefault(1), api, onNewSlot) { }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null; set => slots[slotId] = value; }
        public override void FromTreeAttributes(ITreeAttribute tree) => SlotsFromTreeAttributes(tree, slots);
        public override void ToTreeAttributes(ITreeAttribute tree) => SlotsToTreeAttributes(slots, tree);
    }

    /// <summary>A slot that shows one slot of a bag lying elsewhere.</summary>
    public class ItemSlotBagContent : ItemSlotSurvival
    {
        public int BagIndex;
        public int SlotIndex;
        /// <summary>
        /// The storageType argument is dropped here, while the game's ItemSlotBagContent stores it
        /// as the slot's storage type.
        /// </summary>
        public ItemSlotBagContent(InventoryBase inventory, int bagIndex, int slotIndex, EnumItemStorageFlags storageType) : base(inventory)
        {
            BagIndex = bagIndex; SlotIndex = slotIndex;
        }
    }

    [Flags]
    public enum EnumItemStorageFlags { General = 1, Backpack = 2 }

    public interface IHeldBag
    {
        List<ItemSlotBagContent> GetOrCreateSlots(ItemStack bagstack, InventoryBase parentinv, int bagIndex, IWorldAccessor world);
        void Store(ItemStack bagstack, ItemSlotBagContent slot);
        int GetQuantitySlots(ItemStack bagstack);
    }

    /// <summary>The engine's packet for a click on an inventory slot.</summary>
    public class Packet_ActivateInventorySlot
    {
        public string InventoryId;
        public int SlotId;
    }
}
