// Stand-in for the game's own content classes (Vintagestory.GameContent): lantern, ground storage, bags, fences.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface IConditionalChiselable { }
    public class BlockWattleFence : Block { }
    public class BlockBehaviorDecor : BlockBehavior { public BlockBehaviorDecor(Block block) : base(block) { } }

    public class BlockLantern : Block
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte[] GetLightHsv(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null) => LightHsv;
    }

    /// <summary>Items laid on the ground: four cells, one selection box each (box index = slot).</summary>
    public class BlockEntityGroundStorage : BlockEntityContainer, IBlockEntityInteractable
    {
        readonly InventoryGeneric inventory = new(4, null, null, null);
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "groundstorage";

        /// <summary>
        /// This always gives the same four quarter cells, each a quarter of a block high, whatever
        /// is stored there. In the game the ground storage boxes follow how the stored items are
        /// laid out, such as one centred item, two halves, four quadrants or a pile.
        /// </summary>
        public Cuboidf[] GetSelectionBoxes() =>
            Enumerable.Range(0, 4).Select(i => new Cuboidf(i % 2 * 0.5f, 0, i / 2 * 0.5f, i % 2 * 0.5f + 0.5f, 0.25f, i / 2 * 0.5f + 0.5f)).ToArray();

        /// <summary>A held stack goes into an empty cell; an empty hand takes the cell's stack.</summary>
        public bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var cell = inventory[blockSel.SelectionBoxIndex];
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (cell == null) return false;
            if (!hand.Empty && cell.Empty) hand.TryPutInto(Api.World, cell, hand.StackSize);
            else if (hand.Empty && !cell.Empty) cell.TryPutInto(Api.World, hand, cell.StackSize);
            else return false;
            MarkDirty();
            return true;
        }
    }

    public class BlockGroundStorage : Block
    {
        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos) =>
            blockAccessor.GetBlockEntity<BlockEntityGroundStorage>(pos)?.GetSelectionBoxes() ?? base.GetSelectionBoxes(blockAccessor, pos);

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => new ItemStack[0];
    }

    /// <summary>A bag's slots kept in its stack: attributes backpack/slots/slot-N.</summary>
    public class CollectibleBehaviorHeldBag : CollectibleBehavior, IHeldBag
    {
        public CollectibleBehaviorHeldBag(CollectibleObject collObj) : base(collObj) { }

        public int GetQuantitySlots(ItemStack bagstack) => collObj.Attributes?["backpack"]["quantitySlots"].AsInt() ?? 0;

        public List<ItemSlotBagContent> GetOrCreateSlots(ItemStack bagstack, InventoryBase parentinv, int bagIndex, IWorldAccessor world)
        {
            var stored = bagstack.Attributes.GetOrAddTreeAttribute("backpack").GetOrAddTreeAttribute("slots");
            var list = new List<ItemSlotBagContent>();
            for (int i = 0; i < GetQuantitySlots(bagstack); i++)
            {
                var slot = new ItemSlotBagContent(parentinv, bagIndex, i, EnumItemStorageFlags.General);
                var s = stored.GetItemstack("slot-" + i)?.Clone();
                s?.ResolveBlockOrItem(world);
                slot.Itemstack = s;
                list.Add(slot);
            }
            return list;
        }

        public void Store(ItemStack bagstack, ItemSlotBagContent slot)
        {
            var stored = bagstack.Attributes.GetOrAddTreeAttribute("backpack").GetOrAddTreeAttribute("slots");
            if (slot.Empty) stored.RemoveAttribute("slot-" + slot.SlotIndex);
            else stored.SetItemstack("slot-" + slot.SlotIndex, slot.Itemstack);
        }
    }
}
