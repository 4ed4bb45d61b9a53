/*
 * Exposes BlockEntityMicroBlock's selection-box methods as static calls through Harmony reverse
 * patches. The chisel patches use them to run the base micro-block behaviour instead of the
 * chisel's own versions.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BetterChisel.Patch;

[HarmonyPatch(typeof(BlockEntityMicroBlock))]
static class BlockEntityMicroBlockPatch
{
    // Bodies are replaced by Harmony with the original implementation.
    [HarmonyReversePatch]
    [HarmonyPatch("GetSelectionBoxes")]
    public static Cuboidf[] GetSelectionBoxes(BlockEntityMicroBlock instance, IBlockAccessor world,
        BlockPos pos, IPlayer? forPlayer) => null!;

    /// <summary>
    /// Called by the chisel patch before it rebuilds its resizable-mode voxel boxes.
    /// </summary>
    [HarmonyReversePatch]
    [HarmonyPatch("RegenSelectionBoxes")]
    public static void RegenSelectionBoxes(BlockEntityMicroBlock instance, IWorldAccessor? worldForResolve,
        IPlayer? byPlayer) { }
}
