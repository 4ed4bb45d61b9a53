// Stand-in for further game API the roofing mod uses (Vintagestory.API.Common/MathTools/Util): sounds, claims, particles,
// rotation and accessors, wildcards and serialization. Particles draw nothing; the world counts them.
using System.Text.RegularExpressions;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumRetentionType { Heat, Sound }
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }

    public class BlockSounds
    {
        public AssetLocation Place, Break;
        public virtual AssetLocation GetBreakSound(IPlayer player) => Break;
    }

    public interface IRotatable
    {
        void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis);
    }

    public class Vec3iAndFacingFlags { }

    public interface IGeometryTester
    {
        BlockEntity GetCurrentBlockEntityOnSide(BlockFacing side);
        BlockEntity GetCurrentBlockEntityOnSide(Vec3iAndFacingFlags vec);
    }

    public interface IBulkBlockAccessor : IBlockAccessor { }
    public interface IWorldGenBlockAccessor : IBlockAccessor { }

    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    public class BlockDamage
    {
        public BlockFacing Facing;
        public Block Block;
        public BlockPos Position;
    }

    public interface IParticlePropertiesProvider
    {
        int Quantity { get; }
    }

    /// <summary>The particles of a breaking block: a few of the block's colour.</summary>
    public class BlockBrokenParticleProps : IParticlePropertiesProvider
    {
        public BlockDamage blockdamage;
        public bool boyant;
        protected ICoreAPI api;
        public virtual void Init(ICoreAPI api) { this.api = api; }
        public virtual int Quantity => 8;
    }

    public static class WildcardUtil
    {
        /// <summary>Whether code matches the pattern, where * stands for any text; domains must be equal.</summary>
        public static bool Match(AssetLocation pattern, AssetLocation code) =>
            pattern.Domain == code.Domain && Regex.IsMatch(code.Path, "^" + Regex.Escape(pattern.Path).Replace("\\*", ".*") + "$");
    }
}

namespace Vintagestory.API.Util
{
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T data)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, data);
            return ms.ToArray();
        }

        public static T Deserialize<T>(byte[] data)
        {
            using var ms = new MemoryStream(data);
            return ProtoBuf.Serializer.Deserialize<T>(ms);
        }

        public static T Deserialize<T>(byte[] data, T defaultValue) => data == null ? defaultValue : Deserialize<T>(data);
    }
}

// Namespaces of the game that mod files import without using anything from them.
namespace Vintagestory.ServerMods { internal static class NamespaceMarker { } }
namespace Vintagestory.GameContent.Mechanics { internal static class NamespaceMarker { } }
namespace Vintagestory.API.Common.CommandAbbr { internal static class NamespaceMarker { } }
