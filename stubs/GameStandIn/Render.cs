// Stand-in for the game's rendering API (Vintagestory.API.Client): nothing is drawn; the render API records the
// meshes rendered and the shader program keeps what was set on it, so a run can read it.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumBlendMode { Standard, Additive, Multiply, PremultipliedAlpha, Overlay }

    public class MeshRef : IDisposable
    {
        /// <summary>
        /// Dispose frees nothing in this stub, while the game's mesh references release the buffers
        /// their mesh was uploaded to.
        /// </summary>
        public void Dispose() { }
    }

    public class LoadedTexture
    {
        public int TextureId;
        public int Width, Height;
    }

    public interface IStandardShaderProgram
    {
        int Tex2D { get; set; }
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
        int NormalShaded { get; set; }
        float ExtraGodray { get; set; }
        float SsaoAttn { get; set; }
        float AlphaTest { get; set; }
        float OverlayOpacity { get; set; }
        int AddRenderFlags { get; set; }
        void Stop();
    }

    public record RenderedMesh(MeshRef Mesh, float[] ModelMatrix, int Texture);

    public interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        void GlDisableCullFace();
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        MeshRef UploadMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
    }


    /// <summary>A 4x4 column-major matrix whose chain methods really multiply.</summary>
    public class Matrixf
    {
        public float[] Values = new float[16];
        public Matrixf() { Identity(); }

        public Matrixf Identity()
        {
            Values = new float[16];
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        Matrixf Mul(float[] m)
        {
            var r = new float[16];
            for (int c = 0; c < 4; c++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++) r[c * 4 + row] += Values[k * 4 + row] * m[c * 4 + k];
            Values = r;
            return this;
        }

        public Matrixf Translate(float x, float y, float z) => Mul(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });
        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
        public Matrixf Scale(float x, float y, float z) => Mul(new float[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });
        public Matrixf RotateY(float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Mul(new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 });
        }

        public Matrixf RotateX(float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Mul(new float[] { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1 });
        }

        public Matrixf RotateZ(float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Mul(new float[] { c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        }

        /// <summary>The point (x, y, z) moved by this matrix.</summary>
        public Vec3f TransformPoint(float x, float y, float z) => new(
            Values[0] * x + Values[4] * y + Values[8] * z + Values[12],
            Values[1] * x + Values[5] * y + Values[9] * z + Values[13],
            Values[2] * x + Values[6] * y + Values[10] * z + Values[14]);
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec4f
    {
        public float R, G, B, A;
        public Vec4f() { }
        public Vec4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }
}
