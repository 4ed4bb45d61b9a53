/*
 * Mod entry point. Start records the mod id and registers the block-source behavior class on both
 * sides. Each side then creates its resizable-chisel system and applies the Harmony patches. Once
 * assets are final, blocks that BlockSource selects get an extra behavior instance, but only when
 * the world's chisel mode allows chiselling. Every mod-specific key comes from CreateKey, which
 * reads ModID, so keys built before Start runs would lack the mod id prefix.
 */
using HarmonyLib;
using BetterChisel.Behavior;
using BetterChisel.Patch;
using BetterChisel.System;
using BetterChisel.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace BetterChisel
{
    public class BetterChiselSystem : ModSystem
    {
        /// <summary>
        /// Assigned in Start and used as the Harmony id, the network channel name and the prefix of
        /// every key.
        /// </summary>
        public static string ModID { get; private set; }

        /// <summary>
        /// Assigned only in StartClientSide, so it is null until the client side has started.
        /// </summary>
        public static ResizableChiselSystemClient ResizableSystemClient { get; private set; }

        private Harmony harmony;

        public override void Start(ICoreAPI api)
        {
            // Must come first, because CreateKey, and so every attribute and lang key, depends on
            // it.
            ModID = Mod.Info.ModID;
            // Registered under "<modid>:BlockSource".
            api.RegisterBlockBehaviorClass(CreateKey("BlockSource"), typeof(BlockBehaviorBlockSource));
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            ResizableSystemClient = new ResizableChiselSystemClient(api);
            harmony = new Harmony(ModID);
            // In single-player both sides start in one process; the patches are applied once.
            if (!Harmony.HasAnyPatches(ModID)) harmony.PatchAll();
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            _ = new ResizableChiselSystemServer(api);
            harmony = new Harmony(ModID);
            // In single-player both sides start in one process; the patches are applied once.
            if (!Harmony.HasAnyPatches(ModID)) harmony.PatchAll();
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            if (ChiselHelper.CanChisel(api.World, out var chiselMode))
            {
                foreach (var block in api.World.Blocks)
                {
                    if (BlockSource.ShouldTrack(block, chiselMode))
                    {
                        // The appended array is assigned back to BlockBehaviors, so each tracked
                        // block gets its own new instance holding that block.
                        block.BlockBehaviors = block.BlockBehaviors.Append(new BlockBehaviorBlockSource(block));
                    }
                }
            }
        }

        public override void Dispose()
        {
            // Null-conditional because harmony is only created in the side-specific start methods.
            harmony?.UnpatchAll(ModID);
        }

        /// <summary>
        /// The path is prefixed with the mod id before lookup, so callers pass only the bare path.
        /// </summary>
        public static string GetLang(string path, params object[] args)
        {
            return Lang.Get(CreateKey(path), args);
        }

        /// <summary>
        /// Returns the same key it writes to the out parameter, so a caller can keep the key and
        /// use it inline at once.
        /// </summary>
        public static string CreateKey(string path, out string key)
        {
            return key = CreateKey(path);
        }

        /// <summary>
        /// For example, "sizeX" becomes "&lt;modid&gt;:sizeX".
        /// </summary>
        public static string CreateKey(string path)
        {
            return $"{ModID}:{path}";
        }
    }
}
