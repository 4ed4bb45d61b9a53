using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ContainersBundle;

partial class CBContainerContentsRenderer : IRenderer
{
    public int filledLevel = 0;

    private ICoreClientAPI api;
    private BlockPos pos;

    private ModelTransform transform;
    private ModelTransform defaultTransform;

    public void SetContentsLevel(BlockPos pos)
    {
    }
}
