/*
 * Holds one roof variant's configuration and checks whether a list of chosen material collections
 * fits its Materials slots. Both checks compare position by position. For each position, the
 * slot's primary code patterns are wildcard-matched against the item's primary collectible code.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace VSRoofing
{
    public class AutoRoofVariant
{
        public string DisplayName;

        public int SlopeMin;

        public int SlopeMax;

        public Dictionary<string, CompositeTexture> Textures = new Dictionary<string, CompositeTexture>();

        public AutoRoofShape Shape;

        public bool ReturnMaterials = true;

        public int Retention = 1;

        public Dictionary<string, AutoRoofMaterialTexture> TexturesFromMaterial;

        public Dictionary<string, AutoRoofMaterialVariantTexture> TexturesByMaterial;

        public AutoRoofMaterialInfoCollection[] Materials;

        public AutoRoofMaterialInfo Offhand;

        public string ColorTextureCode;

        public EnumBlockMaterial BlockMaterial;

        public BlockSounds Sounds;

        public bool MatchesMaterialsCollection(List<AutoRoofMaterialCollection> materials)
        {
            // An exact fit needs as many collections as slots, so three slots accept only a list
            // of exactly three.
            if (materials.Count != Materials.Length) return false;

            for (int i = 0; i < materials.Count; i++)
            {
                bool matches = false;
                // One matching pattern is enough, so the loop stops at the first hit. A slot with
                // no codes leaves matches false and rejects the list.
                foreach (AssetLocation material in Materials[i].Primary.Code)
                {
                    matches = WildcardUtil.Match(material, materials[i].Primary.Collectible.Code);
                    if (matches) break;
                }
                if (!matches) return false;
            }

            return true;
        }

        public bool MatchesMaterialsCollectionBase(List<AutoRoofMaterialCollection> materials)
        {
            // A partial fit needs strictly fewer collections than slots. With three slots, a list
            // of two compares only the first two slots, and a list of three fails. An empty list
            // always passes because the loop never runs.
            if (materials.Count >= Materials.Length) return false;

            for (int i = 0; i < materials.Count; i++)
            {
                bool matches = false;
                foreach (AssetLocation material in Materials[i].Primary.Code)
                {
                    matches = WildcardUtil.Match(material, materials[i].Primary.Collectible.Code);
                    if (matches) break;
                }
                if (!matches) return false;
            }

            return true;
        }
    }
}
