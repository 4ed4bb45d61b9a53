/*
 * Tool modes index a fixed table whose actions write vsroofing.* ints into the held stack's
 * attributes. A right-click that passes the material checks sends that stack to
 * RoofBlock.CreateFrame on the server, with a trimmed copy of the offhand item in its temp
 * attributes. Materials are taken only after a successful build outside creative mode.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VSRoofing
{
    /// <summary>
    /// Makes a frame material a roofing tool. Its tool modes write the frame's kind onto the held stack, and a
    /// right-click on a block face with the frame's offhand item places a roof frame there.
    /// </summary>
    public class CollectibleBehaviorRoofingTool : CollectibleBehavior
    {
        /// <summary>
        /// Position in this table is the tool mode index, because GetToolModes lists it in order
        /// and SetToolMode applies entry toolMode, so reordering shifts every mode. Slope,
        /// placement and orientation entries each write only their own key, so they persist across
        /// page changes. orientation-player removes its key rather than storing a facing.
        /// </summary>
        private static readonly (string code, Action<ITreeAttribute> apply)[] Modes =
        {
            ("standard", a => Standard(a, AutoRoofType.Standard, EaveVariant.None)),
            ("standard-left", a => Standard(a, AutoRoofType.Standard, EaveVariant.Left)),
            ("standard-right", a => Standard(a, AutoRoofType.Standard, EaveVariant.Right)),
            ("eave", a => Standard(a, AutoRoofType.Eave, EaveVariant.None)),
            ("eave-left", a => Standard(a, AutoRoofType.Eave, EaveVariant.Left)),
            ("eave-right", a => Standard(a, AutoRoofType.Eave, EaveVariant.Right)),
            ("ridge", a => Standard(a, AutoRoofType.Ridge, EaveVariant.None)),
            ("advanced", a => { a.SetInt("vsroofing.page", (int)ToolModePage.AdvancedFull); a.SetInt("vsroofing.roofType", (int)AutoRoofType.Standard); }),
            ("advanced-slopes", a => { a.SetInt("vsroofing.page", (int)ToolModePage.AdvancedSlopes); a.SetInt("vsroofing.roofType", (int)AutoRoofType.Eave); }),
            ("slope-1", a => a.SetInt("vsroofing.slope", 1)),
            ("slope-2", a => a.SetInt("vsroofing.slope", 2)),
            ("slope-3", a => a.SetInt("vsroofing.slope", 3)),
            ("slope-4", a => a.SetInt("vsroofing.slope", 4)),
            ("slope-5", a => a.SetInt("vsroofing.slope", 5)),
            ("placement-lower", a => a.SetInt("vsroofing.placement", (int)AutoSlopePlacement.Lower)),
            ("placement-middle", a => a.SetInt("vsroofing.placement", (int)AutoSlopePlacement.Middle)),
            ("placement-upper", a => a.SetInt("vsroofing.placement", (int)AutoSlopePlacement.Upper)),
            ("advanced-slopes-ridge", a => { a.SetInt("vsroofing.page", (int)ToolModePage.AdvancedSlopes); a.SetInt("vsroofing.roofType", (int)AutoRoofType.Ridge); }),
            ("orientation-north", a => a.SetInt("vsroofing.orientation", BlockFacing.NORTH.Index)),
            ("orientation-east", a => a.SetInt("vsroofing.orientation", BlockFacing.EAST.Index)),
            ("orientation-south", a => a.SetInt("vsroofing.orientation", BlockFacing.SOUTH.Index)),
            ("orientation-west", a => a.SetInt("vsroofing.orientation", BlockFacing.WEST.Index)),
            ("orientation-player", a => a.RemoveAttribute("vsroofing.orientation"))
        };

        public CollectibleBehaviorRoofingTool(CollectibleObject collObj) : base(collObj)
        {
        }

        /// <summary>
        /// Only the standard-page modes write eaveVariant, so the advanced modes leave the last
        /// chosen variant on the stack.
        /// </summary>
        private static void Standard(ITreeAttribute attributes, AutoRoofType type, EaveVariant eave)
        {
            attributes.SetInt("vsroofing.page", (int)ToolModePage.Standard);
            attributes.SetInt("vsroofing.roofType", (int)type);
            attributes.SetInt("vsroofing.eaveVariant", (int)eave);
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            // For example "slope-3" becomes code vsroofing:slope-3 with its name taken from lang
            // key vsroofing:toolmode-slope-3.
            return Modes.Select(mode => new SkillItem { Code = new AssetLocation("vsroofing", mode.code), Name = Lang.Get("vsroofing:toolmode-" + mode.code) }).ToArray();
        }

        public override void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
        {
            // toolMode is the index into Modes as listed above, and the action changes the held
            // stack's attributes in place.
            Modes[toolMode].apply(slot.Itemstack.Attributes);
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            // Only a player aiming at a block can place a frame; any other case falls through to
            // default handling.
            if (blockSel == null || byEntity is not EntityPlayer entityPlayer) return;

            IWorldAccessor world = byEntity.World;
            IPlayer player = world.PlayerByUid(entityPlayer.PlayerUID);
            ItemSlot offhandSlot = player.InventoryManager.OffhandHotbarSlot;
            // The frame definition comes from this item's frame variant. Its Offhand code patterns
            // must match the offhand item, and both stacks need their listed quantities. For
            // example, with Material.Quantity 2 and one item held, nothing happens.
            AutoRoofFrame frame = RoofBlock.Frames[RoofBlock.FrameVariant(collObj)];
            bool offhandMatches = !offhandSlot.Empty && frame.Offhand.Code.Any(code => WildcardUtil.Match(code, offhandSlot.Itemstack.Collectible.Code));
            if (!offhandMatches || slot.StackSize < frame.Material.Quantity || offhandSlot.StackSize < frame.Offhand.Quantity) return;

            // Handling is claimed before the side check, so the client also suppresses default use
            // while only the server builds.
            handHandling = EnumHandHandling.PreventDefault;
            handling = EnumHandling.PreventSubsequent;
            if (world.Side != EnumAppSide.Server) return;

            ItemStack stack = slot.Itemstack;
            // A stack on which no mode was picked places what the first mode, shown as current, places
            if (!stack.Attributes.HasAttribute("vsroofing.roofType")) Modes[0].apply(stack.Attributes);
            // When the frame needs no offhand item, null is stored, which replaces any offhand
            // left from an earlier use. Otherwise a clone cut to the required count is stored.
            ItemStack offhand = null;
            if (frame.Offhand.Quantity > 0)
            {
                offhand = offhandSlot.Itemstack.Clone();
                offhand.StackSize = frame.Offhand.Quantity;
            }
            stack.TempAttributes.SetItemstack("offhand", offhand);

            // The first registered RoofBlock does the building; First throws if there is none.
            RoofBlock roofBlock = world.Blocks.OfType<RoofBlock>().First();
            // Items are consumed only if CreateFrame reports success and the player is not in
            // creative mode.
            if (roofBlock.CreateFrame(world, blockSel.Clone(), player, stack) && player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                slot.TakeOut(frame.Material.Quantity);
                slot.MarkDirty();
                // Math.Max keeps a negative offhand quantity from reaching TakeOut.
                offhandSlot.TakeOut(Math.Max(frame.Offhand.Quantity, 0));
                offhandSlot.MarkDirty();
            }
        }
    }
}
