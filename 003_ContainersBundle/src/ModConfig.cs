/*
 * On the server, loads ContainersBundleConfig.json into serverConfig. It writes a default file
 * first when nothing loads, and otherwise writes a copy of the loaded values back. If reading
 * throws, the error is logged and the file is rewritten with defaults. On the client only world is
 * stored.
 */
using Vintagestory.API.Common;

namespace ContainersBundle;

internal static class ModConfig
{
    public static IWorldAccessor world;
    public static ContainersBundleConfig serverConfig;

    public static void ReadConfig(ICoreAPI api)
    {
        world = api.World;
        
        if (api.Side == EnumAppSide.Server)
        {
            try
            {
                serverConfig = LoadConfig(api);

                if (serverConfig == null)
                {
                    GenerateConfig(api);
                    // Reading again after writing gives serverConfig the defaults just stored.
                    serverConfig = LoadConfig(api);
                }
                else
                {
                    // The loaded values are written back unchanged, so the file matches what was
                    // read.
                    GenerateConfig(api, serverConfig);
                }
            }
            catch (Exception e)
            {
                api.Logger.Error("ContainersBundleConfig.json could not be read and is written anew with defaults: {0}", e.Message);
                GenerateConfig(api);
                serverConfig = LoadConfig(api);
            }
        }
    }

    private static ContainersBundleConfig LoadConfig(ICoreAPI api)
    {
        return api.LoadModConfig<ContainersBundleConfig>("ContainersBundleConfig.json");
    }

    private static void GenerateConfig(ICoreAPI api)
    {
        api.StoreModConfig(new ContainersBundleConfig(), "ContainersBundleConfig.json");
    }

    private static void GenerateConfig(ICoreAPI api, ContainersBundleConfig previousConfig)
    {
        api.StoreModConfig(new ContainersBundleConfig(previousConfig), "ContainersBundleConfig.json");
    }
}
