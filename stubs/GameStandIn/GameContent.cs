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
    public class BlockEntityGroundStorage : BlockEntity, IBlockEntityInteractable
    {
        readonly InventoryGeneric inventory;
        public BlockEntityGroundStorage() { inventory = new InventoryGeneric(4, "groundstorage", "-", null); }
        public InventoryBase Inventory => inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory.LateInitialize("groundstorage-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        }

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

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory") ?? new TreeAttribute());
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var t = new TreeAttribute();
            inventory.ToTreeAttributes(t);
            tree["inventory"] = t;
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.Side == EnumAppSide.Server) inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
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
