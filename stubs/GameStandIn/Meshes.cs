// Stand-in for the game's shapes, meshes, textures and tesselator (Vintagestory.API.Client/Common): a shape's element
// cubes become plain mesh vertices; meshes translate, rotate, scale and merge for real. Nothing is drawn.
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
        public int AvgColor;
    }

    public interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
        Size2i AtlasSize { get; }
    }

    public class MeshData : IDisposable
    {
        public List<float> Xyz = new();
        public List<int> TextureIds = new();
        public int VerticesCount => Xyz.Count / 3;
        public float[] xyz => Xyz.ToArray();


        MeshData Map(Func<float, float, float, (float, float, float)> f)
        {
            for (int i = 0; i < Xyz.Count; i += 3) (Xyz[i], Xyz[i + 1], Xyz[i + 2]) = f(Xyz[i], Xyz[i + 1], Xyz[i + 2]);
            return this;
        }

        public MeshData Translate(float x, float y, float z) => Map((a, b, c) => (a + x, b + y, c + z));
        public MeshData Translate(Vec3f offset) => Translate(offset.X, offset.Y, offset.Z);
        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ) =>
            Map((a, b, c) => (origin.X + (a - origin.X) * scaleX, origin.Y + (b - origin.Y) * scaleY, origin.Z + (c - origin.Z) * scaleZ));

        /// <summary>Rotates about origin by the given radians around X, then Y, then Z.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            var m = new Matrixf().Translate(origin.X, origin.Y, origin.Z).RotateZ(radZ).RotateY(radY).RotateX(radX).Translate(-origin.X, -origin.Y, -origin.Z);
            return Map((a, b, c) => { var p = m.TransformPoint(a, b, c); return (p.X, p.Y, p.Z); });
        }

        public void AddMeshData(MeshData data)
        {
            if (data == null) return;
            Xyz.AddRange(data.Xyz);
            TextureIds.AddRange(data.TextureIds);
        }

        public MeshData Clone() => new() { Xyz = new List<float>(Xyz), TextureIds = new List<int>(TextureIds) };
        public void Dispose() { }
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
        void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1);
    }

    public interface IBlockTextureAtlasAPI
    {
        bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0);
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<IAsset> onCreate = null, float alphaTest = 0);
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        Size2i Size { get; }
        int GetAverageColor(int textureSubId);
        int GetRandomColor(TextureAtlasPosition texPos, int rndIndex = -1);
    }
}

namespace Vintagestory.API.Common
{
    public struct ColorMapData
    {
        public float Rainfall, Temperature;
    }

    public class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }

    public class CompositeTexture
    {
        public AssetLocation Base;
        public CompositeTexture Baked;
        public CompositeTexture() { }
        public CompositeTexture(AssetLocation Base) { this.Base = Base; }
        public CompositeTexture Clone() => new(Base?.Clone());
        /// <summary>
        /// Bake sets Baked to this same object in this stub and reads no assets; the game's Bake
        /// builds a separate baked texture from the base and its overlays.
        /// </summary>
        public void Bake(IAssetManager assetManager) => Baked = this;
    }

    public class ShapeElementFace
    {
        public string Texture;
    }

    public class ShapeElement
    {
        public string Name;
        public double[] From = new double[3], To = new double[3];
        public Dictionary<string, ShapeElementFace> Faces = new();
        public ShapeElement[] Children;
    }

    public class Shape
    {
        public ShapeElement[] Elements;
        public Dictionary<string, AssetLocation> Textures = new();

        public static Shape TryGet(ICoreAPI api, AssetLocation shapePath) => api.Assets.TryGet(shapePath.WithPathAppendixOnce(".json"))?.ToObject<Shape>();
    }
}
