/*
 * The seven-slot inventory of the extended workbench, which works out what a copy of a chiseled
 * block needs and takes it. UpdateChisselCopyRequirements has to run first. It decodes the
 * chiseled block on slot 0, sums the voxels per material block id and keeps a block count for each
 * material. HasCopyMaterials, GetOutputText and ConsumeMaterialsCopyChiselBlock then read that
 * count. Materials are matched by block id across slots 2 to 5. FillOutput either stacks onto slot
 * 6 or drops the stack into the world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace workbenchexpansion.src.inventory
{
    /// <summary>
    /// Slot 0 holds the chiseled block to copy, slot 1 the chisel, slots 2 to 5 the materials and slot 6 the output.
    /// </summary>
    public class InventoryWorkbenchExtended : InventoryBase
    {
        private const int MaterialSlotsStart = 2;
        private const int OutputSlot = 6;
        // A whole block of a material holds 16x16x16 voxels
        private const int VoxelsPerBlock = 16 * 16 * 16;

        private readonly ItemSlot[] slots;

        // Block id of each material the copy needs, with the number of those blocks
        private Dictionary<int, int> copyRequirements = new Dictionary<int, int>();

        public BlockPos pos;

        public InventoryWorkbenchExtended(string inventoryId, ICoreAPI api) : base(inventoryId, api)
        {
            slots = new ItemSlot[OutputSlot + 1];
            // Slots 0 to 5 are survival slots, and slot 6 is an output slot.
            for (int i = 0; i < OutputSlot; i++) slots[i] = new ItemSlotSurvival(this);
            slots[OutputSlot] = new ItemSlotOutput(this);
        }

        public override int Count => slots.Length;

        public override ItemSlot this[int slotId]
        {
            // Reads outside the range give null, while writes go straight to the array and throw
            // on a bad index.
            get => slotId >= 0 && slotId < slots.Length ? slots[slotId] : null;
            set => slots[slotId] = value;
        }

        public bool HasChiseledBlockOnInputZero => slots[0].Itemstack?.Block is BlockChisel;

        public bool HasChiselToolOnInputOne => slots[1].Itemstack?.Collectible is ItemChisel;

        private IEnumerable<ItemSlot> MaterialSlots => slots.Skip(MaterialSlotsStart).Take(OutputSlot - MaterialSlotsStart);

        private int MaterialQuantity(int blockId)
        {
            // Sums the stack sizes of the material slots whose block has this id. Item stacks have
            // no block, so they never match.
            return MaterialSlots.Where(slot => slot.Itemstack?.Block?.BlockId == blockId).Sum(slot => slot.StackSize);
        }

        /// <summary>
        /// One block of each material for every 4096 of its voxels (rounded up) in the chiseled block on slot 0.
        /// </summary>
        public void UpdateChisselCopyRequirements()
        {
            // The requirements are cleared first, so with no chiseled block on slot 0 nothing is
            // required and HasCopyMaterials is false.
            copyRequirements = new Dictionary<int, int>();
            if (!HasChiseledBlockOnInputZero) return;

            var chiseled = new BlockEntityChisel();
            chiseled.FromTreeAttributes(slots[0].Itemstack.Attributes, Api.World);
            var cuboid = new CuboidWithMaterial();
            var voxels = new Dictionary<int, int>();
            foreach (uint packed in chiseled.VoxelCuboids)
            {
                BlockEntityMicroBlock.FromUint(packed, cuboid);
                int blockId = chiseled.BlockIds[cuboid.Material];
                // Each cuboid adds its voxel count to its material's block id. For example, a
                // 4x2x1 cuboid adds 8.
                voxels[blockId] = voxels.GetValueOrDefault(blockId) + cuboid.SizeXYZ;
            }

            foreach (var (blockId, count) in voxels)
            {
                // This is ceiling division: 4097 voxels of one material need 2 blocks, and 1 voxel
                // needs 1.
                copyRequirements[blockId] = (count + VoxelsPerBlock - 1) / VoxelsPerBlock;
            }
        }

        public bool HasCopyMaterials()
        {
            // Every material must be present in full. With no requirements this gives false rather
            // than a vacuous true.
            return copyRequirements.Count > 0 && copyRequirements.All(req => MaterialQuantity(req.Key) >= req.Value);
        }

        public void FillOutput(ItemStack stack, BlockPos pos)
        {
            ItemSlot output = slots[OutputSlot];
            if (output.Empty)
            {
                output.Itemstack = stack;
            }
            else if (output.Itemstack.Equals(Api.World, stack) && output.StackSize + stack.StackSize <= stack.Collectible.MaxStackSize)
            {
                output.Itemstack.StackSize += stack.StackSize;
            }
            else
            {
                // An unequal stack, or one that would go over the max stack size, is spawned at
                // the block centre, one block above pos. The output slot is then left unmarked.
                Api.World.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 1, 0.5));
                return;
            }

            output.MarkDirty();
        }

        /// <summary>Takes the materials of the given number of copies and wears the chisel by chiselDamage.</summary>
        public void ConsumeMaterialsCopyChiselBlock(int copies, int chiselDamage, IPlayer player)
        {
            foreach (var (blockId, quantity) in copyRequirements)
            {
                // Slots are emptied in order until quantity times copies is taken. If the slots
                // hold less, what they have is taken.
                int left = quantity * copies;
                foreach (ItemSlot slot in MaterialSlots.Where(slot => slot.Itemstack?.Block?.BlockId == blockId))
                {
                    int take = Math.Min(left, slot.StackSize);
                    slot.TakeOut(take);
                    slot.MarkDirty();
                    left -= take;
                    if (left == 0) break;
                }
            }

            ItemSlot chiselSlot = slots[1];
            // Damages whatever stack is in slot 1 and skips only an empty slot. The player may be
            // null.
            chiselSlot.Itemstack?.Collectible.DamageItem(Api.World, player?.Entity, chiselSlot, chiselDamage);
        }

        public string GetOutputText()
        {
            if (!HasChiseledBlockOnInputZero) return "";

            var lines = copyRequirements.Select(req =>
            {
                Block material = Api.World.GetBlock(req.Key);
                int missing = req.Value - MaterialQuantity(req.Key);
                // For example, a need of 3 blocks with 1 held gives "3x <name> (2 missing)".
                return $"{req.Value}x {material.GetHeldItemName(new ItemStack(material))}" + (missing > 0 ? $" ({missing} missing)" : "");
            });
            return "Copy needs: " + string.Join(", ", lines);
        }

        // Saves so far only know the present slot layout, so there is nothing to move
        public void migrateOldSlots()
        {
        }

        public override void FromTreeAttributes(ITreeAttribute tree)
        {
            SlotsFromTreeAttributes(tree, slots);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            SlotsToTreeAttributes(slots, tree);
        }
    }
}
