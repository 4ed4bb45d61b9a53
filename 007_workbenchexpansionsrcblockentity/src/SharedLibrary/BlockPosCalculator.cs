using Vintagestory.API.MathTools;

namespace SharedLibrary
{
    public static class BlockPosCalculator
    {
        /// <summary>
        /// The position leftToRight steps to the right and frontToBack steps ahead of pos, as seen by someone looking
        /// towards facing (looking north, right is east).
        /// </summary>
        public static BlockPos GetLeftToRightPositionHorizontal(int leftToRight, int frontToBack, BlockFacing facing, BlockPos pos)
        {
            BlockFacing right = BlockFacing.HORIZONTALS[(facing.Index + 1) % 4];
            return pos.AddCopy(right.Normali.X * leftToRight + facing.Normali.X * frontToBack, 0,
                right.Normali.Z * leftToRight + facing.Normali.Z * frontToBack);
        }
    }
}
