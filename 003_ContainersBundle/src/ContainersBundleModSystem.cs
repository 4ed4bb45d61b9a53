/*
 * Sets up the mod: it loads the container config, shares the server's copy with clients and
 * registers the block and block entity classes. It also replaces the chest label renderer's
 * drawing with a Harmony prefix. In StartPre each side loads the JSON config, the server sends its
 * Config to each player who joins, and the client swaps in that copy when it arrives. Start stores
 * the api, patches once per mod id and registers classes under ids prefixed with the mod id. Every
 * path of the prefix returns false, so the game's own label drawing doesn't run while the patch is
 * applied.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ContainersBundle;

[HarmonyPatch]
public class ContainersBundleModSystem : ModSystem
{
    public static string ModId = "containersbundle";
    /// <summary>
    /// Static, so it is shared by every instance in the process and each Start call overwrites it.
    /// </summary>
    public static ICoreAPI api;
    public Harmony harmony;
    
    public INetworkChannel channel;
    public ContainersBundleConfig Config { get; protected set; }

    public override void StartPre(ICoreAPI api)
    {
        base.StartPre(api);

        // Read the config so the server and client can know required server-determined config values
        ModConfig.ReadConfig(api);

        // Load the config defined by the user from their configurations folder and store it for use later on
        Config = api.LoadModConfig<ContainersBundleConfig>("ContainersBundleConfig.json") ?? new ContainersBundleConfig();
        // Storing the loaded or new values writes the file when it didn't exist yet.
        api.StoreModConfig(Config, "ContainersBundleConfig.json");

        if (api is ICoreServerAPI serverApi)
        {
            // Both sides register the same channel name and message type, so the client can decode
            // the config the server sends.
            IServerNetworkChannel channel = serverApi.Network.RegisterChannel("ContainersBundle");
            channel.RegisterMessageType(typeof(ContainersBundleConfig));
            this.channel = channel;

            // The config is sent only when a player joins, so until then a client's Config holds
            // its own file's values.
            serverApi.Event.PlayerJoin += OnPlayerJoin;
        }
        else if (api is ICoreClientAPI clientApi)
        {
            IClientNetworkChannel channel = clientApi.Network.RegisterChannel("ContainersBundle");
            channel.RegisterMessageType(typeof(ContainersBundleConfig));
            channel.SetMessageHandler<ContainersBundleConfig>(OnConfigReceived);
            this.channel = channel;
        }

        api.World.Logger.Event("ContainersBundle started");
    }

    public void OnConfigReceived(ContainersBundleConfig config)
    {
        // The whole object is replaced with the server's copy, and the client's file is left
        // unchanged.
        Config = config;
    }

    /// <summary>
    /// The cast yields null on the client, where this handler is not subscribed.
    /// </summary>
    public void OnPlayerJoin(IServerPlayer byPlayer)
    {
        (channel as IServerNetworkChannel)?.SendPacket(Config, byPlayer);
    }

    public override void Start(ICoreAPI api)
    {
        ContainersBundleModSystem.api = api;
        
        // The check stops a second Start in the same process from patching twice. Only the
        // instance that patched holds harmony and undoes the patches in Dispose.
        if (!Harmony.HasAnyPatches(Mod.Info.ModID))
        {
            harmony = new Harmony(Mod.Info.ModID);
            harmony.PatchAll(); // Applies all harmony patches
        }

        api.RegisterBlockClass(Mod.Info.ModID + ".ContainersBundleBlock", typeof(BlockCBContainer));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".ContainersBundleContainer", typeof(BlockEntityCBContainer));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".ContainersBundleLabeledContainer",
            typeof(BlockEntityCBLabeledContainer));

        api.RegisterBlockClass(Mod.Info.ModID + ".ContainersBundleBlockTrunk", typeof(BlockCBContainerTrunk));
        api.RegisterBlockClass(Mod.Info.ModID + ".BlockLabeledCupboard", typeof(BlockLabeledCupboard));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".LabeledGenericTypedContainer",
            typeof(BlockEntityLabeledGenericTypedContainer));
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ChestLabelRenderer), "OnRenderFrame")]
    public static bool LabelOnRenderFrame(ChestLabelRenderer __instance, float deltaTime, EnumRenderStage stage)
    {
        // The renderer's state is private, so each field is read by name through Traverse and must
        // exist under exactly these names.
        var api = Traverse.Create(__instance).Field("api").GetValue() as ICoreClientAPI;
        var pos = Traverse.Create(__instance).Field("pos").GetValue() as BlockPos;
        var loadedTexture = Traverse.Create(__instance).Field("loadedTexture").GetValue() as LoadedTexture;
        var ModelMat = Traverse.Create(__instance).Field("ModelMat").GetValue() as Matrixf;
        var rotY = (float)Traverse.Create(__instance).Field("rotY").GetValue();
        var QuadWidth = (float)Traverse.Create(__instance).Field("QuadWidth").GetValue();
        var QuadHeight = (float)Traverse.Create(__instance).Field("QuadHeight").GetValue();
        var quadModelRef = Traverse.Create(__instance).Field("quadModelRef").GetValue() as MeshRef;

        // Without a texture nothing is drawn, and returning false still skips the game's method.
        if (loadedTexture == null)
        {
            return false;
        }

        IRenderAPI rapi = api.Render;
        Vec3d camPos = api.World.Player.Entity.CameraPos;

        Block block = api.World.BlockAccessor.GetBlock(pos);
        // The offsets are in block units in the block's rotated frame: a labeled trunk moves its
        // label half a block sideways.
        float labeledTrunkOffset = block.Code.Path.Contains("labeledtrunk") ? -0.5f : 0f;

        float basketCorrection = 0;

        // A stationary basket gets height 0.35 - 0.125 = 0.225 and depth 0.0925 + 0.06125 =
        // 0.15375. A cupboard gets height 0.35 + 1.315 = 1.665 and depth 0.0925 - 0.11 = -0.0175.
        if (block.Code.Path.Contains("lblstationarybasket"))
        {
            basketCorrection = -0.125f;
        }
        else if (block.Code.Path.Contains("lblbarkbasket"))
        {
            basketCorrection = -0.0625f;
        }
        else if (block.Code.Path.Contains("cupboardwithlabel"))
        {
            basketCorrection = 1.315f;
        }

        float basketDepth = 0;
        if (block.Code.Path.Contains("lblstationarybasket"))
        {
            basketDepth = 0.06125f;
        }
        else if (block.Code.Path.Contains("cupboardwithlabel"))
        {
            basketDepth = -0.11f;
        }

        // Past 20 blocks the label is skipped; comparing the squared distance against 400 avoids a
        // square root.
        if (camPos.SquareDistanceTo(pos.X, pos.Y, pos.Z) > 20 * 20)
        {
            return false;
        }

        rapi.GlDisableCullFace();
        rapi.GlToggleBlend(true, EnumBlendMode.PremultipliedAlpha);

        IStandardShaderProgram prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z);
        prog.Tex2D = loadedTexture.TextureId;
        // Identity resets the renderer's reused matrix each frame. The quad is turned about the
        // block centre by the block's rotation plus half a turn, then offset and scaled to 0.45 of
        // its quad size.
        prog.ModelMatrix = ModelMat
            .Identity()
            .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
            .Translate(0.5f, 0.5f, 0.5f)
            .RotateY(rotY + GameMath.PI)
            .Translate(-0.5, -0.5, -0.5)
            .Translate(0.5f + labeledTrunkOffset, 0.35f + basketCorrection, 0.0925f + basketDepth)
            .Scale(0.45f * QuadWidth, 0.45f * QuadHeight, 0.45f * QuadWidth)
            .Values;
        prog.ViewMatrix = rapi.CameraMatrixOriginf;
        prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

        // Shading and effects are zeroed so the label is drawn flat, and AlphaTest 0.05 drops
        // almost fully transparent pixels.
        prog.NormalShaded = 0;
        prog.ExtraGodray = 0;
        prog.SsaoAttn = 0;
        prog.AlphaTest = 0.05f;
        prog.OverlayOpacity = 0f;

        prog.AddRenderFlags = 0;

        var animatable = block?.GetBEBehavior<BEBehaviorAnimatable>(pos);
        
        // Other blocks always draw their label. A cupboard draws its label only when it has no
        // animation codes active and no animator, or when its animator reports no active
        // animations.
        if (!block.Code.Path.Contains("cupboardwithlabel") || (animatable.animUtil.activeAnimationsByAnimCode.Count <= 0 && animatable.animUtil.animator == null || animatable.animUtil.animator.ActiveAnimationCount <= 0))
        {
            rapi.RenderMesh(quadModelRef);
        }
        
        prog.Stop();

        rapi.GlToggleBlend(true);
        
        
        // False tells Harmony to skip the game's own OnRenderFrame.
        return false;
    }


    public override void Dispose()
    {
        // Removes only the patches made under this mod id.
        harmony?.UnpatchAll(Mod.Info.ModID);
    }
}
