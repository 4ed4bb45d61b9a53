/*
 * Loads only on the server. On server start it applies the axe and falling-block Harmony patches
 * under the mod's id, and on dispose it removes every patch made under that id.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace FallingTree
{
    public class FallingTreeModSystem : ModSystem
    {
        private Harmony harmony;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            harmony = new Harmony(Mod.Info.ModID);
            AxePatch.Apply(harmony, api);
            FallingEntityPatch.Apply(harmony);
        }

        public override void Dispose()
        {
            harmony?.UnpatchAll(Mod.Info.ModID);
        }
    }
}
