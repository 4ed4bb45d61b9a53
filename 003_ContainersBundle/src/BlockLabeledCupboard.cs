/*
 * Adds a label-writing hint to the placed-block help of a cupboard that otherwise behaves as the
 * trunk container it derives from. On the client, OnLoaded builds a single shift plus right-click
 * interaction and keeps it in the shared object cache. That interaction lists the collectibles
 * that have a pigment attribute, and GetPlacedBlockInteractionHelp puts it ahead of the base help.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace ContainersBundle;

public class BlockLabeledCupboard : BlockCBContainerTrunk
{
    /// <summary>
    /// Set only on the client; on the server it stays null.
    /// </summary>
    private WorldInteraction[] interactions;

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);

        if (api.Side != EnumAppSide.Client)
            return;

        // An array already stored under this key is returned as is, so the scan below runs only
        // when the key has no entry yet.
        interactions = ObjectCacheUtil.GetOrCreate<WorldInteraction[]>(api, "signBlockInteractions", delegate
        {
            List<ItemStack> list = new List<ItemStack>();

            foreach (CollectibleObject collectible in api.World.Collectibles)
            {
                JsonObject attributes = collectible.Attributes;
                // One stack of each pigment item is listed, for the hint to cycle through.
                if (attributes != null && attributes["pigment"].Exists)
                {
                    list.Add(new ItemStack(collectible, 1));
                }
            }

            return
            [
                new WorldInteraction
                {
                    ActionLangCode = "blockhelp-sign-write",
                    HotKeyCode = "shift",
                    MouseButton = EnumMouseButton.Right,
                    Itemstacks = list.ToArray()
                }
            ];
        });
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection,
        IPlayer forPlayer)
    {
        // The cupboard's own hint comes first and the inherited hints follow it.
        return interactions.Append(base.GetPlacedBlockInteractionHelp(world, selection, forPlayer));
    }
}
