using Vintagestory.API.Common;

namespace VSRoofing
{
    /// <summary>Broken-block particles in a colour worked out beforehand: the roof's or the fill's.</summary>
    public class AutoRoofBlockBrokenParticleProps : BlockBrokenParticleProps
    {
        public int rgbaColor;
    }
}
