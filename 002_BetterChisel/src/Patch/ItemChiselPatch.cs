/*
 * Replaces ItemChisel.OnLoaded so the chisel's tool-mode list includes the resizable mode
 * alongside the fixed sizes, rotate, flip and rename. Collectible behaviours are still loaded
 * first. The mode list is cached per API under one key, so it is built only once. The disabled
 * add-material item is written into the private field the original fills. Returning false means
 * the original OnLoaded never runs.
 */
using BetterChisel.System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using VSSurvivalMod.Systems.ChiselModes;

namespace BetterChisel.Patch;

[HarmonyPatch(typeof(ItemChisel))]
static class ItemChiselPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(ItemChisel.OnLoaded))]
    static bool OnLoaded(ItemChisel __instance, ICoreAPI api)
    {
        foreach (var behavior in __instance.CollectibleBehaviors)
            behavior.OnLoaded(api);
        __instance.ToolModes = ObjectCacheUtil.GetOrCreate<SkillItem[]>(api, "chiselToolModes", () => [
            CreateSkillItem("1size", "1x1x1", new OneByChiselMode()),
            CreateSkillItem("2size", "2x2x2", new TwoByChiselMode()),
            CreateSkillItem("4size", "4x4x4", new FourByChiselMode()),
            CreateSkillItem("8size", "8x8x8", new EightByChiselModeData()),
            CreateSkillItem(BetterChiselSystem.CreateKey("resizable", out var key), Lang.Get(key), new ResizableChiselMode()),
            CreateSkillItem("rotate", "Rotate", new RotateChiselMode()),
            CreateSkillItem("flip", "Flip", new FlipChiselMode()),
            CreateSkillItem("rename", "Set name", new RenameChiselMode()),
        ]);
        // The add-material item has no chisel mode, so it is given an icon code; items without an
        // icon code draw their icon from their mode.
        var add = CreateSkillItem("addmat", "chisel-addmat", enabled: false, iconCode: "plus");
        Traverse.Create(__instance).Field("addMatItem").SetValue(add);
        return false;

        SkillItem CreateSkillItem(AssetLocation code, string langKey, ChiselMode? mode = null, bool enabled = true, string? iconCode = null)
        {
            var item = new SkillItem
            {
                Code = code,
                Name = Lang.Get(langKey),
                Data = mode,
                Enabled = enabled
            };
            // Icons are attached only on the client; the server keeps plain skill items.
            if (api is ICoreClientAPI capi)
                return iconCode is null
                    ? item.WithIcon(capi, mode!.DrawAction(capi))
                    : item.WithIcon(capi, iconCode);
            return item;
        }
    }
}
