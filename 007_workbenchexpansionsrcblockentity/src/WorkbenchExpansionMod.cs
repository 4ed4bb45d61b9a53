using Vintagestory.API.Common;
using workbenchexpansion.src.block;
using workbenchexpansion.src.blockentity;

namespace workbenchexpansion
{
    public class WorkbenchExpansionMod : ModSystem
    {
        // The asset domain with its separator, so that MOD_ID + "key" names a key of this mod's lang file
        public const string MOD_ID = "workbenchexpansion:";

        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("workbenchexpansion.BlockWorkbenchExtended", typeof(BlockWorkbenchExtended));
            api.RegisterBlockEntityClass("workbenchexpansion.BeWorkbenchExtended", typeof(BeWorkbenchExtended));
        }
    }
}
