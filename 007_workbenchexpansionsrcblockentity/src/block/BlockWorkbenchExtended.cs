/*
 * Places and removes the workbench as a pair of blocks, and passes interaction on to the block
 * entity of the left part. Part codes are built from the first code part, the part name and the
 * facing. The right part stands one step to the right of the left one, as seen along the facing.
 * On the server, breaking one part breaks the other, and only the left part drops an item.
 */
using SharedLibrary;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using workbenchexpansion.src.blockentity;

namespace workbenchexpansion.src.block
{
    /// <summary>
    /// The two-part workbench: the left part where it is placed, the right part beside it, both facing where the placing
    /// player looks. Holding the interaction on either part works the bench.
    /// </summary>
    public class BlockWorkbenchExtended : Block
    {
        /// <summary>
        /// The facing is read from the last part of the code, so every part's code must end in a
        /// horizontal facing code.
        /// </summary>
        private BlockFacing Facing => BlockFacing.FromCode(LastCodePart());

        private bool IsLeft => Variant["part"] == "left";

        private Block Part(IWorldAccessor world, string part, BlockFacing facing)
        {
            return world.GetBlock(new AssetLocation(Code.Domain, FirstCodePart() + "-" + part + "-" + facing.Code));
        }

        private BlockPos OtherPartPos(BlockPos pos)
        {
            // From the left part the other part is one step right, and from the right part it is
            // one step left.
            return BlockPosCalculator.GetLeftToRightPositionHorizontal(IsLeft ? 1 : -1, 0, Facing, pos);
        }

        public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
        {
            BlockFacing facing = BlockFacing.HorizontalFromYaw(byPlayer.Entity.Pos.Yaw);
            BlockPos rightPos = BlockPosCalculator.GetLeftToRightPositionHorizontal(1, 0, facing, blockSel.Position);
            // Both a refused placement and a right-hand cell whose Replaceable is below 6000 fail
            // with the same notenoughspace code.
            if (!CanPlaceBlock(world, byPlayer, blockSel, ref failureCode) || world.BlockAccessor.GetBlock(rightPos).Replaceable < 6000)
            {
                failureCode = "notenoughspace";
                return false;
            }

            world.BlockAccessor.SetBlock(Part(world, "left", facing).BlockId, blockSel.Position, itemstack);
            world.BlockAccessor.SetBlock(Part(world, "right", facing).BlockId, rightPos, itemstack);
            return true;
        }

        // Removing either part breaks the other, so that the left part's contents drop wherever the bench is broken
        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            base.OnBlockRemoved(world, pos);
            BlockPos otherPos = OtherPartPos(pos);
            // Only a workbench part at the other position is broken, so any other block standing
            // there is left alone.
            if (world.Side == EnumAppSide.Server && world.BlockAccessor.GetBlock(otherPos) is BlockWorkbenchExtended)
            {
                world.BlockAccessor.BreakBlock(otherPos, null);
            }
        }

        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            // The drop is always a north-facing left block, whatever the facing, and the right
            // part drops nothing, so a whole pair gives one item.
            return IsLeft ? new[] { new ItemStack(Part(world, "left", BlockFacing.NORTH)) } : new ItemStack[0];
        }

        public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Returning true keeps the interaction going on each step. The left entity marks the
            // player as crafting until OnBlockInteractStop clears it.
            LeftPart(world, blockSel.Position)?.SetPlayerCrafting(byPlayer, true);
            return true;
        }

        public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            LeftPart(world, blockSel.Position)?.SetPlayerCrafting(byPlayer, false);
        }

        private BeWorkbenchExtended LeftPart(IWorldAccessor world, BlockPos pos)
        {
            // This gives null when the left position holds no BeWorkbenchExtended, and the
            // callers' ?. then skips the call.
            return world.BlockAccessor.GetBlockEntity(IsLeft ? pos : OtherPartPos(pos)) as BeWorkbenchExtended;
        }
    }
}
