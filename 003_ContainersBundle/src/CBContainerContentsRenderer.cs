/*
 * Draws a container's contents as a box inside the container, with a height that follows how full
 * the container is. SetContentsLevel reads the inventory of the block entity at a given position
 * and turns the count of occupied slots into a percent. It then scales the default inner box
 * vertically by that percent. OnRenderFrame draws with that scale at the position given to the
 * constructor, and draws nothing while the level is zero. The transform is only built in
 * SetContentsLevel, so that call must come before the first frame with a nonzero level.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ContainersBundle;

partial class CBContainerContentsRenderer : IRenderer
{
    /// <summary>
    /// Ranges from 0 to 100; zero turns drawing off.
    /// </summary>
    public int filledLevel = 0;

    private ICoreClientAPI api;
    private BlockPos pos;

    private ModelTransform transform;
    private ModelTransform defaultTransform;
    private MeshRef meshRef;

    public CBContainerContentsRenderer(ICoreClientAPI api, BlockPos pos)
    {
        this.api = api;
        this.pos = pos;
        // A full container's contents fill its inside, one voxel in from each side
        defaultTransform = new ModelTransform { Translation = new Vec3f(0.0625f, 0.0625f, 0.0625f), ScaleXYZ = new Vec3f(0.875f, 0.875f, 0.875f) };
    }

    public double RenderOrder => 0.5;

    public int RenderRange => 24;

    // The share of the container's slots that hold something, in percent
    public void SetContentsLevel(BlockPos pos)
    {
        // This is null when there is no block entity or it isn't a BlockEntityContainer, and then
        // the level is 0.
        InventoryBase inventory = (api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityContainer)?.Inventory;
        // Integer division rounds down: 5 full slots of 12 gives 500 / 12 = 41.
        filledLevel = inventory == null || inventory.Count == 0 ? 0 : inventory.Count(slot => !slot.Empty) * 100 / inventory.Count;
        // Only Y is scaled, so the contents grow up from the inner floor: at 41 the box is 0.875 *
        // 41 / 100 ≈ 0.359 of a block high.
        transform = new ModelTransform
        {
            Translation = defaultTransform.Translation,
            ScaleXYZ = new Vec3f(defaultTransform.ScaleXYZ.X, defaultTransform.ScaleXYZ.Y * filledLevel / 100f, defaultTransform.ScaleXYZ.Z)
        };
    }

    // The contents as one block of the container's inside, as high as the level
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (filledLevel <= 0) return;

        // The mesh is uploaded on the first drawn frame and reused until Dispose.
        meshRef ??= api.Render.UploadMesh(new MeshData());
        Vec3d camPos = api.World.Player.Entity.CameraPos;
        IStandardShaderProgram prog = api.Render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
        // The position is made camera-relative to match the origin-based camera matrix, and the
        // inner offset is applied after scaling, so it stays one voxel at any level.
        prog.ModelMatrix = new Matrixf()
            .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
            .Translate(transform.Translation.X, transform.Translation.Y, transform.Translation.Z)
            .Scale(transform.ScaleXYZ.X, transform.ScaleXYZ.Y, transform.ScaleXYZ.Z)
            .Values;
        prog.ViewMatrix = api.Render.CameraMatrixOriginf;
        prog.ProjectionMatrix = api.Render.CurrentProjectionMatrix;
        api.Render.RenderMesh(meshRef);
        prog.Stop();
    }

    public void Dispose()
    {
        meshRef?.Dispose();
        // Clearing the field lets a later frame upload a new mesh instead of drawing a freed one.
        meshRef = null;
    }
}
