/*
 * Handles a player using an item or a wrench on a roof frame, and computes the frame's selection,
 * collision and chisel-fill geometry from its slope data. Adding a layer works in order: it
 * resolves a roof variant from the held item, checks the offhand and extra material requirements,
 * and validates the slope range. Only then does it take the items, append a layer to Materials
 * under _lock, rebuild the boxes and mark the block dirty. The box builders read Info, CornerInfo,
 * RidgeInfo and RidgeConnectInfo, so those must be current before GenerateSelectionBoxes or
 * GenerateCollisionBoxes run. The chisel methods pack fill cuboids into VoxelCuboids and call
 * RebuildCuboidList afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;

namespace VSRoofing
{
  public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
  {
    #region Methods
    /// <summary>
    /// Returns true only when a new material layer was added. The item's recipe identifier picks
    /// the variant, and "none" means the item is not a roofing material, so the method returns
    /// false without any error message. Every check runs before any item is taken, so a failed
    /// check leaves the inventory as it was.
    /// </summary>
    public bool OnCollectibleInteraction(IPlayer byPlayer, CollectibleObject collectible)
    {
      string variant = CollectibleRecipeIdentifier(collectible);
      if (variant != "none")
      {
        AutoRoofVariant roofType = RoofBlock.AutoRoofVariants[variant];
        // The number of layers already placed selects which material entry applies next. For
        // example, with one layer stored, the second entry, Materials[1], gives the required
        // quantities.
        AutoRoofMaterialInfoCollection materials = roofType.Materials[Materials.Count];
        if (roofType.Offhand != null)
        {
          // Checked up front so the offhand loop below can read the offhand stack without null
          // checks.
          if (byPlayer.InventoryManager.OffhandHotbarSlot?.Itemstack == null)
          {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-item", Lang.Get("vsroofing:missing-item"));
            return false;
          }
        }
        bool matchesOffhand = false;
        if (roofType.Offhand != null)
        {
          foreach (AssetLocation code in roofType.Offhand.Code)
          {
            // The assignment keeps the last match result, so after the loop matchesOffhand is true
            // only if some code matched; a match with too few items returns early instead.
            if (matchesOffhand = WildcardUtil.Match(code, byPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.Collectible.Code))
            {
              // A quantity of zero or less means the offhand item only has to be held; it is never
              // consumed further down.
              if (roofType.Offhand.Quantity <= 0 || byPlayer.InventoryManager.OffhandHotbarSlot.Itemstack.StackSize >= roofType.Offhand.Quantity)
              {
                break;
              }
              (Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-item", Lang.Get("vsroofing:missing-item-quantity"));
              return false;
            }
          }
          if (!matchesOffhand)
          {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "wrong-item", Lang.Get("vsroofing:wrong-item"));
            return false;
          }
        }
        if (byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.StackSize < materials.Primary.Quantity)
        {
          (Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-material", Lang.Get("vsroofing:missing-material"));
          return false;
        }
        // These stacks are what CheckSlopeSupport drops if the layer is removed later, so they
        // carry exactly the quantities that are consumed.
        AutoRoofMaterialCollection materialCollection = new()
        {
          Primary = new ItemStack(collectible, materials.Primary.Quantity),
          Additional = [],
        };
        // Pairs of slot and amount to take; consumption waits until the slope check has passed.
        List<(ItemSlot, int)> slots = [];
        // Each extra material is searched across the whole inventory, and the first slot whose
        // item matches one of its codes and holds enough becomes its source.
        foreach (AutoRoofMaterialInfo mat in materials.Additional)
        {
          bool foundMaterial = false;
          byPlayer.Entity.WalkInventory((slot) =>
          {
            if (slot.Empty)
            {
              return true;
            }
            foreach (AssetLocation code in mat.Code)
            {
              foundMaterial = WildcardUtil.Match(code, slot.Itemstack.Collectible.Code);
              if (foundMaterial)
              {
                break;
              }
            }
            if (foundMaterial && slot.Itemstack.StackSize >= mat.Quantity)
            {
              slots.Add((slot, mat.Quantity));
              ItemStack stack = new(slot.Itemstack.Collectible, mat.Quantity);
              materialCollection.Additional.Add(stack);
              // Sets foundMaterial and returns false, which ends the inventory walk at the first
              // usable slot.
              return !(foundMaterial = true);
            }
            foundMaterial = false;
            return true;
          });
          if (!foundMaterial)
          {
            (Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-material", Lang.Get("vsroofing:missing-material"));
            return false;
          }
        }
        // The slope check comes after all material checks but before anything is removed, so an
        // unsuitable frame costs the player nothing.
        if (HasSlopeSupport(variant))
        {
          // Only survival players pay for the layer; in other game modes it is added without
          // taking items.
          if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
          {
            byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(materialCollection.Primary.StackSize);
            byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
            foreach ((ItemSlot Slot, int Quantity) in slots)
            {
              Slot.TakeOut(Quantity);
              Slot.MarkDirty();
            }
            // Follows the rule above: a non-positive offhand quantity is a requirement to hold the
            // item, not a cost.
            if (roofType.Offhand?.Quantity > 0)
            {
              byPlayer.InventoryManager.OffhandHotbarSlot?.TakeOut(roofType.Offhand.Quantity);
              byPlayer.InventoryManager.OffhandHotbarSlot.MarkDirty();
            }
          }
          Api.World.PlaySoundAt(RoofBlock.AutoRoofVariants[variant].Sounds?.Place, Pos, -0.5, null, true);
          // Read before the Add because the count changes there; snow coverage is reset only when
          // the first layer goes onto a bare frame.
          bool addSnow = Materials.Count == 0;
          // In this class Materials is changed only inside _lock.
          lock (_lock)
          {
            Materials.Add(materialCollection);
          }
          if (addSnow)
          {
            SnowCovered = 0;
          }
          // Collision is rebuilt on both sides because, with FallThroughFrames, the first layer
          // turns beam-only collision into full collision; selection boxes and RoofMesh are
          // client-only.
          GenerateCollisionBoxes();
          if (Api.Side == EnumAppSide.Client)
          {
            GenerateSelectionBoxes();
            RoofMesh = null;
          }
          UpdateLightAbsorption();
          MarkDirty(true, byPlayer);
          return true;
        }
        else
        {
          (Api as ICoreClientAPI)?.TriggerIngameError(this, "invalid-frame", Lang.Get("vsroofing:invalid-frame"));
          return false;
        }
      }
      return false;
    }

    /// <summary>
    /// Rotates the chiselled fill by stepping each stored block to the next state in
    /// OrientationStates, using its "orientation" variant or, if it has none, its "rotation"
    /// variant. A block at the last state wraps around to the first. Blocks whose state is not
    /// listed, or whose rotated code does not resolve to a block, keep their id. Returns true and
    /// resyncs only if at least one id changed.
    /// </summary>
    public bool OnWrenchInteraction(IPlayer byPlayer)
    {
      // With no voxels there is no fill to rotate.
      if (VoxelCuboids.Count > 0)
      {
        bool changed = false;
        for (int i = 0; i < BlockIds.Length; i++)
        {
          bool rotation = false;
          Block block = Api.World.BlockAccessor.GetBlock(BlockIds[i]);
          string orientation = block.Variant["orientation"];
          if (orientation == null)
          {
            orientation = block.Variant["rotation"];
            rotation = true;
          }
          if (orientation != null)
          {
            int orientationIndex = Array.IndexOf(OrientationStates, orientation);
            if (orientationIndex >= 0)
            {
              orientationIndex++;
              if (orientationIndex >= OrientationStates.Length)
              {
                orientationIndex = 0;
              }
              AssetLocation newBlockCode = block.CodeWithVariant(rotation ? "rotation" : "orientation", OrientationStates[orientationIndex]);
              Block newBlock = Api.World.BlockAccessor.GetBlock(newBlockCode);
              if (newBlock != null)
              {
                BlockIds[i] = newBlock.Id;
                changed = true;
              }
            }
          }
        }
        if (changed)
        {
          MarkDirty(true, byPlayer);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Removes all roof layers when the variant built from the stored materials no longer fits the
    /// frame's slope. Item entities for every primary and additional stack are spawned only on the
    /// server, but Materials is cleared on both sides. Returns true when layers were removed.
    /// </summary>
    private bool CheckSlopeSupport()
    {
      if (Materials.Count() > 0 && !HasSlopeSupport(RoofBlock.RoofVariant(Materials)))
      {
        if (Api?.Side == EnumAppSide.Server)
        {
          foreach (AutoRoofMaterialCollection mat in Materials)
          {
            Api.World.SpawnItemEntity(mat.Primary, Pos.ToVec3d(), null);
            if (mat.Additional != null)
            {
              foreach (ItemStack stack in mat.Additional)
              {
                Api.World.SpawnItemEntity(stack, Pos.ToVec3d(), null);
              }
            }
          }
        }
        lock (_lock)
        {
          Materials.Clear();
        }
        if (Api.Side == EnumAppSide.Server)
        {
          MarkDirty();
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// For straight roofs and eaves, the single slope in Info must lie within the variant's
    /// SlopeMin to SlopeMax. For ridges, every slope found on the sides and on the corner
    /// connections must fit, which is checked through their minimum and maximum. For example,
    /// slopes 2 and 4 against a range of 1 to 3 fail because the maximum exceeds 3.
    /// </summary>
    public bool HasSlopeSupport(string variant)
    {
      if (RoofType == AutoRoofType.Standard || RoofType == AutoRoofType.Eave)
      {
        return RoofBlock.AutoRoofVariants[variant].SlopeMax >= Info.Slope &&
          RoofBlock.AutoRoofVariants[variant].SlopeMin <= Info.Slope;
      }
      else
      {
        AutoSlopeInfo?[] infos;
        // A ridge with no neighbour data is treated as sloping at Info on the two faces clockwise
        // and counter-clockwise of its side, so the loops below always see at least one slope.
        if (EmptyRidge())
        {
          infos = new AutoSlopeInfo?[4];
          infos[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
          infos[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
        }
        else
        {
          infos = RidgeInfo;
        }
        // The start values are inverted so the first slope seen sets both bounds.
        int maxSlope = 0;
        int minSlope = 5;
        foreach (AutoSlopeInfo? _info in infos)
        {
          if (_info != null)
          {
            AutoSlopeInfo info = _info.Value;
            maxSlope = Math.Max(maxSlope, info.Slope);
            minSlope = Math.Min(minSlope, info.Slope);
          }
        }
        foreach ((AutoSlopeCornerInfo? InfoLeft, AutoSlopeCornerInfo? InfoRight) pair in RidgeConnectInfo)
        {
          if (pair.InfoLeft != null)
          {
            // Corner connections are converted to their slope info so that their slopes count
            // toward the same bounds.
            AutoSlopeInfo info = (AutoSlopeInfo)pair.InfoLeft.Value;
            maxSlope = Math.Max(maxSlope, info.Slope);
            minSlope = Math.Min(minSlope, info.Slope);
          }
          if (pair.InfoRight != null)
          {
            AutoSlopeInfo info = (AutoSlopeInfo)pair.InfoRight.Value;
            maxSlope = Math.Max(maxSlope, info.Slope);
            minSlope = Math.Min(minSlope, info.Slope);
          }
        }
        return RoofBlock.AutoRoofVariants[variant].SlopeMax >= maxSlope &&
          RoofBlock.AutoRoofVariants[variant].SlopeMin <= minSlope;
      }
    }

    /// <summary>
    /// An explicit canChisel attribute decides first: true accepts, and present but false rejects.
    /// Without it, chisel blocks are rejected, as are non-cube blocks whose shape is not the basic
    /// cube and decor blocks. Everything else is accepted.
    /// </summary>
    private bool IsValidFillMaterial(Block block)
    {
      bool hasCanChisel = block.Attributes?["canChisel"].Exists ?? false;
      bool canChisel = block.Attributes?["canChisel"].AsBool(false) ?? false;
      if (canChisel)
      {
        return true;
      }
      if (hasCanChisel && !canChisel)
      {
        return false;
      }
      if (block is BlockChisel)
      {
        return false;
      }
      if (block.DrawType != EnumDrawType.Cube)
      {
        if (block.Shape?.Base.Path != "block/basic/cube")
        {
          return false;
        }
      }
      if (block.HasBehavior<BlockBehaviorDecor>(false))
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Builds selection boxes in block-local 0 to 1 space, laid out for one reference orientation
    /// and then rotated about the block centre toward the frame's side. Straight roofs and eaves
    /// become a stair of boxes along the slope, inner ridge corners a full block, and ridges a
    /// single box.
    /// </summary>
    public Cuboidf[] CreateSelectionBoxesFromInfo()
    {
      List<Cuboidf> list;
      switch (RoofType)
      {
        case AutoRoofType.Standard:
        case AutoRoofType.Eave:
        {
          list = [];
          if (RoofCornerType == AutoSlopeCornerType.Standard || RoofCornerType == AutoSlopeCornerType.Outer)
          {
            // rise and run are the stair's steps by slope. Slope 1 gives rise 1/3 and run 1,
            // slope 3 gives 1 and 1, and slope 5 gives 1 and 1/3.
            float rise = 1.0f / Math.Max(4 - Info.Slope, 1);
            float run = 1.0f / Math.Max(Info.Slope - 2, 1);
            float diffX = rise / 2;
            float diffZ = run / 2;
            // A standard roof gets two half-step boxes, for i = 0 and 1; an eave starts at 1 and
            // keeps only the upper box.
            for (int i = RoofType == AutoRoofType.Standard ? 0 : 1; i < 2; ++i)
            {
              float diffX_2 = diffX * i;
              float diffZ_2 = diffZ * i;
              // HEIGHT_DEPTH_OFFSET is indexed by slope and placement. Slopes 1 and 2 use rows 0
              // and 1 as a vertical offset, slopes 5 and 4 use rows 0 and 1 as a horizontal one,
              // and slope 3 uses neither.
              float height = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
              float depth = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0;
              float x1 = diffZ_2 + (depth * run);
              float y1 = diffX_2 + (height * rise);
              // Side eaves cover only half the width: Left spans z from 0 to 0.5, Right from 1 to
              // 0.5, and no eave spans the full block.
              float z1 = SideEaveVariant == EaveVariant.None ? 0 : SideEaveVariant == EaveVariant.Left ? 0 : 1;
              float x2 = diffZ_2 + diffZ + (depth * run);
              float y2 = diffX_2 + diffX + (height * rise);
              float z2 = SideEaveVariant == EaveVariant.None ? 1 : 0.5f;
              // An outer corner joins two roof faces. The z range is bounded by the box's own x
              // offset or its mirror, and a mirrored copy is rotated toward the corner's direction
              // to form the second face.
              if (RoofCornerType == AutoSlopeCornerType.Outer)
              {
                BlockFacing facing = BlockFacing.FromCode(Block.Variant["side"]).GetCW();
                if (facing == BlockFacing.FromCode(CornerInfo?.Direction))
                {
                  z1 = x1;
                }
                else
                {
                  z1 = 1 - x1;
                  z2 = 0;
                }
              }
              list.Add(new Cuboidf(x1, y1, z1, x2, y2, z2)
                .RotatedCopy(
                  0,
                  RoofBlock.GetBaseRotation(Block.Variant["side"]),
                  0,
                  new Vec3d(0.5, 0.5, 0.5)
                )
              );
              if (RoofCornerType == AutoSlopeCornerType.Outer)
              {
                z1 = 1 - z1;
                z2 = 1 - z2;
                list.Add(new Cuboidf(x1, y1, z1, x2, y2, z2)
                  .RotatedCopy(
                    0,
                    RoofBlock.GetBaseRotation(CornerInfo?.Direction),
                    0,
                    new Vec3d(0.5, 0.5, 0.5)
                  )
                );
              }
            }
          }
          else if (RoofCornerType == AutoSlopeCornerType.Inner)
          {
            // An inner corner joins the frame's own slope (Info) with the corner's slope (info).
            // Each gets its own box, rotated toward its own direction, and each box's z range is
            // bounded by the x extent of the other slope's box.
            AutoSlopeCornerInfo info = CornerInfo!.Value;
            // inner selects which end of z the two boxes reach, depending on whether the corner
            // lies counter-clockwise of the side.
            bool inner = BlockFacing.FromCode(Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(CornerInfo?.Direction);
            float rise_1 = 1.0f / Math.Max(4 - Info.Slope, 1);
            float run_1 = 1.0f / Math.Max(Info.Slope - 2, 1);
            float diffX_1 = rise_1 / 2;
            float diffZ_1 = run_1 / 2;
            float rise_2 = 1.0f / Math.Max(4 - info.Slope, 1);
            float run_2 = 1.0f / Math.Max(info.Slope - 2, 1);
            float diffX_2 = rise_2 / 2;
            float diffZ_2 = run_2 / 2;
            for (int i = RoofType == AutoRoofType.Standard ? 0 : 1; i < 2; ++i)
            {
              float diffX = diffX_1 * i;
              float diffZ = diffZ_1 * i;
              float height_0 = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
              float depth_0 = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0;
              float diffX_2_1 = diffX_2 * i;
              float diffZ_2_1 = diffZ_2 * i;
              float height_1 = info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[info.Slope - 1, (int)info.Placement] : 0;
              float depth_1 = info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - info.Slope, (int)info.Placement] : 0;
              float x1 = diffZ + (depth_0 * run_1);
              float y1 = diffX + (height_0 * rise_1);
              float z1 = inner ? 1 - (diffZ_2_1 + diffZ_2 + (depth_1 * run_2)) : 0;
              float x2 = diffZ + diffZ_1 + (depth_0 * run_1);
              float y2 = diffX + diffX_1 + (height_0 * rise_1);
              float z2 = inner ? 1 : diffZ_2_1 + diffZ_2 + (depth_1 * run_2);
              list.Add(new Cuboidf(x1, y1, z1, x2, y2, z2)
                .RotatedCopy(
                  0,
                  RoofBlock.GetBaseRotation(Block.Variant["side"]),
                  0,
                  new Vec3d(0.5, 0.5, 0.5)
                )
              );
              float x1_2 = diffZ_2_1 + (depth_1 * run_2);
              float y1_2 = diffX_2_1 + (height_1 * rise_2);
              float z1_2 = inner ? 0 : 1 - (diffZ + diffZ_1 + (depth_0 * run_1));
              float x2_2 = diffZ_2_1 + diffZ_2 + (depth_1 * run_2);
              float y2_2 = diffX_2_1 + diffX_2 + (height_1 * rise_2);
              float z2_2 = inner ? diffZ + diffZ_1 + (depth_0 * run_1) : 1;
              list.Add(new Cuboidf(x1_2, y1_2, z1_2, x2_2, y2_2, z2_2)
                .RotatedCopy(
                  0,
                  RoofBlock.GetBaseRotation(info.Direction),
                  0,
                  new Vec3d(0.5, 0.5, 0.5)
                )
              );
            }
          }
          else if (RoofCornerType == AutoSlopeCornerType.InnerRidge)
          {
            // InnerRidge corners select as a full block.
            list.Add(new Cuboidf(0, 0, 0, 1, 1, 1));
          }
          break;
        }
        case AutoRoofType.Ridge:
        {
          // y1 and y2 start at 0 and 1 and each side can only widen them, so the ridge box always
          // spans at least the full block height.
          list = [];
          float rise = 1.0f;
          float x1 = 0;
          float y1 = 0;
          float z1 = 0;
          float x2 = 1;
          float y2 = 1;
          float z2 = 1;
          AutoSlopeInfo?[] infos;
          if (EmptyRidge())
          {
            infos = new AutoSlopeInfo?[4];
            infos[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
            infos[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
          }
          else
          {
            infos = RidgeInfo;
          }
          for (int i = 0; i < 4; ++i)
          {
            AutoSlopeInfo? info = infos[i];
            (AutoSlopeCornerInfo? InfoLeft, AutoSlopeCornerInfo? InfoRight) connectInfo = RidgeConnectInfo[i];
            // A side without direct slope info falls back to its left corner connection, then to
            // its right one.
            info ??= connectInfo.InfoLeft ?? connectInfo.InfoRight;
            if (info != null)
            {
              AutoSlopeInfo _info = info.Value;
              rise = 1.0f / Math.Max(4 - _info.Slope, 1);
              float height = _info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[_info.Slope - 1, (int)_info.Placement] * 2 : 0;
              // Slopes up to 3, and slope 5 in the middle placement, use half steps with a doubled
              // offset. For example, slope 2 gives rise 1/2, halved to 1/4, so that side reaches
              // from height*1/4 up a further 1/4.
              if (_info.Slope <= 3)
              {
                rise /= 2;
              }
              else if (_info.Slope == 5 && _info.Placement == AutoSlopePlacement.Middle)
              {
                rise /= 2;
              }
              float diffX = height * rise;
              float diffX_2 = height * rise + rise;
              y1 = Math.Min(y1, diffX);
              y2 = Math.Max(y2, diffX_2);
            }
            // Eave sides cut the box to half width on the axis that the side index maps to; Left
            // and Right choose opposite halves for the same index.
            if (RidgeRoofInfo[i] == EaveVariant.Left)
            {
              if (i == 0)
              {
                z1 = 0.5f;
              }
              else if (i == 2)
              {
                x2 = 0.5f;
              }
              else if (i == 1)
              {
                x1 = 0.5f;
              }
              else
              {
                z2 = 0.5f;
              }
            }
            else if (RidgeRoofInfo[i] == EaveVariant.Right)
            {
              if (i == 0)
              {
                x2 = 0.5f;
              }
              else if (i == 2)
              {
                z1 = 0.5f;
              }
              else if (i == 1)
              {
                z2 = 0.5f;
              }
              else
              {
                x1 = 0.5f;
              }
            }
          }
          list.Add(new Cuboidf(z1, y1, x1, x2, y2, z2));
          break;
        }
        // Other roof types get no selection boxes.
        default:
          list = [];
          break;
      }
      return list.ToArray();
    }

    /// <summary>
    /// When the FallThroughFrames config is set and the frame has no material yet, a straight or
    /// eave roof with a standard corner collides only with its two edge beams, so entities drop
    /// through the open middle. In every other case collision equals the selection boxes.
    /// </summary>
    public Cuboidf[] CreateCollisionBoxesFromInfo()
    {
      if (VSRoofingModSystem.Config.FallThroughFrames && Materials.Count() == 0)
      {
        if (RoofType == AutoRoofType.Standard || RoofType == AutoRoofType.Eave)
        {
          if (RoofCornerType == AutoSlopeCornerType.Standard)
          {
            List<Cuboidf> list = [];
            float rise = 1.0f / Math.Max(4 - Info.Slope, 1);
            float run = 1.0f / Math.Max(Info.Slope - 2, 1);
            // Each beam strip is 1/16 of a block wide, or 2/16 when RoofInfo marks a beam on that
            // side.
            float sizeLR = RoofInfo.LeftBeam ? 2.0f / 16 : 1.0f / 16;
            float sizeRR = RoofInfo.RightBeam ? 2.0f / 16 : 1.0f / 16;
            float diffX = rise / 2;
            float diffZ = run / 2;
            for (int i = RoofType == AutoRoofType.Standard ? 0 : 1; i < 2; ++i)
            {
              float diffX_2 = diffX * i;
              float diffZ_2 = diffZ * i;
              float height = Info.Slope < 3 ? HEIGHT_DEPTH_OFFSET[Info.Slope - 1, (int)Info.Placement] : 0;
              float depth = Info.Slope > 3 ? HEIGHT_DEPTH_OFFSET[5 - Info.Slope, (int)Info.Placement] : 0;
              float x1 = diffZ_2 + (depth * run);
              float y1 = diffX_2 + (height * rise);
              float z1 = 0;
              float x2 = diffZ_2 + diffZ + (depth * run);
              float y2 = diffX_2 + diffX + (height * rise);
              float z2 = sizeLR;
              // The left strip spans z from 0 to sizeLR and the right one from 1-sizeRR to 1; both
              // follow the same stair steps as the selection boxes.
              list.Add(new Cuboidf(x1, y1, z1, x2, y2, z2)
                .RotatedCopy(
                  0,
                  RoofBlock.GetBaseRotation(Block.Variant["side"]),
                  0,
                  new Vec3d(0.5, 0.5, 0.5)
                )
              );
              z1 = 1 - sizeRR;
              z2 = 1;
              list.Add(new Cuboidf(x1, y1, z1, x2, y2, z2)
                .RotatedCopy(
                  0,
                  RoofBlock.GetBaseRotation(Block.Variant["side"]),
                  0,
                  new Vec3d(0.5, 0.5, 0.5)
                )
              );
            }
            return list.ToArray();
          }
          else
          {
            return CreateSelectionBoxesFromInfo();
          }
        }
        else
        {
          return CreateSelectionBoxesFromInfo();
        }
      }
      else
      {
        return CreateSelectionBoxesFromInfo();
      }
    }

    /// <summary>
    /// True only when every RidgeInfo entry and both halves of every RidgeConnectInfo pair are
    /// null; callers then substitute Info on the two sides next to the frame's side.
    /// </summary>
    private bool EmptyRidge()
    {
      bool empty = true;
      foreach (AutoSlopeInfo? info in RidgeInfo)
      {
        if (info != null)
        {
          empty = false;
          break;
        }
      }
      if (empty)
      {
        foreach ((AutoSlopeCornerInfo? InfoLeft, AutoSlopeCornerInfo? InfoRight) connectInfo in RidgeConnectInfo)
        {
          if (connectInfo.InfoLeft != null || connectInfo.InfoRight != null)
          {
            empty = false;
            break;
          }
        }
      }
      return empty;
    }

    /// <summary>
    /// OnCollectibleInteraction calls this only on the client, while collision boxes are
    /// regenerated on both sides.
    /// </summary>
    public void GenerateSelectionBoxes() => SelectionBoxes = CreateSelectionBoxesFromInfo();

    public void GenerateCollisionBoxes() => CollisionBoxes = CreateCollisionBoxesFromInfo();

    /// <summary>
    /// Turns the block into a chisel fill of the given material. Ids and quantities are reset so
    /// that this block is the only material, and each box from GenerateChiselBoxes is converted
    /// from 0 to 1 space into 0 to 16 voxel units and packed with ToUint. For example, a box from
    /// (0,0,0) to (0.5,0.25,1) becomes 0,0,0,8,4,16; the casts truncate, so fractions below 1/16
    /// are dropped.
    /// </summary>
    public void EnableChisel(Block block)
    {
      BlockIds = [];
      AvailMaterialQuantities = [];
      AddMaterial(block, out _);
      foreach (Cuboidf box in GenerateChiselBoxes())
      {
        uint voxel = ToUint(
          (int)(16 * box.X1),
          (int)(16 * box.Y1),
          (int)(16 * box.Z1),
          (int)(16 * box.X2),
          (int)(16 * box.Y2),
          (int)(16 * box.Z2)
        );
        VoxelCuboids.Add(voxel);
      }
      BlockName = "Fill";
      RebuildCuboidList();
      selectionBoxesVoxels = null;
    }

    /// <summary>
    /// Returns the steepest slope the frame carries. Straight roofs, eaves and other types use
    /// Info; ridges use the maximum over side and corner-connection slopes, with the same Info
    /// substitution for an empty ridge as HasSlopeSupport.
    /// </summary>
    public int MaximumSlope()
    {
      switch (RoofType)
      {
        case AutoRoofType.Standard:
        case AutoRoofType.Eave:
        default:
          return Info.Slope;
        case AutoRoofType.Ridge:
          int maxSlope = 0;
          AutoSlopeInfo?[] infos;
          if (EmptyRidge())
          {
            infos = new AutoSlopeInfo?[4];
            infos[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
            infos[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
          }
          else
          {
            infos = RidgeInfo;
          }
          foreach (AutoSlopeInfo? info in infos)
          {
            if (info != null)
            {
              maxSlope = Math.Max(maxSlope, info.Value.Slope);
            }
          }
          foreach ((AutoSlopeCornerInfo? InfoLeft, AutoSlopeCornerInfo? InfoRight) pair in RidgeConnectInfo)
          {
            if (pair.InfoLeft != null)
            {
              maxSlope = Math.Max(maxSlope, ((AutoSlopeInfo)pair.InfoLeft).Slope);
            }
            if (pair.InfoRight != null)
            {
              maxSlope = Math.Max(maxSlope, ((AutoSlopeInfo)pair.InfoRight).Slope);
            }
          }
          return maxSlope;
      }
    }

    /// <summary>
    /// Rebuilds the voxel cuboids from the current chisel boxes while keeping BlockIds and the
    /// material quantities, so the fill follows a changed frame shape. The mesh is marked dirty
    /// only on the client, while MarkDirty(true) runs on both sides.
    /// </summary>
    public void ReconfigureChisel()
    {
      VoxelCuboids.Clear();
      foreach (Cuboidf box in GenerateChiselBoxes())
      {
        uint voxel = ToUint(
          (int)(16 * box.X1),
          (int)(16 * box.Y1),
          (int)(16 * box.Z1),
          (int)(16 * box.X2),
          (int)(16 * box.Y2),
          (int)(16 * box.Z2)
        );
        VoxelCuboids.Add(voxel);
      }
      RebuildCuboidList();
      selectionBoxesVoxels = [];
      if (Api.Side == EnumAppSide.Client)
      {
        MarkMeshDirty();
      }
      MarkDirty(true);
    }

    /// <summary>
    /// Clears all fill voxels and drops the material ids and quantities; in this class EnableChisel
    /// is what sets them up again.
    /// </summary>
    public void RemoveChisel()
    {
      VoxelCuboids.Clear();
      RebuildCuboidList();
      BlockIds = null;
      selectionBoxesVoxels = [];
      AvailMaterialQuantities = null;
      if (Api.Side == EnumAppSide.Client)
      {
        MarkMeshDirty();
      }
      MarkDirty(true);
    }
    #endregion
  }
}
