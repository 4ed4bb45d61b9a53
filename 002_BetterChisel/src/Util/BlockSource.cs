/*
 * Records which blocks were placed by players. Each chunk keeps a set of packed local positions
 * under a mod key in its LiveModData, and reads fall back to the moddata stored on the chunk. A
 * set is created only when a position is added, and is dropped from LiveModData once it becomes
 * empty. ShouldTrack picks the block types that receive the tracking behavior.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BetterChisel.Util
{
    public static class BlockSource
    {
        /// <summary>
        /// Wattle fences are tracked by type, whether or not they pass the chiselable-block check.
        /// </summary>
        private static readonly HashSet<Type> TrackedBlocks = [typeof(BlockWattleFence)];

        private static readonly string PlayerPlacedBlocksKey = BetterChiselSystem.CreateKey("playerPlacedBlocks");

        public static bool ShouldTrackBlockAt(IWorldAccessor world, BlockPos pos)
        {
            if (!ChiselHelper.CanChisel(world, out var chiselMode))
            {
                return false;
            }

            // A missing block at the position counts as not tracked.
            if (world.BlockAccessor.GetBlock(pos) is not { } block)
            {
                return false;
            }

            return ShouldTrack(block, chiselMode);
        }

        public static bool ShouldTrack(Block block, string chiselMode)
        {
            return TrackedBlocks.Contains(block.GetType()) || ChiselHelper.IsChiselableBlock(block, chiselMode);
        }

        public static bool SetPlayerPlaced(IWorldAccessor world, BlockPos pos, bool playerPlaced)
        {
            // Only adding may create a set; removing from or querying a chunk without one returns
            // false.
            return ApplyToPlayerPlacedBlocks(world, pos,
                (blocks, index) => playerPlaced ? blocks.Add(index) : blocks.Remove(index), playerPlaced);
        }

        public static bool IsPlayerPlaced(IWorldAccessor world, BlockPos pos)
        {
            return ApplyToPlayerPlacedBlocks(world, pos, (blocks, index) => blocks.Contains(index));
        }

        private static bool ApplyToPlayerPlacedBlocks(
            IWorldAccessor world,
            BlockPos pos,
            Func<HashSet<int>, int, bool> op,
            bool generateEmptySet = false)
        {
            var chunk = world.BlockAccessor.GetChunkAtBlockPos(pos);
            if (chunk == null)
            {
                return false;
            }

            // LiveModData is checked first so repeated calls reuse one in-memory set; otherwise
            // the chunk's stored moddata is read.
            var hasExistingSet = chunk.LiveModData.TryGetValue(PlayerPlacedBlocksKey, out var moddata);
            var blocks =
                hasExistingSet
                    ? moddata as HashSet<int>
                    : chunk.GetModdata<HashSet<int>>(PlayerPlacedBlocksKey);
            if (blocks == null)
            {
                if (generateEmptySet)
                {
                    blocks = [];
                }
                else
                {
                    return false;
                }
            }

            // Local x, y and z (0 to 31) sit in bits 0, 6 and 12. For example, position (33, 70,
            // 5) gives 1 | 6<<6 | 5<<12 = 20865.
            var index = pos.X % 32 | pos.Y % 32 << 6 |
                        pos.Z % 32 << 12;
            var result = op(blocks, index);

            // An emptied set is removed from LiveModData; a new empty set from a failed add is
            // simply discarded.
            if (blocks.Count <= 0)
            {
                if (hasExistingSet)
                {
                    chunk.LiveModData.Remove(PlayerPlacedBlocksKey);
                    return result;
                }
            }
            else if (!hasExistingSet)
            {
                // A newly created or freshly read set is kept in LiveModData so later calls share
                // this instance.
                chunk.LiveModData[PlayerPlacedBlocksKey] = blocks;
            }

            return result;
        }
    }
}
