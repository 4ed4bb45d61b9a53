using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ContainersBundle;

partial class CBContainerContentsRenderer : IRenderer
{
    public int filledLevel = 0;

    private ICoreClientAPI api;
    private BlockPos pos;

    private ModelTransform transform;
    private ModelTransform defaultTransform;

    public CBContainerContentsRenderer(ICoreClientAPI api, BlockPos pos)
    {
        this.api = api;
        this.pos = pos;
    }

    public double RenderOrder => 0.5;

    public int RenderRange => 24;

    // The share of the container's slots that hold something, in percent
    public void SetContentsLevel(BlockPos pos)
    {
        InventoryBase inventory = (api.World.BlockAccessor.GetBlockEntity(pos) as BlockEntityContainer)?.Inventory;
        filledLevel = inventory == null || inventory.Count == 0 ? 0 : inventory.Count(slot => !slot.Empty) * 100 / inventory.Count;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
    }

    public void Dispose()
    {
    }
}
