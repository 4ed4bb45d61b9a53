/*
 * A chisel mode whose footprint is the player's own selection rather than a fixed cube. A break
 * removes a selection-sized box at the hit voxel, and an add places one offset outward from the
 * hit face by the selection's size along that face's normal. Each change first passes a survival
 * size limit and an optional material-quantity check. The voxel grid is then rewritten, the cuboid
 * list rebuilt through reflection and neighbours notified. Removals on the client also spawn
 * debris particles scaled to the selection.
 */
using BetterChisel.Net;
using BetterChisel.Selection;
using BetterChisel.System;
using BetterChisel.Util;
using Cairo;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using VSSurvivalMod.Systems.ChiselModes;

namespace BetterChisel.Patch;

public class ResizableChiselMode : ChiselMode
{
    /// <summary>
    /// Outside creative, selections larger than this are refused on blocks not placed by a player;
    /// 8x8x8 = 512 passes but 8x8x9 does not.
    /// </summary>
    private static readonly int ChiselLimit = 512;

    public override DrawSkillIconDelegate DrawAction(ICoreClientAPI capi)
    {
        return (ctx, x, y, w, h, rgba)
            => capi.Gui.DrawSvg(capi.Assets.Get(BetterChiselSystem.CreateKey("textures/icons/cube.svg")),
                ctx.GetTarget() as ImageSurface, ctx.Matrix, 0, 0, 48, 48,
                    ColorUtil.ColorFromRgba(rgba));
    }

    public override bool Apply(BlockEntityChisel entity, IPlayer player, Vec3i voxelPos,
        BlockFacing facing, bool isBreak, byte materialId)
    {
        var selection = ResizableChiselSystem.GetChiselSelection(player);
        if (isBreak)
            return SetVoxel(entity, player, voxelPos, selection, false, materialId);

        // An add lands beside the clicked face: with SizeX = 3 on the +X face, voxelPos moves 3
        // along X, and on the -X face it moves -3.
        voxelPos += selection.ToVec3i().Mul(facing.Normali);
        // Only the origin is bounds-checked; the far end is clipped to 16 in SetVoxels.
        return voxelPos.X is >= 0 and < 16 && voxelPos.Y is >= 0 and < 16 && voxelPos.Z is >= 0 and < 16
            && SetVoxel(entity, player, voxelPos, selection, true, materialId);
    }

    bool SetVoxel(BlockEntityChisel entity, IPlayer player, Vec3i voxelPos, ChiselSelection selection,
        bool add, byte materialId)
    {
        if (player.WorldData.CurrentGameMode != EnumGameMode.Creative
            && selection.Volume > ChiselLimit && !BlockSource.IsPlayerPlaced(entity.Api.World, entity.Pos))
        {
            var api = entity.Api;
            if (api.Side == EnumAppSide.Client)
                (api as ICoreClientAPI)!.TriggerIngameError(this, BetterChiselSystem.CreateKey("chisellimit", out var key),
                    Lang.Get(key, ChiselLimit));
            return false;
        }

        // The constraint flag is read as a static field by reflection, and the check applies only
        // to adds on entities with known material amounts.
        if (add && Traverse.Create<BlockEntityChisel>().Field("ConstrainToAvailableMaterialQuantity").GetValue<bool>()
            && entity.AvailMaterialQuantities is not null)
        {
            var cb = new CuboidWithMaterial();
            var mats = 0;
            foreach (var voxelCuboid in entity.VoxelCuboids)
            {
                BlockEntityMicroBlock.FromUint(voxelCuboid, cb);
                if (cb.Material == materialId)
                    mats += cb.SizeXYZ;
            }

            // The whole selection volume is added to the existing voxel count of this material
            // before comparing with the available quantity.
            mats += selection.Volume;
            if (mats > entity.AvailMaterialQuantities[materialId])
            {
                (entity.Api as ICoreClientAPI)?.TriggerIngameError(entity, "outofmaterial",
                    Lang.Get("Out of material, add more material to continue adding voxels"));
                return false;
            }
        }

        // When no voxel changed, no particles are spawned and false is returned.
        if (!SetVoxels(entity, voxelPos, selection, add, materialId))
            return false;

        if (entity.Api.Side == EnumAppSide.Client && !add)
        {
            var world = entity.Api.World;
            // Particle count and size grow with the cube root of the volume: 512 voxels gives
            // scale 8 and 40 to 42 particles.
            var scale = (int)Math.Round(Math.Pow(selection.Volume, 1d / 3d), MidpointRounding.AwayFromZero);
            int amount = scale * 5 + world.Rand.Next(3);
            var spawnMat = world.GetBlock(entity.BlockIds[materialId]);
            // dims is the selection size over 64, a quarter of its size in blocks, so particles
            // spawn between a quarter and a half of the way across the removed box.
            var dims = selection.ToVec3d().Div(64d);
            var from = entity.Pos.ToVec3d().Add(voxelPos.ToVec3d().Div(16d)).Add(dims);
            var to = from + dims;
            var minVelocity = new Vec3f(-1f, -0.5f, -1f);
            var maxVelocity = new Vec3f(1f, scale / 3f + 1, 1f);
            while (amount-- > 0)
                world.SpawnParticles(1f, spawnMat.GetRandomColor((ICoreClientAPI)entity.Api, entity.Pos, BlockFacing.UP, -1) | -16777216,
                    from, to, minVelocity, maxVelocity, 1, 1f,
                    scale / 30f + world.Rand.NextSingle() * 0.25f + 0.1f, EnumParticleModel.Cube);
        }

        return true;
    }

    /// <summary>
    /// Clips the box to the 16-voxel block and edits the expanded boolean and material grids, then
    /// reports whether any voxel actually changed. An add counts as a change only where a voxel was
    /// empty or held another material.
    /// </summary>
    static bool SetVoxels(BlockEntityChisel entity, Vec3i pos, ChiselSelection selection, bool add, byte materialId)
    {
        int toX = Math.Min(pos.X + selection.SizeX, 16);
        int toY = Math.Min(pos.Y + selection.SizeY, 16);
        int toZ = Math.Min(pos.Z + selection.SizeZ, 16);
        var changed = false;
        entity.ConvertToVoxels(out var voxels, out var materials);
        for (int i = pos.X; i < toX; i++)
            for (int j = pos.Y; j < toY; j++)
                for (int k = pos.Z; k < toZ; k++)
                {
                    if (add)
                    {
                        changed |= !voxels[i, j, k] || materials[i, j, k] != materialId;
                        voxels[i, j, k] = true;
                        materials[i, j, k] = materialId;
                    }
                    else
                    {
                        changed |= voxels[i, j, k];
                        voxels[i, j, k] = false;
                    }
                }

        if (!changed)
            return false;

        // The private RebuildCuboidList packs the edited grids back into the entity's cuboid list
        // before neighbours are updated.
        Traverse.Create(entity).Method("RebuildCuboidList", [voxels, materials]).GetValue();
        entity.Api.World.BlockAccessor.TriggerNeighbourBlockUpdate(entity.Pos);
        return true;
    }
}
