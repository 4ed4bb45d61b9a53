/*
 * Holds cuboid dimensions measured in voxels, with per-axis lookup, volume and packed sizes.
 * PackedSizes stores each size minus one in four bits: 3x1x16 packs as 2 | 0<<4 | 15<<8 = 3842.
 */
using Vintagestory.API.MathTools;

namespace BetterChisel.Selection;

public class CuboidSelection
{
    public int SizeX { get; init; }
    public int SizeY { get; init; }
    public int SizeZ { get; init; }

    public CuboidSelection()
    {
    }

    public CuboidSelection(int sizeX, int sizeY, int sizeZ)
    {
        SizeX = sizeX;
        SizeY = sizeY;
        SizeZ = sizeZ;
    }

    public int this[EnumAxis axis] => axis switch
    {
        EnumAxis.X => SizeX,
        EnumAxis.Y => SizeY,
        EnumAxis.Z => SizeZ
    };
    public int Volume => SizeX * SizeY * SizeZ;
    public virtual int PackedSizes => SizeX - 1 | SizeY - 1 << 4 | SizeZ - 1 << 8;

    public Vec3i ToVec3i() => new(SizeX, SizeY, SizeZ);
    public Vec3f ToVec3f() => new(SizeX, SizeY, SizeZ);
    public Vec3d ToVec3d() => new(SizeX, SizeY, SizeZ);
}
