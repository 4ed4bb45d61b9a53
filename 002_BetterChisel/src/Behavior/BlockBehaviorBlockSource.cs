using System.Collections.Generic;
using BetterChisel.Util;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace BetterChisel.Behavior
{
    /// <summary>
    /// Block behavior that marks player placed blocks. It tracks whether the block was placed by the player.
    /// </summary>
    /// <seealso cref="BlockSource" />
    public class BlockBehaviorBlockSource : BlockBehavior
    {
        public BlockBehaviorBlockSource(Block block) : base(block)
        {
        }

        // Keeps track of positions of blocks that have just been placed by the player. The "proper" method of
        // tracking the source of a block ("IsPlayerPlaced" on the chunk data) can only be used in
        //"OnBlockPlaced".
        private static readonly ICollection<BlockPos> PlayerPlacedAt = new HashSet<BlockPos>();

        public override bool CanPlaceBlock(IWorldAccessor world, IPlayer? player, BlockSelection selection,
            ref EnumHandling handling, ref string? failureCode)
        {
            // Keep track of position of the block that has just been placed by the player.
            PlayerPlacedAt.Add(selection.Position);

            return true;
        }

        public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        {
            // We have to check if the placed block was placed by the player. If we would rely only on chunk data
            // we could easily mark existing blocks (from world gen or placed by an admin) as player placed.
            // CanPlaceBlock and OnBlockPlaced call is the one thing that all blocks are guaranteed to have if the block
            // is player placed, which is required by this type.
            if (PlayerPlacedAt.Remove(pos))
            {
                BlockSource.SetPlayerPlaced(world, pos, true);
            }
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos, ref EnumHandling handling)
        {
            if (!BlockSource.ShouldTrackBlockAt(world, pos))
            {
                BlockSource.SetPlayerPlaced(world, pos, false);
            }
        }
    }
}
