// Stand-in for the game's rendering API (Vintagestory.API.Client): nothing is drawn.
namespace Vintagestory.API.Client
{
    public interface IRenderAPI { }
    public interface ITesselatorAPI { }
    public interface ITerrainMeshPool { }
}
