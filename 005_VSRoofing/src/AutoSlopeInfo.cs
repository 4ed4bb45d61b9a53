/*
 * Protobuf-serializable structs that describe a slope's steepness and placement, a corner slope's
 * direction and side eave, and which beams and edges a roof piece shows.
 */
using ProtoBuf;

namespace VSRoofing
{
    /// <summary>
    /// With ImplicitFields.AllPublic, protobuf-net numbers the public fields in alphabetical order,
    /// so renaming or adding a field can shift wire tags.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public struct AutoSlopeInfo
    {
        public int Slope;

        public AutoSlopePlacement Placement;
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public struct AutoSlopeCornerInfo
    {
        public int Slope;

        public AutoSlopePlacement Placement;

        public string Direction;

        public EaveVariant SideEaveVariant;

        /// <summary>
        /// Lets a corner info stand in for an AutoSlopeInfo; Direction and SideEaveVariant are
        /// dropped.
        /// </summary>
        public static implicit operator AutoSlopeInfo(AutoSlopeCornerInfo corner)
        {
            return new AutoSlopeInfo { Slope = corner.Slope, Placement = corner.Placement };
        }
    }

    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public struct AutoRoofInfo
    {
        public bool LeftBeam;

        public bool RightBeam;

        public bool TopBeam;

        public bool BottomBeam;

        public bool CornerRightBeam;

        public bool LeftEdge;

        public bool RightEdge;
    }
}
