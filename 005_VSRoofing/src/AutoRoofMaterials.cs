using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    public class Beam
    {
        public Vec3f Start;

        public Vec3f End;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class AutoRoofMaterialCollection
    {
        public ItemStack Primary;

        public List<ItemStack> Additional = new List<ItemStack>();
    }

    public class AutoRoofMaterialInfo
    {
        public AssetLocation[] Code;

        public int Quantity;
    }

    public class AutoRoofMaterialInfoCollection
    {
        public AutoRoofMaterialInfo Primary;

        public AutoRoofMaterialInfo[] Additional = new AutoRoofMaterialInfo[0];
    }

    /// <summary>A texture taken from a material: texture key Texture of the material at layer Index (the frame item when -1).</summary>
    public class AutoRoofMaterialTexture
    {
        public int Index = -1;

        public string Texture;
    }

    public class AutoRoofShape
    {
        // The roof shape of each slope: Base with {slope} replaced by 1..5
        public AssetLocation Base;

        public int[] Rows;

        public int Columns;

        public Vec3f Offset = new Vec3f();
    }
}
