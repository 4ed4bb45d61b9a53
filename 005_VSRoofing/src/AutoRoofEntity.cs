/*
 * Block entity for an auto-roofing block, built on the chisel block entity, that holds the roof's
 * shape, corner and ridge data, its frame item, offhand item and materials. When placed by an
 * item, it reads the tool-mode page, roof type, slope and eave settings from that item's
 * attributes, then calls ReconfigureEntity. When saved, it writes that state to tree attributes;
 * when loaded, it reads the state back, resolves the stored items and regenerates collision boxes
 * and light absorption, plus selection boxes on the client. A stored build number that differs
 * from the current one makes Initialize reconfigure the entity and mark it dirty. On the client,
 * the cached RoofMesh is dropped whenever the state is reloaded, and both meshes are disposed when
 * the block is removed or unloaded.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

#nullable disable

namespace VSRoofing {
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable {
        /// <summary>
        /// Written to every save by ToTreeAttributes and compared in Initialize. Raising it forces
        /// saved roofs with an older value to be reconfigured on their next load.
        /// </summary>
        private const int BUILD_NUMBER = 1;

        public AutoSlopeCornerType RoofCornerType;

        /// <summary>
        /// Eave variant per horizontal side of a ridge roof. OnBlockPlaced creates it with four
        /// entries, and it is only saved and loaded when RoofType is Ridge.
        /// </summary>
        public EaveVariant[] RidgeRoofInfo;

        public EaveVariant SideEaveVariant;

        public ItemStack FrameStack;

        public ItemStack Offhand;

        protected internal MeshData RoofMesh;

        protected Cuboidf[] SelectionBoxes;

        protected Cuboidf[] CollisionBoxes;

        public Dictionary<string, Beam[]> Beams;

        public ITexPositionSource BlockColorTextureSource;

        public bool Locked;

        public bool HardLocked;

        public int SnowCovered;

        public List<AutoRoofMaterialCollection> Materials;

        /// <summary>
        /// Build number read from the save. A tree without the key yields 0, which differs from
        /// BUILD_NUMBER and so triggers reconfiguration in Initialize.
        /// </summary>
        private int BuildNumber;

        public AutoRoofType RoofType { get; protected set; }

        public AutoSlopeCornerInfo? CornerInfo { get; protected set; }

        public (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)? RidgeCornerInfo { get; protected set; }

        public Item Frame => FrameStack?.Item;

        /// <summary>
        /// Client-only check that always returns false on the server. It is true when the active
        /// hotbar item's code matches the material codes of some frame in RoofBlock.Frames, and the
        /// offhand item matches that same frame's offhand codes (wildcards allowed).
        /// </summary>
        public bool BuildingMode {
            get {
                ItemStack item = (Api.World as IClientWorldAccessor)?.Player?.InventoryManager?.ActiveHotbarSlot?.Itemstack;
                ItemStack offhandItem = (Api.World as IClientWorldAccessor)?.Player?.InventoryManager?.OffhandHotbarSlot?.Itemstack;
                // Both slots must hold something, and the main hand must hold an item rather than
                // a block, before any frame is searched.
                if (Api.Side == EnumAppSide.Client && item?.Item != null && offhandItem != null) {
                    foreach ((_, AutoRoofFrame frame) in RoofBlock.Frames) {
                        foreach (AssetLocation loc in frame.Material.Code) {
                            if (WildcardUtil.Match(loc, item.Item.Code)) {
                                foreach (AssetLocation loc1 in frame.Offhand.Code) {
                                    if (offhandItem.Collectible != null && WildcardUtil.Match(loc1, offhandItem.Collectible.Code)) {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null) {
            // Only item placements carry the roof settings. Otherwise the entity keeps its
            // defaults and only the base placement runs.
            if (byItemStack?.Item != null) {
                ToolModePage page = (ToolModePage)byItemStack.Attributes.GetAsInt("vsroofing.page");
                RoofType = (AutoRoofType)byItemStack.Attributes.GetAsInt("vsroofing.roofType");
                // Reset so settings from a previous configuration don't leak into the new roof
                // before the page-specific values below are applied.
                RoofInfo = default;
                SideEaveVariant = EaveVariant.None;

                switch (page) {
                case ToolModePage.Standard:
                    // On the standard page, a ridge gets an empty per-side eave array, while every
                    // other roof type takes its single eave variant from the item.
                    if (this.RoofType == AutoRoofType.Ridge) {
                        RidgeRoofInfo = new EaveVariant[4];
                    }
                    else {
                        SideEaveVariant = (EaveVariant)byItemStack.Attributes.GetAsInt("vsroofing.eaveVariant");
                    }
                    break;
                case ToolModePage.AdvancedFull:
                    // Both advanced pages set Locked and build Info directly from the item's
                    // slope. A missing slope defaults to 3, and on this page a missing placement
                    // defaults to 1.
                    Locked = true;
                    Info = new AutoSlopeInfo {
                        Slope = byItemStack.Attributes.GetInt("vsroofing.slope", 3),
                        Placement = (AutoSlopePlacement)byItemStack.Attributes.GetInt("vsroofing.placement", 1)
                    };
                    SideEaveVariant = (EaveVariant)byItemStack.Attributes.GetAsInt("vsroofing.eaveVariant");
                    break;
                case ToolModePage.AdvancedSlopes:
                    Locked = true;
                    if (RoofType == AutoRoofType.Eave) {
                        Info = new AutoSlopeInfo {
                            Slope = byItemStack.Attributes.GetInt("vsroofing.slope", 3),
                            Placement = (AutoSlopePlacement)(byItemStack.Attributes.GetInt("vsroofing.slope", 3) == 3 ? 1 : 2)
                        };
                        SideEaveVariant = (EaveVariant)byItemStack.Attributes.GetAsInt("vsroofing.eaveVariant");
                    }
                    else if (this.RoofType == AutoRoofType.Ridge) {
                        Info = new AutoSlopeInfo {
                            Slope = byItemStack.Attributes.GetInt("vsroofing.slope", 3),
                            Placement = (AutoSlopePlacement)(byItemStack.Attributes.GetInt("vsroofing.slope", 3) == 3 ? 1 : 0)
                        };
                        RidgeRoofInfo = new EaveVariant[4];
                    }
                    break;
                }

                // Makes a new stack from the placing item alone, so the stored frame drops the
                // placing stack's attributes. Offhand comes from the stack's temporary attributes.
                FrameStack = new ItemStack(byItemStack.Item);
                Offhand = byItemStack.TempAttributes.GetItemstack("offhand");

                // Runs before base.OnBlockPlaced, so the roof is configured from the fields set
                // above before the base placement logic executes.
                ReconfigureEntity(true, true);
            }

            base.OnBlockPlaced(byItemStack);
        }

        public override void OnPlacementBySchematic(ICoreServerAPI api, IBlockAccessor blockAccessor, BlockPos pos, Dictionary<int, Dictionary<int, int>> replaceBlocks, int centerrockblockid, Block layerBlock, bool resolveImports) {
            base.OnPlacementBySchematic(api, blockAccessor, pos, replaceBlocks, centerrockblockid, layerBlock, resolveImports);

            // Schematic placement has no placing item, so the entity is reconfigured from whatever
            // state the schematic restored.
            ReconfigureEntity(true, false);
        }

        public override void OnBlockRemoved() {
            base.OnBlockRemoved();

            // Both the roof mesh and the chisel mesh are disposed. The same pair is released in
            // OnBlockUnloaded.
            RoofMesh?.Dispose();
            Mesh?.Dispose();
        }

        public override void HistoryStateRestore() {
            base.HistoryStateRestore();
        }

        public override void Initialize(ICoreAPI api) {
            base.Initialize(api);

            // Rebuilds and resyncs roofs saved with another build number. Because BUILD_NUMBER is
            // always saved, a roof loaded from its own save with the current number skips this
            // step.
            if (BuildNumber >= 0 && BuildNumber != BUILD_NUMBER) {
                ReconfigureEntity(false, true);
                MarkDirty(true);
            }

            this.UpdateLightAbsorption();
            this.GenerateCollisionBoxes();

            // Without a frame, the client gets neither textures nor selection boxes. Collision
            // boxes and light absorption are still generated above.
            if (Frame != null) {
                if (this.Api?.Side == EnumAppSide.Client) {
                    this.CollectByTypeTextures(api as ICoreClientAPI);
                    this.GenerateSelectionBoxes();
                    RoofMesh = null;
                }
            }
        }

        public override void OnBlockUnloaded() {
            base.OnBlockUnloaded();

            RoofMesh?.Dispose();
            Mesh?.Dispose();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            // Each load rebuilds state from scratch: the ridge arrays are reset to four empty
            // sides, and the corner info is cleared before the stored values are applied.
            Locked = tree.GetAsBool("Locked");
            Info = SerializerUtil.Deserialize<AutoSlopeInfo>(tree.GetBytes("Info"));

            RoofType = (AutoRoofType)tree.GetAsInt("Type");
            RidgeInfo = new AutoSlopeInfo?[4];
            RidgeConnectInfo = new (AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[] {
                (null, null),
                (null, null),
                (null, null),
                (null, null)
            };

            if (RoofType == AutoRoofType.Ridge) {
                byte[] ridgeInfo = tree.GetBytes("RidgeInfo");
                if (ridgeInfo != null) {
                    Dictionary<string, AutoSlopeInfo> ordinalInfo = SerializerUtil.Deserialize<Dictionary<string, AutoSlopeInfo>>(ridgeInfo);
                    foreach (string code in ordinalInfo.Keys) {
                        // Ridge info is stored keyed by face code and mapped back to that face's
                        // index. This matches ToTreeAttributes, which writes only the sides
                        // holding a value among the first four faces of BlockFacing.ALLFACES.
                        RidgeInfo[BlockFacing.FromCode(code).Index] = ordinalInfo[code];
                    }
                }
                byte[] connectInfo = tree.GetBytes("RidgeConnectInfo");
                if (connectInfo != null) {
                    RidgeConnectInfo = SerializerUtil.Deserialize<(AutoSlopeCornerInfo?, AutoSlopeCornerInfo?)[]>(connectInfo);
                }
                byte[] roofInfo = tree.GetBytes("RidgeRoofInfo");
                if (roofInfo != null) {
                    RidgeRoofInfo = SerializerUtil.Deserialize<EaveVariant[]>(roofInfo);
                }
            }

            RoofCornerType = (AutoSlopeCornerType)tree.GetInt("CornerType");
            CornerInfo = null;
            RidgeCornerInfo = null;
            if (RoofCornerType != AutoSlopeCornerType.None) {
                switch (RoofCornerType) {
                case AutoSlopeCornerType.Convex:
                case AutoSlopeCornerType.Concave:
                    CornerInfo = SerializerUtil.Deserialize<AutoSlopeCornerInfo>(tree.GetBytes("CornerInfo"));
                    break;
                case AutoSlopeCornerType.InnerRidge:
                    AutoSlopeCornerInfo? cwInfo = null, ccwInfo = null;
                    // An inner ridge stores its two corners under the keys "cw" and "ccw". A
                    // missing key leaves that half of RidgeCornerInfo null.
                    Dictionary<string, AutoSlopeCornerInfo> ordinalInfo = SerializerUtil.Deserialize<Dictionary<string, AutoSlopeCornerInfo>>(tree.GetBytes("CornerInfo"));
                    if (ordinalInfo.ContainsKey("cw"))
                        cwInfo = ordinalInfo["cw"];
                    if (ordinalInfo.ContainsKey("ccw"))
                        ccwInfo = ordinalInfo["ccw"];
                    RidgeCornerInfo = (cwInfo, ccwInfo);
                    break;
                }
            }

            // The frame is saved as an item id only, so it comes back as a fresh single item with
            // empty attributes. A missing id (-1) is logged, and FrameStack is left unchanged.
            int id = tree.GetAsInt("Frame", -1);
            if (id >= 0) {
                FrameStack = new ItemStack(id, EnumItemClass.Item, 1, new TreeAttribute(), worldAccessForResolve);
            } else {
                Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error("Fatal error - No Frame");
            }

            Offhand = tree.GetItemstack("Offhand");
            Offhand?.ResolveBlockOrItem(worldAccessForResolve);

            byte[] infoBytes = tree.GetBytes("RoofInfo");
            if (infoBytes != null) {
                RoofInfo = SerializerUtil.Deserialize<AutoRoofInfo>(infoBytes);
            }

            SideEaveVariant = (EaveVariant)tree.GetAsInt("SideEaveVariant");

            byte[] materialBytes = tree.GetBytes("Materials");
            if (materialBytes != null) {
                bool unresolved = false;

                // All-or-nothing: if any primary or additional stack fails to resolve or resolves
                // to a missing collectible, the whole material list is cleared rather than kept
                // partly. The inner break only stops that collection's additional stacks, but the
                // flag still causes the clear.
                Materials = SerializerUtil.Deserialize<List<AutoRoofMaterialCollection>>(materialBytes);
                foreach (AutoRoofMaterialCollection collection in Materials) {
                    if (!collection.Primary.ResolveBlockOrItem(worldAccessForResolve) || collection.Primary.Collectible.IsMissing) {
                        unresolved = true;
                        break;
                    }

                    // After resolving successfully, each stack is replaced by the result of
                    // RoofBlock.ResolveMaterials.
                    collection.Primary = RoofBlock.ResolveMaterials(worldAccessForResolve, collection.Primary);

                    if (collection.Additional != null) {
                        for (int index = 0; index < collection.Additional.Count; index++) {
                            ItemStack additionalStack = collection.Additional[index];
                            if (!additionalStack.ResolveBlockOrItem(worldAccessForResolve) || additionalStack.Collectible.IsMissing) {
                                unresolved = true;
                                break;
                            }
                            collection.Additional[index] = RoofBlock.ResolveMaterials(worldAccessForResolve, additionalStack);
                        }
                    }
                }

                if (unresolved) {
                    Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error("Failed to resolve roof material(s). Clearing roof materials.");
                    Materials.Clear();
                }
            }

            SnowCovered = tree.GetAsInt("SnowCovered");

            BuildNumber = tree.GetAsInt("BuildNumber");
            // Boxes, light absorption and the client mesh reset are only redone when the entity
            // sits on a RoofBlock with a "side" variant. Any other block is just logged.
            if (Block is RoofBlock && Block.Variant.ContainsKey("side")) {
                GenerateCollisionBoxes();
                this.UpdateLightAbsorption();
                if (Api?.Side == EnumAppSide.Client) {
                    this.GenerateSelectionBoxes();
                    RoofMesh = null;
                }
            }
            else {
                Api?.ModLoader.GetModSystem<VSRoofingModSystem>(true).Mod.Logger.Error($"From tree attributes of Roof BE with invalid block: {Block.Code}... WTF VS");
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree) {
            base.ToTreeAttributes(tree);

            tree.SetBool("Locked", Locked);
            tree.SetBytes("Info", SerializerUtil.Serialize(Info));
            // Type, and the ridge data under it, are only written for a roof type other than None.
            // A ridge writes its per-side info, its connect info and its eave variants.
            if (RoofType != AutoRoofType.None) {
                tree.SetInt("Type", (int)RoofType);
                if (RoofType == AutoRoofType.Ridge) {
                    Dictionary<string, AutoSlopeInfo> ordinalInfo = new();
                    // Only sides with a value are written, keyed by face code, so loading restores
                    // them to the same indices and leaves the other sides null.
                    for (int index = 0; index < 4; index++) {
                        if (RidgeInfo[index].HasValue)
                            ordinalInfo[BlockFacing.ALLFACES[index].Code] = RidgeInfo[index].Value;
                    }
                    tree.SetBytes("RidgeInfo", SerializerUtil.Serialize(ordinalInfo));

                    tree.SetBytes("RidgeConnectInfo", SerializerUtil.Serialize(RidgeConnectInfo));

                    tree.SetBytes("RidgeRoofInfo", SerializerUtil.Serialize(RidgeRoofInfo));
                }
            }

            // Corner data mirrors the reading code: convex and concave corners write CornerInfo
            // directly, and an inner ridge writes a dictionary with only the halves that are set.
            if (RoofCornerType != AutoSlopeCornerType.None) {
                tree.SetInt("CornerType", (int)RoofCornerType);
                switch (RoofCornerType) {
                case AutoSlopeCornerType.Convex:
                case AutoSlopeCornerType.Concave:
                    tree.SetBytes("CornerInfo", SerializerUtil.Serialize(CornerInfo));
                    break;
                case AutoSlopeCornerType.InnerRidge:
                    Dictionary<string, AutoSlopeCornerInfo> ordinalInfo = new();
                    if (RidgeCornerInfo?.Item1 != null) ordinalInfo["cw"] = RidgeCornerInfo.Value.Item1.Value;
                    if (RidgeCornerInfo?.Item2 != null) ordinalInfo["ccw"] = RidgeCornerInfo.Value.Item2.Value;
                    tree.SetBytes("CornerInfo", SerializerUtil.Serialize(ordinalInfo));
                    break;
                }
            }

            if (FrameStack != null)
                tree.SetInt("Frame", FrameStack.Id);
            if (Offhand != null)
                tree.SetItemstack("Offhand", Offhand);

            tree.SetInt("SideEaveVariant", (int)SideEaveVariant);
            tree.SetBytes("RoofInfo", SerializerUtil.Serialize(RoofInfo));
            tree.SetBytes("Materials", SerializerUtil.Serialize(Materials));
            tree.SetInt("SnowCovered", SnowCovered);
            // Always writes the current constant, not the loaded BuildNumber, so the next load of
            // this save passes the check in Initialize.
            tree.SetInt("BuildNumber", BUILD_NUMBER);
        }
    }
}
