/*
 * Two ITexPositionSource implementations resolve a texture code to a block-atlas position for
 * frame and roof shapes. Each tries its sources in a fixed order and returns null when none
 * matches. A found asset is inserted into the atlas on first request. The roof source remaps
 * "color" through ColorTextureCode, which its owner sets after construction, and takes per-layer
 * textures from the material list by index.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Textures of a beam shape: the frame's own textures, a texture of the frame item, or the frame item's texture by
    /// material; with snow on the roof the "snow" textures of the frame win. Missing ones are put into the atlas.
    /// </summary>
    public class FrameTextureSource : ITexPositionSource
    {
        private readonly ICoreClientAPI capi;
        private readonly Item frameItem;
        private readonly AutoRoofFrame frame;
        private readonly int snowCovered;

        public FrameTextureSource(ICoreClientAPI capi, Item frameItem, AutoRoofFrame frame, int snowCovered)
        {
            this.capi = capi;
            this.frameItem = frameItem;
            this.frame = frame;
            this.snowCovered = snowCovered;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                // A snow texture for the current cover level replaces every requested code. For
                // example, snowCovered 2 uses "snow-2" only if the frame defines it; otherwise the
                // requested code goes on normally.
                string code = snowCovered > 0 && frame.Textures.ContainsKey("snow-" + snowCovered) ? "snow-" + snowCovered : textureCode;
                AssetLocation location = null;
                // Lookup order is the frame's own textures, then by-material textures keyed by the
                // frame item's code, then a path built from the frame item.
                if (frame.Textures.TryGetValue(code, out CompositeTexture texture))
                {
                    location = texture.Base;
                }
                else if (frame.TexturesByMaterial?.TryGetValue(code, out AutoRoofMaterialVariantTexture byMaterial) == true
                    && byMaterial.Textures.TryGetValue(frameItem.Code, out CompositeTexture materialTexture))
                {
                    location = materialTexture.Base;
                }
                else if (frame.TexturesFromMaterial?.TryGetValue(code, out AutoRoofMaterialTexture fromMaterial) == true)
                {
                    // For example, a frame item game:plank-oak with Texture "oak" gives
                    // game:item/plank/oak; no layer index is used here.
                    location = new AssetLocation(frameItem.Code.Domain, "item/" + frameItem.FirstCodePart() + "/" + fromMaterial.Texture);
                }
                if (location == null) return null;
                // GetOrInsertTexture returns the existing atlas position, or adds the asset first
                // if the atlas lacks it.
                capi.BlockTextureAtlas.GetOrInsertTexture(location, out _, out TextureAtlasPosition position);
                return position;
            }
        }
    }

    /// <summary>
    /// Textures of a roof shape: the variant's textures, a texture of the material of a layer, or a texture chosen by
    /// that material's code; with snow the variant's "snow" textures win. "color" is the roof's colour texture.
    /// </summary>
    public class MaterialsTextureSource : ITexPositionSource
    {
        private readonly ICoreClientAPI capi;
        private readonly List<AutoRoofMaterialCollection> materials;
        private readonly AutoRoofVariant variant;
        private readonly int snowCovered;

        /// <summary>
        /// When null, "color" is resolved like any other code.
        /// </summary>
        public string ColorTextureCode;

        public MaterialsTextureSource(ICoreClientAPI capi, List<AutoRoofMaterialCollection> materials, AutoRoofVariant variant, BlockPos pos, bool forInventory, int snowCovered)
        {
            this.capi = capi;
            this.materials = materials;
            this.variant = variant;
            this.snowCovered = snowCovered;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                if (textureCode == "color")
                {
                    textureCode = ColorTextureCode ?? textureCode;
                }
                AssetLocation location = null;
                // Without a variant the code is read directly as an asset location.
                if (variant == null)
                {
                    location = textureCode == null ? null : new AssetLocation(textureCode);
                }
                else if (variant.Textures.TryGetValue(snowCovered > 0 && variant.Textures.ContainsKey("snow") ? "snow" : textureCode, out CompositeTexture texture))
                {
                    location = texture.Base;
                }
                else if (variant.TexturesByMaterial?.TryGetValue(textureCode, out AutoRoofMaterialVariantTexture byMaterial) == true
                    && byMaterial.Index < materials.Count
                    && byMaterial.Textures.TryGetValue(materials[byMaterial.Index].Primary.Collectible.Code, out CompositeTexture materialTexture))
                {
                    location = materialTexture.Base;
                }
                else if (variant.TexturesFromMaterial?.TryGetValue(textureCode, out AutoRoofMaterialTexture fromMaterial) == true
                    && fromMaterial.Index >= 0 && fromMaterial.Index < materials.Count)
                {
                    CollectibleObject material = materials[fromMaterial.Index].Primary.Collectible;
                    location = new AssetLocation(material.Code.Domain, material.ItemClass.ToString().ToLowerInvariant() + "/" + material.FirstCodePart() + "/" + fromMaterial.Texture);
                }
                else if (textureCode != null)
                {
                    location = new AssetLocation(textureCode);
                }
                // Null tells the renderer that no texture was found for this code.
                if (location == null) return null;
                capi.BlockTextureAtlas.GetOrInsertTexture(location, out _, out TextureAtlasPosition position);
                return position;
            }
        }
    }
}
