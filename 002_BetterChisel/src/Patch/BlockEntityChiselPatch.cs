/*
 * Harmony prefixes replace parts of BlockEntityChisel so a resizable chisel mode uses the player's
 * current selection instead of a fixed chisel size. In that mode, size queries return the
 * selection's volume. Voxel selection boxes are rebuilt from the block's voxel cuboids, stepped
 * one voxel at a time or, with snapping, by the selection size. Other modes either return true
 * from the prefix so the original runs, or call reverse-patched copies of BlockEntityMicroBlock's
 * methods. The private selectionBoxesVoxels cache is shared state: it is cleared when the tracked
 * size value changes, and it is refilled only when already present or when a load is forced.
 */
using BetterChisel.Selection;
using BetterChisel.System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BetterChisel.Patch;

[HarmonyPatch(typeof(BlockEntityChisel))]
static class BlockEntityChiselPatch
{
    static readonly Vec3i One = new(1, 1, 1);

    [HarmonyPrefix]
    [HarmonyPatch(nameof(BlockEntityChisel.GetChiselSize))]
    static bool GetChiselSize(BlockEntityChisel __instance, IPlayer player, ref int __result)
    {
        var mode = __instance.GetChiselModeData(player);
        if (mode is ResizableChiselMode)
            __result = ResizableChiselSystem.GetChiselSelection(player).Volume;
        else if (mode is not null)
            __result = mode.ChiselSize;
        // Returning false skips the original, so when no mode data is found the result stays at
        // its default.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(BlockEntityChisel.GetSelectionBoxes))]
    static bool GetSelectionBoxes(BlockEntityChisel __instance, IBlockAccessor world, BlockPos pos, IPlayer? forPlayer, ref Cuboidf[] __result)
    {
        if (__instance.Api?.Side == EnumAppSide.Client && __instance.DetailingMode)
        {
            // On the client a missing player is taken to be the local player.
            forPlayer ??= (__instance.Api.World as IClientWorldAccessor)!.Player;
            var self = Traverse.Create(__instance);
            var prevSize = self.Field<int>("prevSize");
            var mode = __instance.GetChiselModeData(forPlayer);
            var packedData = 0;
            // prevSize tracks either the fixed chisel size or the selection's packed data offset
            // by 9. Any change between calls discards the cached voxel boxes so they are built
            // again.
            if (mode is ResizableChiselMode)
                packedData = ResizableChiselSystem.GetChiselSelection(forPlayer).PackedData + 9;
            else if (mode is not null)
                packedData = mode.ChiselSize;

            // Slightly hacky. Works because this function is only called by the client via the BlockBehaviorDecor.
            if (prevSize.Value > 0 && prevSize.Value != packedData)
                self.Field("selectionBoxesVoxels").SetValue(null);
            prevSize.Value = packedData;

            // Calls the private original method through reflection to return the cached voxel
            // boxes or create them.
            __result = self.Method("GetOrCreateVoxelSelectionBoxes", forPlayer).GetValue<Cuboidf[]>();
        }
        else
            __result = BlockEntityMicroBlockPatch.GetSelectionBoxes(__instance, world, pos, forPlayer);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(BlockEntityChisel.RegenSelectionBoxes))]
    static bool RegenSelectionBoxes(BlockEntityChisel __instance, IWorldAccessor worldForResolve, IPlayer byPlayer)
    {
        // Only the resizable mode is handled here; returning true lets the original run for every
        // other mode.
        if (__instance.GetChiselModeData(byPlayer) is not ResizableChiselMode)
            return true;

        // The base micro-block boxes are regenerated first. Voxel boxes are refreshed only if they
        // were already cached, because mustLoad is false.
        BlockEntityMicroBlockPatch.RegenSelectionBoxes(__instance, worldForResolve, byPlayer);
        // Without a player there is no selection to build from, so the voxel cache is cleared
        // instead.
        if (byPlayer is not null)
            RegenSelectionVoxelBoxes(__instance, ResizableChiselSystem.GetChiselSelection(byPlayer), false);
        else
            Traverse.Create(__instance).Field("selectionBoxesVoxels").SetValue(null);

        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch("GenerateSelectionVoxelBoxes")]
    static bool GenerateSelectionVoxelBoxes(BlockEntityChisel __instance, IPlayer byPlayer)
    {
        if (__instance.GetChiselModeData(byPlayer) is not ResizableChiselMode)
            return true;

        // mustLoad is true here, which forces the boxes to be built even when no cache exists yet.
        RegenSelectionVoxelBoxes(__instance, ResizableChiselSystem.GetChiselSelection(byPlayer), true);
        return false;
    }

    static void RegenSelectionVoxelBoxes(BlockEntityChisel entity, ChiselSelection selection, bool mustLoad)
    {
        var self = Traverse.Create(entity);
        var selectionBoxesVoxels = self.Field<Cuboidf[]>("selectionBoxesVoxels");
        // With no cache and no forced load there is nothing to refresh.
        if (selectionBoxesVoxels.Value is null && !mustLoad)
            return;

        // Borrows BlockEntityMicroBlock's static temporary cuboid array and reuses its first
        // element as the buffer each packed cuboid is decoded into.
        var tmpCuboids = Traverse.Create<BlockEntityMicroBlock>().Property("tmpCuboids", null).GetValue<CuboidWithMaterial[]>();
        var cuboid = tmpCuboids[0];

        // With snapping, the loop steps by the selection size so boxes align to selection-sized
        // cells; otherwise every voxel gets its own box.
        var step = selection.SnapToGrid ? selection.ToVec3i() : One;
        var sx = selection.SizeX / 16f;
        var sy = selection.SizeY / 16f;
        var sz = selection.SizeZ / 16f;
        var cuboids = new HashSet<Cuboidf>();
        for (int j = 0; j < entity.VoxelCuboids.Count; j++)
        {
            BlockEntityMicroBlock.FromUint(entity.VoxelCuboids[j], cuboid);
            // Each start is rounded down to a multiple of the step: with step 4 and X1 = 6, x runs
            // 4, 8, … while it stays below X2.
            for (int x = cuboid.X1 - cuboid.X1 % step.X; x < cuboid.X2; x += step.X)
                for (int y = cuboid.Y1 - cuboid.Y1 % step.Y; y < cuboid.Y2; y += step.Y)
                    for (int z = cuboid.Z1 - cuboid.Z1 % step.Z; z < cuboid.Z2; z += step.Z)
                    {
                        if (selection.SnapToGrid)
                        {
                            // A snapped box covers the whole grid cell that holds the voxel: x = 6
                            // with SizeX = 4 gives floor(1.5) = 1, so lx = 0.25 and hx = 0.5.
                            var lx = (float)Math.Floor((float)x / selection.SizeX) * sx;
                            var ly = (float)Math.Floor((float)y / selection.SizeY) * sy;
                            var lz = (float)Math.Floor((float)z / selection.SizeZ) * sz;
                            float hx = lx + sx, hy = ly + sy, hz = lz + sz;

                            // Cells that would cross the block's far face are dropped: with SizeX
                            // = 5 and x = 15, lx = 0.9375 and hx = 1.25.
                            if (hx <= 1 && hy <= 1 && hz <= 1)
                                cuboids.Add(new Cuboidf(lx, ly, lz, hx, hy, hz));
                        }
                        else
                        {
                            var lx = x / 16f;
                            var ly = y / 16f;
                            var lz = z / 16f;
                            // An unsnapped box starts at the voxel and extends by the selection
                            // size, shifted back if needed to stay inside the block.
                            var hx = Expand(ref lx, sx);
                            var hy = Expand(ref ly, sy);
                            var hz = Expand(ref lz, sz);
                            cuboids.Add(new Cuboidf(lx, ly, lz, hx, hy, hz));
                        }
                    }
        }

        selectionBoxesVoxels.Value = cuboids.ToArray();
        return;

        // Clamps a box at the far face: pos 0.875 with size 0.25 gives edge 1.125, so pos becomes
        // 0.75 and 1 is returned.
        static float Expand(ref float pos, float size)
        {
            float edge = pos + size;
            if (edge > 1f)
            {
                pos = 1f - size;
                return 1f;
            }
            return edge;
        }
    }
}
