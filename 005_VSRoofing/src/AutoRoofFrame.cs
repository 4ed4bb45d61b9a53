/*
 * Holds the configuration for one roof frame: its display name, shapes, directly given textures,
 * textures tied to materials, the main and offhand materials, the colour texture code, and the
 * block's material and sounds. It is plain data with no behaviour.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VSRoofing
{
    public class AutoRoofFrame
{
        public string DisplayName;

        public Dictionary<string, Vintagestory.API.Common.CompositeShape[]> Shapes;

        /// <summary>
        /// This starts as an empty dictionary, while the other dictionaries stay null until they
        /// are assigned.
        /// </summary>
        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();

        public Dictionary<string, AutoRoofMaterialTexture> TexturesFromMaterial;

        public Dictionary<string, AutoRoofMaterialVariantTexture> TexturesByMaterial;

        public AutoRoofMaterialInfo Material;

        public AutoRoofMaterialInfo Offhand;

        public string ColorTextureCode;

        public EnumBlockMaterial BlockMaterial;

        public BlockSounds Sounds;
    }

    public class AutoRoofMaterialVariantTexture
    {
        public int Index;
        public Dictionary<AssetLocation, CompositeTexture> Textures;
    }
}
