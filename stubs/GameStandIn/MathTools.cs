// Stand-in for the game's Vintagestory.API.MathTools: plain vector, position, facing and box types.
using ProtoBuf;

namespace Vintagestory.API.MathTools
{
    public enum EnumAxis { X, Y, Z }

    [ProtoContract]
    public class BlockPos : IEquatable<BlockPos>
    {
        [ProtoMember(1)] public int X;
        [ProtoMember(2)] public int Y;
        [ProtoMember(3)] public int Z;
        [ProtoMember(4)] public int dimension;

        public BlockPos() { }
        public BlockPos(int dim) { dimension = dim; }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) : this(x, y, z) { dimension = dim; }

        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public BlockPos Add(BlockFacing facing, int length = 1) => Add(facing.Normali.X * length, facing.Normali.Y * length, facing.Normali.Z * length);
        public BlockPos UpCopy(int dy = 1) => AddCopy(0, dy, 0);
        public BlockPos DownCopy(int dy = 1) => AddCopy(0, -dy, 0);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);
        /// <summary>
        /// This stub returns Y alone whatever the dimension, whereas the game's BlockPos folds the
        /// dimension into InternalY.
        /// </summary>
        public int InternalY => Y;
        public bool Equals(BlockPos other) => other != null && other.X == X && other.Y == Y && other.Z == Z && other.dimension == dimension;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d v) => Add(v.X, v.Y, v.Z);
        public Vec3d AddCopy(double x, double y, double z) => new Vec3d(X + x, Y + y, Z + z);
        public Vec3d Clone() => new Vec3d(X, Y, Z);
        public double DistanceTo(Vec3d v) => Math.Sqrt(SquareDistanceTo(v.X, v.Y, v.Z));
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Add(float x, float y, float z) { X += x; Y += y; Z += z; return this; }
        public Vec3f Clone() => new(X, Y, Z);
        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>Turned by yaw radians around the Y axis, the same way as Cuboidf.RotatedCopy and mesh rotation.</summary>
        public Vec3f RotatedCopy(float yaw)
        {
            float c = MathF.Cos(yaw), s = MathF.Sin(yaw);
            return new(X * c + Z * s, Y, -X * s + Z * c);
        }
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
        public static Vec3i operator +(Vec3i a, Vec3i b) => new Vec3i(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing(0, "north", new Vec3i(0, 0, -1), EnumAxis.Z);
        public static readonly BlockFacing EAST = new BlockFacing(1, "east", new Vec3i(1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing SOUTH = new BlockFacing(2, "south", new Vec3i(0, 0, 1), EnumAxis.Z);
        public static readonly BlockFacing WEST = new BlockFacing(3, "west", new Vec3i(-1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing UP = new BlockFacing(4, "up", new Vec3i(0, 1, 0), EnumAxis.Y);
        public static readonly BlockFacing DOWN = new BlockFacing(5, "down", new Vec3i(0, -1, 0), EnumAxis.Y);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };
        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };
        public static readonly BlockFacing[] HORIZONTALS_ANGLEORDER = { EAST, NORTH, WEST, SOUTH };

        public int Index { get; }
        public string Code { get; }
        public Vec3i Normali { get; }
        public EnumAxis Axis { get; }
        public bool IsHorizontal => Index < 4;
        public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];
        /// <summary>The horizontal facing a quarter turn clockwise seen from above (north to east).</summary>
        public BlockFacing GetCW() => IsHorizontal ? HORIZONTALS[(Index + 1) % 4] : this;
        public BlockFacing GetCCW() => IsHorizontal ? HORIZONTALS[(Index + 3) % 4] : this;
        public int HorizontalAngleIndex => Array.IndexOf(HORIZONTALS_ANGLEORDER, this);

        BlockFacing(int index, string code, Vec3i normal, EnumAxis axis) { Index = index; Code = code; Normali = normal; Axis = axis; }

        public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => f.Code == code?.ToLowerInvariant());

        /// <summary>Yaw 0 looks south (+Z), PI/2 east (+X); the facing returned is the direction looked at.</summary>
        public static BlockFacing HorizontalFromYaw(float yaw)
        {
            int i = (int)Math.Round(yaw / (Math.PI / 2)) & 3;
            return new[] { SOUTH, EAST, NORTH, WEST }[i];
        }

        public override string ToString() => Code;
    }

    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    public class Cuboidf : IEquatable<Cuboidf>
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public static Cuboidf Default() => new Cuboidf(0, 0, 0, 1, 1, 1);
        public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);
        public Cuboidf ClampTo(Vec3f min, Vec3f max) => new(Math.Clamp(X1, min.X, max.X), Math.Clamp(Y1, min.Y, max.Y), Math.Clamp(Z1, min.Z, max.Z),
            Math.Clamp(X2, min.X, max.X), Math.Clamp(Y2, min.Y, max.Y), Math.Clamp(Z2, min.Z, max.Z));

        /// <summary>Turned by the given degrees around the axes through center (Y only is needed), corners re-sorted.</summary>
        public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d center)
        {
            // Only the Y rotation is applied and Y1 and Y2 are kept as they are; degX and degZ are
            // ignored in this stub, whereas the game's Cuboidf turns around all three axes.
            var a = new Vec3f(X1 - (float)center.X, 0, Z1 - (float)center.Z).RotatedCopy(degY * GameMath.DEG2RAD);
            var b = new Vec3f(X2 - (float)center.X, 0, Z2 - (float)center.Z).RotatedCopy(degY * GameMath.DEG2RAD);
            float cx = (float)center.X, cz = (float)center.Z;
            return new Cuboidf(Math.Min(a.X, b.X) + cx, Y1, Math.Min(a.Z, b.Z) + cz, Math.Max(a.X, b.X) + cx, Y2, Math.Max(a.Z, b.Z) + cz);
        }
        public bool Equals(Cuboidf o) => o != null && o.X1 == X1 && o.Y1 == Y1 && o.Z1 == Z1 && o.X2 == X2 && o.Y2 == Y2 && o.Z2 == Z2;
        public override bool Equals(object obj) => Equals(obj as Cuboidf);
        public override int GetHashCode() => HashCode.Combine(X1, Y1, Z1, X2, Y2, Z2);
        public override string ToString() => $"{X1},{Y1},{Z1} - {X2},{Y2},{Z2}";
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float TWOPI = (float)(Math.PI * 2);
        public const float PIHALF = (float)(Math.PI / 2);
        public const float DEG2RAD = (float)(Math.PI / 180);
        public static int Mod(int k, int n) => (k % n + n) % n;

        /// <summary>A hash of three ints, non-negative and below mod.</summary>
        public static int MurmurHash3Mod(int x, int y, int z, int mod)
        {
            uint h = (uint)x * 0xcc9e2d51 ^ (uint)y * 0x1b873593 ^ (uint)z * 0xe6546b64;
            h ^= h >> 16; h *= 0x85ebca6b; h ^= h >> 13; h *= 0xc2b2ae35; h ^= h >> 16;
            return (int)(h % (uint)mod);
        }
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
    }

    public static class ColorUtil
    {
        public static int ColorFromRgba(double[] rgba) =>
            ((int)(rgba[3] * 255) << 24) | ((int)(rgba[2] * 255) << 16) | ((int)(rgba[1] * 255) << 8) | (int)(rgba[0] * 255);
        public static int ColorFromRgba(int r, int g, int b, int a) => (a << 24) | (b << 16) | (g << 8) | r;
    }
}
