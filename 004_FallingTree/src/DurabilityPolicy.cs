/*
 * Charges one durability point per felled tree when once-mode is on. Once-mode follows
 * FallingEntityPatch.PlaceOnImpact, and AxePatch reads the same flag to turn off per-log damage.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace FallingTree
{
    internal static class DurabilityPolicy
    {
        internal static bool OnceMode => FallingEntityPatch.PlaceOnImpact;

        internal static void DamageOnceIfNeeded(
            ItemAxe axe,
            IWorldAccessor world,
            Entity byEntity,
            ItemSlot itemslot,
            bool toolDamagesOnBlockBreak,
            bool anyWood,
            ref bool toolStillOk)
        {
            if (!(toolDamagesOnBlockBreak && anyWood && OnceMode)) return;
            // No damage is charged if the axe already broke; if this point breaks it, the caller's
            // flag is cleared.
            if (!toolStillOk) return;

            axe.DamageItem(world, byEntity, itemslot, 1);
            if (itemslot.Itemstack == null) toolStillOk = false;
        }
    }
}
