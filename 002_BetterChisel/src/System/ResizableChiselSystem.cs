/*
 * Keeps the chisel selection in the attributes of the chisel's item stack and exposes static
 * operations shared by the client and server subclasses. Each operation builds a ChiselOp from the
 * player's active hotbar slot. It goes ahead only when that stack holds an ItemChisel, and returns
 * whether anything changed. Sizes are stored per axis under mod-prefixed keys, falling back to
 * ChiselSelection.Default. The boolean flags are stored only when false, so a missing key means
 * true. With auto-rotate on, GetSelection swaps X and Z when the player faces along X, so stored
 * sizes stay in the Z-facing frame.
 */
using System;
using BetterChisel.Selection;
using BetterChisel.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace BetterChisel.System
{
    public class ResizableChiselSystem
    {
        public static ChiselSelection GetChiselSelection(IPlayer player)
        {
            // Falls back to the default selection whenever the active slot does not hold a chisel.
            return ChiselOp.From(player, out var op) ? op.GetSelection() : ChiselSelection.Default;
        }

        protected static bool ResizeAxis(IPlayer player, EnumAxis axis, int newSize)
        {
            return ChiselOp.From(player, out var op) && op.ResizeAxis(axis, newSize);
        }

        protected static bool RotateAroundAxis(IPlayer player, EnumAxis axis)
        {
            return ChiselOp.From(player, out var op) && op.RotateAroundAxis(axis);
        }

        protected static bool SetAutoRotate(IPlayer player, bool autoRotate)
        {
            // A flag that already has the requested value returns false here, so no rotation
            // happens either.
            if (!ChiselOp.From(player, out var op) || !op.SetAutoRotate(autoRotate))
            {
                return false;
            }

            // This will ideally only perform a rotation at the start of orientation
            // if we are not already horizontally aligned on both axes.
            // We do a rotation around the vertical axis, because that one doesn't change the Y size.
            if (!op.IsHorizontallyAligned)
            {
                op.RotateAroundAxis(EnumAxis.Y);
            }

            return true;
        }

        protected static bool SetSnapToGrid(IPlayer player, bool snapToGrid)
        {
            return ChiselOp.From(player, out var op) && op.SetSnapToGrid(snapToGrid);
        }

        /// <summary>
        /// Wraps one player's active slot and its attributes for a single call; it is built fresh
        /// on every operation.
        /// </summary>
        private class ChiselOp
        {
            /// <summary>
            /// For example, EnumAxis.X gives "&lt;modid&gt;:sizeX", using the enum member name.
            /// </summary>
            private static readonly Func<EnumAxis, string> AttributeKeySize =
                axis => BetterChiselSystem.CreateKey($"size{axis}");

            /// <summary>
            /// Stored only as false; the key is removed to mean true.
            /// </summary>
            private static readonly string AttributeKeyAutoRotate = BetterChiselSystem.CreateKey("autoRotate");

            private static readonly string AttributeKeySnapToGrid = BetterChiselSystem.CreateKey("snapToGrid");

            private readonly IPlayer player;
            private readonly ItemSlot slot;
            /// <summary>
            /// Null when the slot is empty. From then returns false, and every caller
            /// short-circuits before using it.
            /// </summary>
            private readonly ITreeAttribute attributes;

            private ChiselOp(IPlayer player, ItemSlot slot, ITreeAttribute attributes)
            {
                this.player = player;
                this.slot = slot;
                this.attributes = attributes;
            }

            /// <summary>
            /// Aligned when the yaw maps to a north or south facing, whose axis is Z.
            /// </summary>
            public bool IsHorizontallyAligned =>
                BlockFacing.HorizontalFromYaw(player.Entity.Pos.Yaw).Axis == EnumAxis.Z;

            public ChiselSelection GetSelection()
            {
                int GetAxisSize(EnumAxis axis) =>
                    attributes.TryGetInt(AttributeKeySize(axis)) ?? ChiselSelection.Default[axis];

                var autoRotate = GetAttributeBool(AttributeKeyAutoRotate);
                var horizontallyAligned = IsHorizontallyAligned;

                // Example: stored X=16, Y=16, Z=2 with auto-rotate on while facing east (axis X)
                // gives SizeX=2, SizeZ=16; facing north returns them unchanged.
                return !autoRotate || horizontallyAligned
                    ? new ChiselSelection
                    {
                        SizeX = GetAxisSize(EnumAxis.X),
                        SizeY = GetAxisSize(EnumAxis.Y),
                        SizeZ = GetAxisSize(EnumAxis.Z),
                        AutoRotate = autoRotate,
                        SnapToGrid = GetAttributeBool(AttributeKeySnapToGrid),
                        IsHorizontallyAligned = horizontallyAligned
                    }
                    : new ChiselSelection
                    {
                        SizeX = GetAxisSize(EnumAxis.Z),
                        SizeY = GetAxisSize(EnumAxis.Y),
                        SizeZ = GetAxisSize(EnumAxis.X),
                        AutoRotate = autoRotate,
                        SnapToGrid = GetAttributeBool(AttributeKeySnapToGrid),
                        IsHorizontallyAligned = horizontallyAligned
                    };
            }

            public bool RotateAroundAxis(EnumAxis axis)
            {
                // Rotating around an axis swaps the sizes of the other two; for Y these are X and
                // Z.
                var axes = axis.GetIntersectingAxes();
                var axis1 = axes[0];
                var axis2 = axes[1];
                var key1 = AttributeKeySize(axis1);
                var key2 = AttributeKeySize(axis2);
                // Missing sizes fall back to the defaults, so rotating a fresh chisel around Y
                // stores X=2 and Z=16.
                var size1 = attributes.TryGetInt(key1) ?? ChiselSelection.Default[axis1];
                var size2 = attributes.TryGetInt(key2) ?? ChiselSelection.Default[axis2];
                // Swapping equal sizes would change nothing, so it reports no change and leaves
                // the slot clean.
                if (size1 == size2)
                {
                    return false;
                }

                attributes.SetInt(key1, size2);
                attributes.SetInt(key2, size1);
                // Marks the slot so the changed stack attributes are propagated.
                slot.MarkDirty();
                return true;
            }

            public bool ResizeAxis(EnumAxis axis, int newSize)
            {
                // A chiseled block is 16 voxels wide along each axis.
                if (!Enum.IsDefined(axis) || newSize < 1 || newSize > 16)
                {
                    return false;
                }

                var key = AttributeKeySize(axis);
                // Compares against the stored value, not the default, so the first resize of an
                // axis always writes, even when it equals the default.
                var oldSize = attributes.TryGetInt(key);
                if (oldSize == newSize)
                {
                    return false;
                }

                attributes.SetInt(key, newSize);
                slot.MarkDirty();
                return true;
            }

            public bool SetAutoRotate(bool autoRotate)
            {
                return SetAttributeBool(AttributeKeyAutoRotate, autoRotate);
            }

            public bool SetSnapToGrid(bool snapToGrid)
            {
                return SetAttributeBool(AttributeKeySnapToGrid, snapToGrid);
            }

            private bool SetAttributeBool(string key, bool newValue)
            {
                if (GetAttributeBool(key) == newValue)
                {
                    return false;
                }

                // True is the default read value, so it is stored by removing the key.
                if (newValue)
                {
                    attributes.RemoveAttribute(key);
                }
                else
                {
                    attributes.SetBool(key, false);
                }

                return true;
            }

            /// <summary>
            /// A missing key reads as true.
            /// </summary>
            private bool GetAttributeBool(string key) => attributes.GetAsBool(key, true);

            public static bool From(IPlayer player, out ChiselOp op)
            {
                // A null player, inventory or empty slot each leave the chain null.
                var slot = player?.InventoryManager?.ActiveHotbarSlot;
                var itemStack = slot?.Itemstack;
                // op is always assigned so the out parameter is set; only the return value says
                // whether it may be used.
                op = new ChiselOp(player, slot, itemStack?.Attributes);
                return itemStack?.Collectible is ItemChisel;
            }
        }
    }
}
