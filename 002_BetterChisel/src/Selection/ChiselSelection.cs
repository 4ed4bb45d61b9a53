/*
 * Cuboid chisel selection that adds auto-rotate, snap-to-grid and horizontal-alignment flags to
 * the base sizes, plus a packed integer combining sizes and the snap flag.
 */
namespace BetterChisel.Selection
{
    public class ChiselSelection : CuboidSelection
    {
        public bool AutoRotate { get; init; }

        public bool SnapToGrid { get; init; }

        public bool IsHorizontallyAligned { get; init; }

        /// <summary>
        /// Returned when the player holds no chisel: 16 wide, 16 high, 2 deep, with every flag on.
        /// </summary>
        public static readonly ChiselSelection Default = new(16, 16, 2);

        /// <summary>
        /// Leaves every flag false, so object initializers must set each flag they need.
        /// </summary>
        public ChiselSelection()
        {
        }

        public ChiselSelection(int sizeX, int sizeY, int sizeZ) : base(sizeX, sizeY, sizeZ)
        {
            AutoRotate = true;
            SnapToGrid = true;
            IsHorizontallyAligned = true;
        }

        // A disabled snap-to-grid is encoded as bit 12 on top of the packed sizes.
        public int PackedData => SnapToGrid ? PackedSizes : PackedSizes | 1 << 12;
    }
}
