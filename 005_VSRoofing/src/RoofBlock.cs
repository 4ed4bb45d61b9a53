/*
 * Defines the roof block, which keeps almost no state of its own: frame, material, fill, snow,
 * shape and light data all live on an AutoRoofEntity at each position, and most overrides fetch
 * that entity and pass the query to it, falling back to Block behaviour when it is missing. Frame
 * and roof variant tables are read from the block's JSON attributes into static dictionaries on
 * load, and client beam meshes are cached in a static dictionary; all of these are released on
 * unload. Breaking is layered: each break removes one layer (fill, then snow, then the newest
 * material) before the block itself goes. Pick-block serialises the entity into the item stack,
 * and placing that stack restores it at the new position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using System.Runtime.InteropServices;

namespace VSRoofing
{
    /// <summary>
    /// Every instance shares the static tables below, so the last block to run OnLoaded decides
    /// their contents for all roof blocks.
    /// </summary>
    public class RoofBlock : Block
    {
        /// <summary>
        /// Frame definitions keyed by frame name. FrameVariant and GetDrops look names up here, and
        /// GetOrCreateBeamMesh reads each frame's beam shapes from it.
        /// </summary>
        public static Dictionary<string, AutoRoofFrame> Frames = new ();
        /// <summary>
        /// Client mesh cache keyed by frame, beam type, item id and snow level, as built in
        /// GetOrCreateBeamMesh. Each array holds up to four meshes, which OnUnloaded disposes.
        /// </summary>
        protected static Dictionary<string, MeshData[]> BeamMeshData = new ();

        /// <summary>
        /// Roof variant definitions keyed by variant name. RoofVariant returns the first key whose
        /// definition matches an entity's materials.
        /// </summary>
        public static Dictionary<string, AutoRoofVariant> AutoRoofVariants = new ();
        /// <summary>
        /// Shared shape table that OnUnloaded clears together with the other tables.
        /// </summary>
        public static Dictionary<string, Shape> RoofShapes = new ();

        public RoofBlock ()
        {
            // Lets OnBlockInteractStart on the placed roof handle right-clicks before the held
            // item's own interaction does, which the wrench, fill and material interactions rely
            // on.
            PlacedPriorityInteract = true;
        }
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            // Both tables are replaced outright, not merged, so a reload drops any entries from
            // the previous load.
            LoadFrames();
            LoadRoofs();
            // This cast gives null on the server, but capi is only used inside the client-side
            // branch below.
            ICoreClientAPI capi = api as ICoreClientAPI;
            if (api.Side == EnumAppSide.Client)
            {
                foreach (var variant in AutoRoofVariants.Values)
                {
                    // Each variant texture is baked and added to the block atlas once at load, so
                    // tesselation can later look it up by location without touching the atlas.
                    foreach (var texture in variant.Textures.Values)
                    {
                        texture.Bake(capi.Assets);
                        capi.BlockTextureAtlas.GetOrInsertTexture(texture, out _, out _);
                    }
                }
            }
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            base.OnUnloaded(api);
            // Meshes go first because they hold client graphics resources. Clearing the dictionary
            // alone would leave them undisposed.
            foreach (var val in BeamMeshData)
            {
                foreach (var data in val.Value)
                {
                    // The null check is needed because an array can have empty slots when a beam
                    // type has fewer than four shapes.
                    data?.Dispose();
                }
            }
            Frames?.Clear();
            BeamMeshData.Clear();
            AutoRoofVariants?.Clear();
            RoofShapes.Clear();
        }


        public override bool DisplacesLiquids(IBlockAccessor blockAccess, BlockPos pos)
        {
            if ((blockAccess.GetBlockEntity(pos) is AutoRoofEntity be))
            {
                return be.DisplacesLiquid();
            }
            return base.DisplacesLiquids(blockAccess, pos);
        }

        public override float GetLiquidBarrierHeightOnSide(BlockFacing face, BlockPos pos)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is AutoRoofEntity be)
            {
                // Each side gives either a full barrier or none; an almost-solid side counts as
                // fully blocking liquid.
                return be.sideAlmostSolid[face.Index] ? 1 : 0;
            }
            return base.GetLiquidBarrierHeightOnSide(face, pos);
        }

        public override bool SideIsSolid(BlockPos pos, int faceIndex)
        {
            return SideIsSolid(api.World.BlockAccessor, pos, faceIndex);
        }
        /// <summary>
        /// Unlike the other overrides this has no base fallback: with no roof entity at the
        /// position, every side counts as not solid.
        /// </summary>
        public override bool SideIsSolid(IBlockAccessor blockAccessor, BlockPos pos, int faceIndex)
        {
            return blockAccessor.GetBlockEntity(pos) is AutoRoofEntity be && be.SideIsSolid(faceIndex);
        }

        private void LoadRoofs()
        {
            // A block without a "Roofs" attribute gets an empty dictionary, so every RoofVariant
            // lookup then returns "None".
            AutoRoofVariants = Attributes["Roofs"].AsObject<Dictionary<string, AutoRoofVariant>>(new ());
        }
        
        private void LoadFrames()
        {
            Frames = Attributes["Frames"].AsObject<Dictionary<string, AutoRoofFrame>>(new ());
        }

        /// <summary>
        /// Places a roof frame on the face the player clicked, checking claims and placement at the
        /// neighbouring position. Orientation comes from the item's stored orientation or from
        /// where the player is looking. Returns true only when a block was set.
        /// </summary>
        public bool CreateFrame(IWorldAccessor world, BlockSelection blockSel, IPlayer player, ItemStack itemStack)
        {
            // pos is a copy of the target cell next to the clicked face. The selection itself is
            // then moved to that cell so CanPlaceBlock checks the cell that will receive the
            // block.
            BlockPos pos = blockSel.Position.AddCopy(blockSel.Face);
            blockSel.Position.Add(blockSel.Face, 1);
            if (!world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak))
            {
                return false;
            }
            string failureCode = "";
            if (CanPlaceBlock(world, player, blockSel, ref failureCode))
            {
                if (itemStack.Item == null)
                {
                    return false;
                }
                // The tool-mode page is stored as an int attribute. Both advanced pages need a
                // non-zero slope, so slope 0 on those pages stops placement before any block is
                // set.
                ToolModePage page = (ToolModePage)itemStack.Attributes.GetAsInt("vsroofing.page");
                if (page == ToolModePage.AdvancedFull || page == ToolModePage.AdvancedSlopes)
                {
                    if (itemStack.Attributes.GetInt("vsroofing.slope") == 0)
                    {
                        failureCode = "invalidtoolmode";
                        return false;
                    }
                }
                // Moves the selection back to the clicked block before the orientation is
                // suggested, so SuggestedHVOrientation works from the original hit and face.
                blockSel.Position.Add(blockSel.Face.Opposite, 1);
                string orientation;
                if (itemStack.Attributes.HasAttribute("vsroofing.orientation"))
                {
                    // The stored value indexes BlockFacing.ALLFACES, so it must lie between 0 and
                    // 5.
                    int index = itemStack.Attributes.GetInt("vsroofing.orientation");
                    orientation = BlockFacing.ALLFACES[index].Code;
                }
                else
                {
                    orientation = SuggestedHVOrientation(player, blockSel)[0].Code;
                }
                // CodeWithParts swaps the last code part for the facing code, which gives the
                // block variant for that orientation.
                var block = world.BlockAccessor.GetBlock(CodeWithParts(orientation));
                // Passing the item stack lets OnBlockPlaced see its attributes, for example a
                // pick-block copy.
                world.BlockAccessor.SetBlock(block.Id, pos, itemStack);
                world.PlaySoundAt(Sounds.Place, pos, -0.5);
                return true;
            }
            return false;
        }
        public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null)
        {
        }
        public override bool ShouldReceiveServerGameTicks(IWorldAccessor world, BlockPos pos, Random offThreadRandom, out object extra)
        {
            extra = null;
            return false;
        }
        /// <summary>
        /// Returns the block with id 0 instead of a snow-covered block variant; snow depth is
        /// stored on the roof entity by PerformSnowLevelUpdate.
        /// </summary>
        public override Block GetSnowCoveredVariant(BlockPos pos, float snowLevel)
        {
            return api.World.BlockAccessor.GetBlock(0);
        }

        public override bool AllowSnowCoverage(IWorldAccessor world, BlockPos blockPos)
        {
            return true;
        }

        public override void PerformSnowLevelUpdate(IBulkBlockAccessor ba, BlockPos pos, Block newBlock, float snowLevel)
        {
            // The snow level is truncated to an int, so 1.7 becomes 1. The entity is only marked
            // dirty when that int changes, which avoids resyncing on every fractional update.
            AutoRoofEntity be = ba.GetBlockEntity<AutoRoofEntity>(pos);
            if (be is not null)
            {
                int value = (int)snowLevel;
                if (value != be.SnowCovered)
                {
                    be.SnowCovered = value;
                    be.MarkDirty(true);
                }
            }
            // Repeats the same level on the block below when it is also a roof, and so on down the
            // column until a non-roof block is reached, so every stacked roof block gets the same
            // snow level.
            if (ba.GetBlockEntity<AutoRoofEntity>(pos.AddCopy(BlockFacing.DOWN)) is not null)
            {
                PerformSnowLevelUpdate(ba, pos.AddCopy(BlockFacing.DOWN), newBlock, snowLevel);
            }
        }

        /// <summary>
        /// Client only: the api is cast to the client API to read shape assets and build the
        /// texture source. Returns a cached mesh array per frame, beam type, beam item and snow
        /// level, creating and tesselating it on first request.
        /// </summary>
        public MeshData[] GetOrCreateBeamMesh(ITesselatorAPI tesselator, string frameType, string beamType, Item item, int snowCovered)
        {
            // A frame that has no shapes for the requested beam type falls back to its "primary"
            // beams. The cache key then uses "primary", so both requests share one entry.
            if (!Frames[frameType].Shapes.ContainsKey(beamType))
            {
                beamType = "primary";
            }
            // Example: frame "stick", beam "primary", item id 1234 and snow level 2 give the key
            // "stick-primary-1234-2". With snow level 0 the suffix is left out, giving
            // "stick-primary-1234".
            string type = frameType + "-" + beamType + "-" + item.Id;
            if (snowCovered > 0)
            {
                type += $"-{snowCovered}";
            }
            if (!BeamMeshData.TryGetValue(type, out var data))
            {
                // The array is stored in the cache before it is filled. Slots past the frame's
                // shape count stay null.
                BeamMeshData[type] = data = new MeshData[4];
                var beamShapes = Frames[frameType].Shapes[beamType];
                for (int i = 0; i < beamShapes.Length; ++i)
                {
                    string path = beamShapes[i].Base;
                    Shape shape = (api as ICoreClientAPI).Assets.TryGet(path)?.ToObject<Shape>();
                    // The texture source combines the beam item, the frame definition and the snow
                    // level, which is why all three are part of the cache key.
                    tesselator.TesselateShape(frameType, shape, out var meshData, new FrameTextureSource((api as ICoreClientAPI), item, Frames[frameType], snowCovered));
                    data[i] = meshData;
                }
            }

            return data;
        }
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            // Checks run in a fixed order: a wrench always wins, then Ctrl with a held block adds
            // fill, then Shift passes the held collectible on. With no held item, or no entity at
            // the position, the result is false.
            var collectible = byPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible;
            if (collectible is not null)
            {
                if (collectible.Tool == EnumTool.Wrench)
                {
                    return world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockSel.Position)?.OnWrenchInteraction(byPlayer) ?? false;
                }
                if (byPlayer is not null && byPlayer.Entity.Controls.CtrlKey && collectible.ItemClass == EnumItemClass.Block)
                {
                    return world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockSel.Position)?.OnAddFillInteraction(byPlayer, collectible as Block) ?? false;
                }
                if (byPlayer is not null && byPlayer.Entity.Controls.ShiftKey)
                {
                    return world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(blockSel.Position)?.OnCollectibleInteraction(byPlayer, collectible) ?? false;
                }
            }
            return false;
        }

        /// <summary>
        /// The info text depends on the entity's roof type and, for standard and eave pieces, on
        /// its side-eave variant. Ridges have no side variants, and any other roof type gives an
        /// empty string.
        /// </summary>
        public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
        {
            AutoRoofEntity be = world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            if (be is not null)
            {
                string str = "";
                switch (be.RoofType)
                {
                    case AutoRoofType.Standard:
                        if (be.SideEaveVariant == EaveVariant.Left)
                        {
                            // The null-coalescing guards keep the result non-null.
                            str = Lang.Get("vsroofing:place-frame-standard-left") ?? "";
                        }
                        else if (be.SideEaveVariant == EaveVariant.Right)
                        {
                            str = Lang.Get("vsroofing:place-frame-standard-right") ?? "";
                        }
                        else
                        {
                            str = Lang.Get("vsroofing:place-frame-standard") ?? "";
                        }
                        break;
                    case AutoRoofType.Eave:
                        if (be.SideEaveVariant == EaveVariant.Left)
                        {
                            str = Lang.Get("vsroofing:place-frame-eave-left") ?? "";
                        }
                        else if (be.SideEaveVariant == EaveVariant.Right)
                        {
                            str = Lang.Get("vsroofing:place-frame-eave-right") ?? "";
                        }
                        else
                        {
                            str = Lang.Get("vsroofing:place-frame-eave") ?? "";
                        }
                        break;
                    case AutoRoofType.Ridge:
                        str = Lang.Get("vsroofing:place-frame-ridge") ?? "";
                        break;
                }
                return str;
            }
            return "";
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            WorldInteraction[] interactions = base.GetPlacedBlockInteractionHelp(world, selection, forPlayer);
            Block block = forPlayer.InventoryManager.ActiveHotbarSlot?.Itemstack?.Block;
            AutoRoofEntity be = world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(selection.Position);

            // With no fill yet, the Ctrl hint for adding fill shows only while a block is held.
            // Once fill exists, the wrench rotate hint and the Ctrl material hint show whatever
            // the player holds.
            if (be is not null && be.VoxelCuboids.Count == 0 && block != null)
            {
                interactions = interactions.Append(new WorldInteraction()
                {
                    ActionLangCode = "vsroofing:add-fill",
                    MouseButton = EnumMouseButton.Right,
                    HotKeyCode = "ctrl"
                });
            }
            else if (be is not null && be.VoxelCuboids.Count > 0)
            {
                interactions = interactions.Append(new []
                {
                    new WorldInteraction()
                    {
                        ActionLangCode = "vsroofing:rotate-textures",
                        Itemstacks = world.SearchItems(new AssetLocation("game:wrench-*")).Select(item => new ItemStack(item, 1)).ToArray(),
                        MouseButton = EnumMouseButton.Right,
                    },
                    new WorldInteraction()
                    {
                        ActionLangCode = "vsroofing:add-material",
                        MouseButton = EnumMouseButton.Right,
                        HotKeyCode = "ctrl"
                    }
                });
            }
            return interactions;
        }

        public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            AutoRoofEntity be = blockAccessor.GetBlockEntity<AutoRoofEntity>(pos);
            if (be is not null)
            {
                return be.GetSelectionBoxes(blockAccessor, pos);
            }
            return base.GetSelectionBoxes(blockAccessor, pos);
        }

        public override Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if ((blockAccessor.GetBlockEntity(pos) is AutoRoofEntity be))
            {
                return be.GetCollisionBoxesAutoRoof(blockAccessor, pos);
            }
            return base.GetCollisionBoxes(blockAccessor, pos);
        }

        public override Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
        {
            if ((blockAccessor.GetBlockEntity(pos) is AutoRoofEntity be))
            {
                // Particles collide with the same boxes the entity builds for physical collision.
                return be.GetCollisionBoxesAutoRoof(blockAccessor, pos);
            }
            return base.GetParticleCollisionBoxes(blockAccessor, pos);
        }

        public override bool DoParticalSelection(IWorldAccessor world, BlockPos pos)
        {
            return true;
        }

        /// <summary>
        /// Shows a light, translucent outline only while the config option is on and the entity is
        /// in building mode with no roof materials yet. Otherwise it uses the standard dark
        /// outline.
        /// </summary>
        public Vec4f GetSelectionColorRoof(ICoreClientAPI capi, BlockPos pos)
        {
            AutoRoofEntity be = api.World.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
            if (VSRoofingModSystem.Config.SimpleSelectionBoxesWhileBuilding && be is not null && be.Materials.Count == 0 && be.BuildingMode)
            {
                return new Vec4f(1f, 1f, 1f, 0.6f);
            }
            return new Vec4f(0f, 0f, 0f, 0.5f);
        }

        /// <summary>
        /// Uses the roof colouring unless the player holds a chisel or detailing mode is forced on.
        /// In that case the outline contrasts with the first fill block.
        /// </summary>
        public override Vec4f GetSelectionColor(ICoreClientAPI capi, BlockPos pos)
        {
            if (!(capi.World.Player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Item is ItemChisel) && !BlockEntityChisel.ForceDetailingMode)
            {
                return GetSelectionColorRoof(capi, pos);
            }
            AutoRoofEntity be = api.World.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
            if (be?.BlockIds == null || be.BlockIds.Length == 0)
            {
                return new Vec4f(0f, 0f, 0f, 0.6f);
            }
            // Averages the low three bytes of the packed colour. Example: channels 30, 60 and 90
            // average to 60, which is below 102, so the outline becomes white to stand out against
            // dark fill. Lighter fill keeps the dark outline.
            int color = api.World.GetBlock(be.BlockIds[0]).GetColor(capi, pos);
            if (((color & 255) + ((color >> 8) & 255) + ((color >> 16) & 255)) / 3f < 102)
            {
                return new Vec4f(1f, 1f, 1f, 0.6f);
            }
            return new Vec4f(0f, 0f, 0f, 0.5f);
        }

        public override int GetRetention(BlockPos pos, BlockFacing facing, EnumRetentionType type)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is AutoRoofEntity be)
            {
                return be.GetRetention(facing, type);
            }
            return base.GetRetention(pos, facing, type);
        }

        public override int GetLightAbsorption(IBlockAccessor blockAccessor, BlockPos pos)
        {
            return GetLightAbsorption(blockAccessor.GetChunkAtBlockPos(pos), pos);
        }

        /// <summary>
        /// A chunk that is missing or has no roof entity at the position gives 99.
        /// </summary>
        public override int GetLightAbsorption(IWorldChunk chunk, BlockPos pos)
        {
            return (chunk?.GetLocalBlockEntityAtBlockPos(pos) as AutoRoofEntity)?.LightAbsorption ?? 99;
        }

        public override EnumBlockMaterial GetBlockMaterial(IBlockAccessor blockAccessor, BlockPos pos, ItemStack stack = null)
        {
            // During world generation the base material is returned without any block entity
            // lookup.
            if (blockAccessor is IWorldGenBlockAccessor)
            {
                return base.GetBlockMaterial(blockAccessor, pos, stack);
            }
            if (pos != null)
            {
                return (blockAccessor.GetBlockEntity(pos) as AutoRoofEntity)?.GetBlockMaterial() ?? base.GetBlockMaterial(blockAccessor, pos, stack);
            }
            // With no position to look up, the material is reported as Wood.
            return EnumBlockMaterial.Wood;
        }

        public virtual bool IsSoilNonSoilMix(IBlockAccessor blockAccessor, BlockPos pos)
        {
            return IsSoilNonSoilMix(GetBlockEntity<AutoRoofEntity>(pos));
        }

        /// <summary>
        /// Sand and gravel count as soil here. Example: soil plus stone fill gives true, sand plus
        /// gravel gives false, and a single material gives false. Null BlockIds gives false.
        /// </summary>
        public virtual bool IsSoilNonSoilMix(AutoRoofEntity be)
        {
            if (be?.BlockIds == null)
            {
                return false;
            }
            bool hasSoil = false;
            bool hasNonSoil = false;
            for (int i = 0; i < be.BlockIds.Length; i++)
            {
                Block block = api.World.Blocks[be.BlockIds[i]];
                hasSoil |= block.BlockMaterial == EnumBlockMaterial.Soil || block.BlockMaterial == EnumBlockMaterial.Sand || block.BlockMaterial == EnumBlockMaterial.Gravel;
                hasNonSoil |= block.BlockMaterial != EnumBlockMaterial.Soil && block.BlockMaterial != EnumBlockMaterial.Sand && block.BlockMaterial != EnumBlockMaterial.Gravel;
            }
            return hasSoil && hasNonSoil;
        }

        public override bool DoEmitSideAo(IGeometryTester caller, BlockFacing facing)
        {
            // The roof entity is looked up on the opposite side of the face being tested, and that
            // entity decides whether the face emits ambient occlusion.
            return (caller.GetCurrentBlockEntityOnSide(facing.Opposite) as AutoRoofEntity)?.DoEmitSideAo(facing.Index) ?? base.DoEmitSideAo(caller, facing);
        }

        public override bool DoEmitSideAoByFlag(IGeometryTester caller, Vec3iAndFacingFlags vec, int flags)
        {
            return (caller.GetCurrentBlockEntityOnSide(vec) as AutoRoofEntity)?.DoEmitSideAoByFlag(flags) ?? base.DoEmitSideAoByFlag(caller, vec, flags);
        }

        public override AssetLocation GetRotatedBlockCode(int angle)
        {
            // Rotates the facing in the last code part by whole quarter turns. Example: horizontal
            // angle index 1 with an angle of 180 gives Mod(1 - 2, 4) = 3. Mod keeps negative
            // results within 0 to 3.
            int rotatedIndex = GameMath.Mod(BlockFacing.FromCode(LastCodePart()).HorizontalAngleIndex - angle / 90, 4);
            BlockFacing nowFacing = BlockFacing.HORIZONTALS_ANGLEORDER[rotatedIndex];
            return CodeWithParts(nowFacing.Code);
        }

        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            AutoRoofEntity be = world.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
            if (be is null || be.Frame is null)
            {
                return Lang.Get("vsroofing:roof");
            }
            // Builds names like "<frame> frame - <variant> roof". The roof part is added only when
            // materials are present, and a bare entity without a frame is just called "roof".
            string name = Lang.Get(Frames[FrameVariant(be.Frame)].DisplayName) + " " + Lang.Get("vsroofing:frame");
            if (be.Materials.Count > 0)
            {
                name = name + " - " + Lang.Get(AutoRoofVariants[RoofVariant(be.Materials)].DisplayName) + " " + Lang.Get("vsroofing:roof");
            }
            return name;
        }

        public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
        {
            AutoRoofEntity be = world.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
            if (be is null)
            {
                return null;
            }
            // Serialises the entity into the stack's attributes and tags it as a pick-block copy.
            // The position keys are removed so the stack does not carry a location; OnBlockPlaced
            // writes the new one.
            TreeAttribute tree = new TreeAttribute();
            be.ToTreeAttributes(tree);
            tree.SetBool("PickBlock", true);
            tree.RemoveAttribute("posx");
            tree.RemoveAttribute("posy");
            tree.RemoveAttribute("posz");
            return new ItemStack(Id, EnumItemClass.Block, 1, tree, world);
        }

        public override bool CanAttachBlockAt(IBlockAccessor world, Block block, BlockPos pos, BlockFacing blockFace, Cuboidi attachmentArea = null)
        {
            if (world.GetBlockEntity(pos) is AutoRoofEntity be)
            {
                return be.CanAttachBlockAt(blockFace, attachmentArea);
            }
            return base.CanAttachBlockAt(world, block, pos, blockFace, null);
        }

        public override void OnBlockPlaced(IWorldAccessor world, BlockPos blockPos, ItemStack byItemStack)
        {
            base.OnBlockPlaced(world, blockPos, byItemStack);
            if (world.BlockAccessor.GetBlockEntity(blockPos) is AutoRoofEntity be && byItemStack is not null)
            {
                // The attributes are cloned so writing position keys does not change the player's
                // stack.
                ITreeAttribute tree = byItemStack.Attributes.Clone();
                if (tree.HasAttribute("PickBlock"))
                {
                    tree.SetInt("posx", blockPos.X);
                    // InternalY is used for the Y key, while X and Z are written directly.
                    tree.SetInt("posy", blockPos.InternalY);
                    tree.SetInt("posz", blockPos.Z);
                    be.FromTreeAttributes(tree, world);
                    // After loading the copied state, the entity is reconfigured so its shape fits
                    // the new neighbours.
                    be.ReconfigureEntity(true, true);
                }
            }
        }

        public override float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
        {
            return base.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
        }

        public override BlockSounds GetSounds(IBlockAccessor blockAccessor, BlockSelection blockSel, ItemStack stack = null)
        {
            return (blockAccessor.GetBlockEntity(blockSel.Position) as AutoRoofEntity)?.GetRoofSounds() ?? base.GetSounds(blockAccessor, blockSel, stack);
        }

        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            // Each break removes only one layer: with Ctrl held the fill goes first, then any
            // snow, then the newest material layer. The block itself is only broken when none of
            // these applied.
            if (byPlayer is not null && byPlayer.Entity.Controls.CtrlKey && TryToRemoveRoofFillFirst(world, pos, byPlayer))
            {
                return;
            }
            if (TryRemoveSnowFirst(world, pos, byPlayer))
            {
                return;
            }
            if (TryToRemoveRoofMaterialFirst(world, pos, byPlayer))
            {
                return;
            }
            base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }

        /// <summary>
        /// Drops are only produced when the entity has a frame: the frame item in the frame's
        /// configured quantity, any offhand stack, every material layer if the variant returns
        /// materials, and one pick-block stack per fill block.
        /// </summary>
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            List<ItemStack> drops = new List<ItemStack>();
            AutoRoofEntity be = GetBlockEntity<AutoRoofEntity>(pos);
            if (be is not null && be.Frame is not null)
            {
                AutoRoofFrame frame = Frames[FrameVariant(be.Frame)];
                drops.Add(new ItemStack(be.Frame, frame.Material.Quantity));
                if (be.Offhand is not null)
                {
                    drops.Add(be.Offhand);
                }
                if (be.Materials.Count > 0 && AutoRoofVariants[RoofVariant(be.Materials)].ReturnMaterials)
                {
                    foreach (AutoRoofMaterialCollection material in be.Materials)
                    {
                        drops.Add(material.Primary);
                        foreach (ItemStack additional in material.Additional)
                        {
                            drops.Add(additional);
                        }
                    }
                }
                if (be.VoxelCuboids.Count > 0 && be.BlockIds != null)
                {
                    foreach (int blockId in be.BlockIds)
                    {
                        Block fillBlock = world.BlockAccessor.GetBlock(blockId);
                        if (fillBlock is not null)
                        {
                            drops.Add(fillBlock.OnPickBlock(world, pos));
                        }
                    }
                }
            }
            return drops.ToArray();
        }

        /// <summary>
        /// Removes only the most recently added material layer. Items are returned only on the
        /// server, for a survival player, when the variant allows it. Returns false when there is
        /// no entity or no material.
        /// </summary>
        public bool TryToRemoveRoofMaterialFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            AutoRoofEntity be = GetBlockEntity<AutoRoofEntity>(pos);
            if (be is null)
            {
                return false;
            }
            if (be.Materials.Count == 0)
            {
                return false;
            }
            string variantName = RoofVariant(be.Materials);
            AutoRoofVariant variant = AutoRoofVariants[variantName];
            AutoRoofMaterialCollection last = be.Materials.Last();
            if (world.Side == EnumAppSide.Server && byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival && variant.ReturnMaterials)
            {
                world.SpawnItemEntity(last.Primary, pos.ToVec3d());
                if (last.Additional != null)
                {
                    foreach (ItemStack additional in last.Additional)
                    {
                        world.SpawnItemEntity(additional, pos.ToVec3d());
                    }
                }
            }
            world.PlaySoundAt(variant.Sounds?.GetBreakSound(byPlayer), pos, 0, byPlayer);
            SpawnBrokenParticles(pos, byPlayer);
            be.RemoveMaterial();
            // Collision boxes are rebuilt on both sides. Meshes, selection boxes and light
            // absorption depend on client rendering state, so they are rebuilt only on the client.
            be.GenerateCollisionBoxes();
            if (api.Side == EnumAppSide.Client)
            {
                be.GenerateClientSide();
                be.GenerateSelectionBoxes();
                be.UpdateLightAbsorption();
            }
            // Marks the entity dirty so the removal is synced to clients.
            be.MarkDirty(true, byPlayer);
            return true;
        }

        public bool TryRemoveSnowFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            AutoRoofEntity be = GetBlockEntity<AutoRoofEntity>(pos);
            if (be is null)
            {
                return false;
            }
            // All snow is cleared in one break, however deep it is.
            if (be.SnowCovered > 0)
            {
                SpawnSnowParticles(world, pos, byPlayer);
                be.SnowCovered = 0;
                be.MarkDirty(true, byPlayer);
                return true;
            }
            return false;
        }

        private void SpawnSnowParticles(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            BlockBrokenParticleProps props = new BlockBrokenParticleProps()
            {
                blockdamage = new BlockDamage() { Facing = BlockFacing.UP }
            };
            props.Init(world.Api);
            // Particles take their texture from the game's snow block, so the debris looks like
            // snow, not roof material.
            props.blockdamage.Block = world.BlockAccessor.GetBlock(new AssetLocation("game:snowblock"));
            props.blockdamage.Position = pos;
            props.boyant = props.blockdamage.Block.MaterialDensity < 1000;
            world.SpawnParticles(props, byPlayer);
        }

        public void SpawnBrokenParticles(BlockPos pos, IPlayer plr = null)
        {
            AutoRoofBlockBrokenParticleProps props = new AutoRoofBlockBrokenParticleProps()
            {
                rgbaColor = api.Side == EnumAppSide.Client ? GetRandomColor(api as ICoreClientAPI, pos, BlockFacing.UP) : 0,
                blockdamage = new BlockDamage() { Facing = BlockFacing.UP }
            };
            props.Init(api);
            props.blockdamage.Block = this;
            props.blockdamage.Position = pos;
            props.boyant = MaterialDensity < 1000;
            api.World.SpawnParticles(props, plr);
            // Creative players get a second identical burst of particles.
            if (plr is not null && plr.WorldData?.CurrentGameMode == EnumGameMode.Creative)
            {
                api.World.SpawnParticles(props, plr);
            }
        }

        /// <summary>
        /// Only called from OnBlockBroken with a non-null player, which byPlayer.WorldData relies
        /// on. Removes all chiselled fill at once and drops one pick-block stack per fill block for
        /// survival players on the server.
        /// </summary>
        public bool TryToRemoveRoofFillFirst(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            AutoRoofEntity be = GetBlockEntity<AutoRoofEntity>(pos);
            if (be is null)
            {
                return false;
            }
            if (be.VoxelCuboids.Count == 0)
            {
                return false;
            }
            if (be.BlockIds == null)
            {
                return false;
            }
            if (be.BlockIds.Length == 0)
            {
                return false;
            }
            // Particles use only the first fill block, even when the fill holds several.
            Block fillBlock = world.BlockAccessor.GetBlock(be.BlockIds[0]);
            if (fillBlock is not null)
            {
                SpawnFillParticles(pos, fillBlock, byPlayer);
            }
            if (world.Side == EnumAppSide.Server && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
            {
                foreach (int blockId in be.BlockIds)
                {
                    Block block = world.BlockAccessor.GetBlock(blockId);
                    if (block is not null)
                    {
                        ItemStack stack = block.OnPickBlock(world, pos);
                        world.SpawnItemEntity(stack, pos.ToVec3d());
                    }
                }
            }
            be.RemoveChisel();
            return true;
        }

        public void SpawnFillParticles(BlockPos pos, Block block, IPlayer plr = null)
        {
            AutoRoofBlockBrokenParticleProps props = new AutoRoofBlockBrokenParticleProps()
            {
                rgbaColor = api.Side == EnumAppSide.Client ? block.GetRandomColor(api as ICoreClientAPI, pos, BlockFacing.UP) : 0,
                blockdamage = new BlockDamage() { Facing = BlockFacing.UP }
            };
            props.Init(api);
            props.blockdamage.Block = block;
            props.blockdamage.Position = pos;
            props.boyant = MaterialDensity < 1000;
            api.World.SpawnParticles(props, plr);
            if (plr is not null && plr.WorldData?.CurrentGameMode == EnumGameMode.Creative)
            {
                api.World.SpawnParticles(props, plr);
            }
        }

        public override void GetDecal(IWorldAccessor world, BlockPos pos, ITexPositionSource decalTexSource, ref MeshData decalModelData, ref MeshData blockModelData)
        {
            // Both the block model and the breaking decal are built from the entity's own mesh, so
            // the decal follows the roof shape instead of a full cube.
            if (world.BlockAccessor.GetBlockEntity(pos) is AutoRoofEntity be)
            {
                blockModelData = be.GenMesh();
                decalModelData = be.CreateDecalMesh(decalTexSource);
                return;
            }
            base.GetDecal(world, pos, decalTexSource, ref decalModelData, ref blockModelData);
        }

        public override int GetColorWithoutTint(ICoreClientAPI capi, BlockPos pos)
        {
            AutoRoofEntity be = capi.World.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
            ITexPositionSource texSource = be?.GenerateBlockTextureSource();
            if (be is not null && texSource is not null)
            {
                // Snow-covered roofs report the colour of their "snow-1" texture instead of the
                // roof "color" texture.
                string textureKey = be.SnowCovered > 0 ? "snow-1" : "color";
                return capi.BlockTextureAtlas.GetAverageColor(texSource[textureKey].atlasTextureId);
            }
            return base.GetColorWithoutTint(capi, pos);
        }

        public override int GetRandomColor(ICoreClientAPI capi, BlockPos pos, BlockFacing facing, int rndIndex = -1)
        {
            AutoRoofEntity be = capi.World.BlockAccessor.GetBlockEntity(pos) as AutoRoofEntity;
            ITexPositionSource texSource = be?.GenerateBlockTextureSource();
            if (be is not null)
            {
                // A frame that has fill but no roof materials takes its colour from the first fill
                // block.
                if (be.Materials.Count == 0 && be.VoxelCuboids.Count > 0 && be.BlockIds.Length != 0)
                {
                    return capi.World.BlockAccessor.GetBlock(be.BlockIds[0]).GetRandomColor(capi, pos, facing, rndIndex);
                }
                if (texSource is not null)
                {
                    string textureKey = be.SnowCovered > 0 ? "snow-1" : "color";
                    int color = capi.BlockTextureAtlas.GetRandomColor(texSource[textureKey], rndIndex);
                    string variant = RoofVariant(be.Materials);
                    // Sod variants are tinted with the seasonal grass colour map, using the
                    // rainfall and temperature at the position.
                    if (variant == "sod" || variant == "sod-bare")
                    {
                        ColorMapData? colorMap = capi.World.GetColorMapData(this, pos.X, pos.Y, pos.Z);
                        if (colorMap.HasValue)
                        {
                            ColorMapData mapData = colorMap.Value;
                            color = capi.World.ApplyColorMapOnRgba("climatePlantTint", "seasonalGrass", color, (int)mapData.Rainfall, (int)mapData.Temperature, true);
                        }
                    }
                    return color;
                }
            }
            return base.GetRandomColor(capi, pos, facing, rndIndex);
        }

        /// <summary>
        /// Returns the name of the first frame whose material code patterns wildcard-match the
        /// collectible's code, in dictionary order. Unmatched collectibles fall back to "stick".
        /// </summary>
        public static string FrameVariant(CollectibleObject collectible)
        {
            foreach (var (name, frame) in Frames)
            {
                foreach (AssetLocation code in frame.Material.Code)
                {
                    if (WildcardUtil.Match(code, collectible.Code))
                    {
                        return name;
                    }
                }
            }
            return "stick";
        }

        /// <summary>
        /// Rotation in degrees for a side: east 0, north 90, west 180, south 270. Any other string
        /// gives 0.
        /// </summary>
        public static float GetBaseRotation(string side)
        {
            switch (side)
            {
                case "east":
                    return 0f;
                case "west":
                    return 180f;
                case "north":
                    return 90f;
                case "south":
                    return 270f;
            }
            return 0f;
        }

        /// <summary>
        /// Gives a tiny offset along Z for east and along X for north. Every other side returns
        /// null, so callers must handle that.
        /// </summary>
        public static Vec3f GetShapeTranslation(string side)
        {
            float offset = 0.000468f;
            Vec3f translation = null;
            switch (side)
            {
                case "east":
                    translation = new Vec3f(0f, 0f, offset);
                    break;
                case "north":
                    translation = new Vec3f(offset, 0f, 0f);
                    break;
            }
            return translation;
        }

        /// <summary>
        /// Returns the first variant, in dictionary order, whose definition matches the material
        /// layers, or "None" when none matches.
        /// </summary>
        public static string RoofVariant(List<AutoRoofMaterialCollection> materials)
        {
            foreach (var (name, variant) in AutoRoofVariants)
            {
                if (variant.MatchesMaterialsCollection(materials))
                {
                    return name;
                }
            }
            return "None";
        }

        public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
        {
            base.OnBlockRemoved(world, pos);
            // The six direct neighbours are reconfigured first so they reshape without this block.
            for (int i = 0; i < 6; i++)
            {
                BlockPos neighbour = pos.AddCopy(BlockFacing.ALLFACES[i]);
                world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(neighbour)?.ReconfigureEntity(false, true);
            }
            // The first four ALLFACES entries are the horizontal faces. Roofs one block up or down
            // from each of those neighbours are reconfigured too, since sloped pieces link
            // diagonally.
            for (int i = 0; i < 4; i++)
            {
                BlockPos above = pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.UP);
                BlockPos below = pos.AddCopy(BlockFacing.ALLFACES[i]).AddCopy(BlockFacing.DOWN);
                world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(above)?.ReconfigureEntity(false, true);
                world.BlockAccessor.GetBlockEntity<AutoRoofEntity>(below)?.ReconfigureEntity(false, true);
            }
        }

        /// <summary>
        /// Any copper metal sheet stack becomes a copper metal plate stack of the same size. Other
        /// stacks, or a copper plate item that cannot be found, return the input stack unchanged.
        /// </summary>
        public static ItemStack ResolveMaterials(IWorldAccessor worldAccessForResolve, ItemStack stack)
        {
            if (WildcardUtil.Match(new AssetLocation("game:metalsheet-copper-*"), stack.Collectible.Code))
            {
                Item item = worldAccessForResolve.GetItem(new AssetLocation("game:metalplate-copper"));
                if (item is not null)
                {
                    return new ItemStack(item, stack.StackSize);
                }
            }
            return stack;
        }

        /// <summary>
        /// An FNV-1a style fold over each layer's primary stack hash code, using the standard
        /// 64-bit offset basis and prime. Only primary stacks count, so layers differing only in
        /// additional stacks hash the same, while a different layer order gives a different hash.
        /// An empty list returns the offset basis.
        /// </summary>
        public static long MaterialHash64(List<AutoRoofMaterialCollection> materials)
        {
            ulong hash = 1469598103934665603UL;
            for (int i = 0; i < materials.Count; i++)
            {
                hash ^= (uint)materials[i].Primary.GetHashCode();
                hash *= 1099511628211UL;
            }
            // The unsigned hash is reinterpreted as signed, so the result may be negative.
            return (long)hash;
        }
    }
}
