/*
 * Decides from the world config whether chiselling is enabled and whether a block qualifies.
 * IsChiselableBlock checks in a fixed order, and the first rule that applies decides. First, air
 * and liquid are refused. Then conditional chiselability on the block or one of its behaviors is
 * accepted. Next an explicit canChisel attribute is honoured. After that, decor and non-cube
 * blocks are refused. Last comes the "stonewood" material limit.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace BetterChisel.Util
{
    public static class ChiselHelper
    {
        private static readonly HashSet<EnumBlockMaterial> NonChiselableMaterials =
        [
            EnumBlockMaterial.Air,
            EnumBlockMaterial.Liquid
        ];

        private static readonly ICollection<EnumBlockMaterial> ChiselableMaterials =
        [
            EnumBlockMaterial.Wood,
            EnumBlockMaterial.Stone,
            EnumBlockMaterial.Ore,
            EnumBlockMaterial.Ceramic
        ];

        public static bool CanChisel(IWorldAccessor world, out string chiselMode)
        {
            // Any value other than "off" counts as enabled, including a missing one.
            return (chiselMode = world.Config.GetString("chiselMode")) != "off";
        }

        public static bool IsChiselableBlock(Block block, string chiselMode)
        {
            // Blocks made out of these materials should never be chiselable.
            if (NonChiselableMaterials.Contains(block.BlockMaterial))
            {
                return false;
            }

            // Blocks that support vertical chiseling are chiselable.
            if (block is IConditionalChiselable)
            {
                return true;
            }

            var isDecor = false;
            foreach (var behavior in block.BlockBehaviors)
            {
                if (behavior is IConditionalChiselable)
                {
                    return true;
                }

                // Exact type match, so subclasses of BlockBehaviorDecor are not treated as decor.
                if (!isDecor && behavior.GetType() == typeof(BlockBehaviorDecor))
                {
                    isDecor = true;
                }
            }

            // An explicit attribute overrides the shape and mode checks below, in either
            // direction.
            if (block.Attributes?["canChisel"] is { Exists: true } attribute)
            {
                return attribute.AsBool();
            }

            // && binds tighter: a block fails if it is decor, or if it is neither drawn as a cube
            // nor shaped as the basic cube.
            if (isDecor ||
                block.DrawType != EnumDrawType.Cube &&
                block.Shape?.Base.Path != "block/basic/cube")
            {
                return false;
            }

            // In "stonewood" mode only mudbrick blocks and wood, stone, ore or ceramic materials
            // pass; any other mode accepts every remaining cube block.
            return chiselMode != "stonewood" || block.Code.Path.Contains("mudbrick") ||
                   ChiselableMaterials.Contains(block.BlockMaterial);
        }
    }
}
