// Stand-in for the game's tesselator and block texture atlas: each selected element cube of a shape becomes its eight
// corner vertices (in blocks), turned by the mesh rotation about the block centre; textures get atlas positions by path.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GameStandIn
{
    public class Tesselator : ITesselatorAPI
    {
        static bool Selected(string path, string[] selective) =>
            selective == null || selective.Any(p => p.EndsWith("/*") ? path == p[..^2] || path.StartsWith(p[..^1]) : path == p);

        static void Add(ShapeElement e, string parent, string[] selective, ITexPositionSource texSource, MeshData mesh)
        {
            string path = parent == null ? e.Name : parent + "/" + e.Name;
            if (Selected(path, selective))
            {
                foreach (var x in new[] { e.From[0], e.To[0] })
                    foreach (var y in new[] { e.From[1], e.To[1] })
                        foreach (var z in new[] { e.From[2], e.To[2] })
                            mesh.Xyz.AddRange(new[] { (float)x / 16, (float)y / 16, (float)z / 16 });
                foreach (var face in e.Faces.Values)
                    mesh.TextureIds.Add(texSource?[face.Texture?.TrimStart('#')]?.atlasTextureId ?? 0);
            }
            foreach (var child in e.Children ?? new ShapeElement[0]) Add(child, path, selective, texSource, mesh);
        }

        /// <summary>
        /// Only eight corner vertices per selected cube and one texture id per face are produced,
        /// with no faces, UVs or normals; glow level, climate and season colour maps and
        /// quantityElements are ignored, while the game's tesselator builds textured faces and uses
        /// them.
        /// </summary>
        public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null)
        {
            modeldata = new MeshData();
            foreach (var e in shapeBase?.Elements ?? new ShapeElement[0]) Add(e, null, selectiveElements, texSource, modeldata);
            if (meshRotationDeg != null)
                modeldata.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), meshRotationDeg.X * GameMath.DEG2RAD, meshRotationDeg.Y * GameMath.DEG2RAD, meshRotationDeg.Z * GameMath.DEG2RAD);
        }
    }

    public class TextureAtlas : IBlockTextureAtlasAPI
    {
        readonly Dictionary<AssetLocation, TextureAtlasPosition> positions = new();

        public Size2i Size { get; } = new(2048, 2048);

        public TextureAtlasPosition this[AssetLocation textureLocation] => positions.GetValueOrDefault(textureLocation);

        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<IAsset> onCreate = null, float alphaTest = 0)
        {
            if (!positions.TryGetValue(path, out texPos))
                positions[path] = texPos = new TextureAtlasPosition { atlasTextureId = positions.Count + 1, AvgColor = path.GetHashCode() | unchecked((int)0xff000000) };
            textureSubId = texPos.atlasTextureId;
            return true;
        }

        public bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0) =>
            GetOrInsertTexture(ct.Base, out textureSubId, out texPos);

        public int GetAverageColor(int textureSubId) => positions.Values.FirstOrDefault(p => p.atlasTextureId == textureSubId)?.AvgColor ?? 0;
        public int GetRandomColor(TextureAtlasPosition texPos, int rndIndex = -1) => texPos?.AvgColor ?? 0;
    }
}
