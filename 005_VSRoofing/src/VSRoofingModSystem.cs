/*
 * Loads the mod's settings when it starts, using the default values if the file is missing, and
 * writes them back so the file exists afterwards. Then it registers the roofing block, its block
 * entity and the tool behaviour under the names that asset files use.
 */
using Vintagestory.API.Common;

namespace VSRoofing
{
    public class VSRoofingConfig
    {
        public bool SimpleSelectionBoxesWhileBuilding;

        public bool FallThroughFrames;
    }

    public class VSRoofingModSystem : ModSystem
    {
        private const string ConfigFile = "VSRoofingConfig.json";

        public static VSRoofingConfig Config = new VSRoofingConfig();

        public override void Start(ICoreAPI api)
        {
            Config = api.LoadModConfig<VSRoofingConfig>(ConfigFile) ?? new VSRoofingConfig();
            api.StoreModConfig(Config, ConfigFile);

            api.RegisterBlockClass("RoofBlock", typeof(RoofBlock));
            api.RegisterBlockEntityClass("AutoRoofEntity", typeof(AutoRoofEntity));
            api.RegisterCollectibleBehaviorClass("vsroofing.RoofingTool", typeof(CollectibleBehaviorRoofingTool));
        }
    }
}
