/*
 * Declares protobuf message types for four requests: an axis with a new size, an axis of rotation,
 * and two boolean flags for auto-rotate and snap-to-grid. Every public member is serialized
 * implicitly, and each value must be set at construction.
 */
using Vintagestory.API.MathTools;
using static ProtoBuf.ImplicitFields;

namespace BetterChisel.Net;

[ProtoBuf.ProtoContract(ImplicitFields = AllPublic)]
public sealed class ResizeAxisPacket
{
    public required EnumAxis Axis { get; init; }
    public required int NewSize { get; init; }
}

[ProtoBuf.ProtoContract(ImplicitFields = AllPublic)]
public sealed class RotateAroundAxisPacket
{
    public required EnumAxis AxisOfRotation { get; init; }
}

[ProtoBuf.ProtoContract(ImplicitFields = AllPublic)]
public sealed class SetAutoRotatePacket
{
    public required bool AutoRotate { get; init; }
}

[ProtoBuf.ProtoContract(ImplicitFields = AllPublic)]
public sealed class SetSnapToGridPacket
{
    public required bool SnapToGrid { get; init; }
}
