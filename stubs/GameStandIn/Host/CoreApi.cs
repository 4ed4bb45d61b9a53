// Stand-in for the game's engine: the core APIs of both sides, their class registry, events, network, input, GUI,
// settings and logger. Network messages are serialized with protobuf-net and queued; the host delivers them on Tick.
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GameStandIn
{
    public class Logger : ILogger
    {
        public readonly List<string> Lines = new();
        readonly string prefix;
        internal bool Echo;
        public Logger(string prefix) { this.prefix = prefix; }
        void Log(string level, string message, object[] args)
        {
            var line = $"[{prefix} {level}] {(args.Length > 0 ? string.Format(message, args) : message)}";
            Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
        public void Notification(string message, params object[] args) => Log("Notification", message, args);
        public void Event(string message, params object[] args) => Log("Event", message, args);
        public void Error(string message, params object[] args) => Log("Error", message, args);
        public void VerboseDebug(string message, params object[] args) => Log("VerboseDebug", message, args);
    }

    public class EventApi : IClientEventAPI, IServerEventAPI
    {
        class Listener { public long Id; public Action<float> Handler; public int Interval; public long Next; public long Last; }
        readonly List<Listener> listeners = new();
        readonly Func<long> clock;
        long nextId = 1;
        public readonly Dictionary<IRenderer, EnumRenderStage> Renderers = new();
        public event PlayerDelegate PlayerJoin;

        public EventApi(Func<long> clock) { this.clock = clock; }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var l = new Listener { Id = nextId++, Handler = onGameTick, Interval = millisecondInterval, Next = clock() + millisecondInterval + initialDelayOffsetMs, Last = clock() };
            listeners.Add(l);
            return l.Id;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(l => l.Id == listenerId);
        /// <summary>
        /// Only one stage is kept per renderer. Registering the same renderer for a second stage
        /// replaces the first, and unregistering removes it whatever stage is passed. The game
        /// keeps a renderer in every stage it is registered for and removes it only from the stage
        /// that is named.
        /// </summary>
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers[renderer] = renderStage;
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove(renderer);

        internal void TriggerPlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);

        internal void RunDue()
        {
            long now = clock();
            foreach (var l in listeners.ToArray())
            {
                if (l.Next > now || !listeners.Contains(l)) continue;
                float dt = (now - l.Last) / 1000f;
                l.Last = now;
                l.Next = now + Math.Max(1, l.Interval);
                l.Handler(dt);
            }
        }
    }

    /// <summary>A channel of one side; the host queues what it sends for the other side.</summary>
    public class Channel : IClientNetworkChannel, IServerNetworkChannel
    {
        internal readonly List<Type> Types = new();
        internal readonly Dictionary<Type, Delegate> Handlers = new();
        readonly CoreApiBase api;
        public string ChannelName { get; }

        public Channel(CoreApiBase api, string name) { this.api = api; ChannelName = name; }

        public Channel RegisterMessageType(Type type) { Types.Add(type); return this; }
        public Channel RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();
        INetworkChannel INetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => RegisterMessageType<T>();
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { Handlers[typeof(T)] = handler; return this; }
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { Handlers[typeof(T)] = handler; return this; }

        static byte[] Serialize(object message)
        {
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.NonGeneric.Serialize(ms, message);
            return ms.ToArray();
        }

        void Send(object message, IPlayer player)
        {
            var type = message.GetType();
            if (!Types.Contains(type)) throw new InvalidOperationException($"Message type {type} not registered on channel {ChannelName}");
            var data = Serialize(message);
            api.Host.Queue(api.Side, () => api.Host.Other(api.Side).DeliverChannelMessage(ChannelName, type, data, player));
        }

        public void SendPacket<T>(T message) => Send(message, api.Host.ServerPlayer);
        public void SendPacket<T>(T message, params IServerPlayer[] players) { foreach (var p in players) Send(message, p); }
        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            foreach (var p in api.World.AllOnlinePlayers.Cast<IServerPlayer>().Except(exceptPlayers)) Send(message, p);
        }

        internal void Receive(Type type, byte[] data, IPlayer player)
        {
            using var ms = new MemoryStream(data);
            var message = ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
            if (!Handlers.TryGetValue(type, out var handler)) return;
            if (api.Side == EnumAppSide.Server) handler.DynamicInvoke(player, message);
            else handler.DynamicInvoke(message);
        }
    }

    public class SettingsStore : ISettings
    {
        class Section<T> : ISettingsClass<T>
        {
            readonly SettingsStore store; readonly Dictionary<string, T> values;
            public Section(SettingsStore store, Dictionary<string, T> values) { this.store = store; this.values = values; }
            public T Get(string key, T defaultValue = default) => values.TryGetValue(key, out var v) ? v : defaultValue;
            public void Set(string key, T value) { values[key] = value; store.Save(); }
        }

        class Data
        {
            public Dictionary<string, bool> Bool = new();
            public Dictionary<string, int> Int = new();
            public Dictionary<string, float> Float = new();
            public Dictionary<string, string> String = new();
        }

        readonly string path;
        readonly Data data;
        public SettingsStore(string path)
        {
            this.path = path;
            data = File.Exists(path) ? JsonConvert.DeserializeObject<Data>(File.ReadAllText(path)) : new Data();
            Bool = new Section<bool>(this, data.Bool); Int = new Section<int>(this, data.Int);
            Float = new Section<float>(this, data.Float); String = new Section<string>(this, data.String);
        }
        void Save() => File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
        public ISettingsClass<bool> Bool { get; }
        public ISettingsClass<int> Int { get; }
        public ISettingsClass<float> Float { get; }
        public ISettingsClass<string> String { get; }
    }

    public class InputApi : IInputAPI
    {
        public Dictionary<string, HotKey> HotKeys { get; } = new();
        internal readonly HashSet<GlKeys> Held = new();

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false) =>
            HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, KeyCombinationType = type, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) => HotKeys[hotkeyCode].Handler = handler;

        public bool IsHotKeyPressed(string hotkeyCode) => HotKeys.TryGetValue(hotkeyCode, out var hk) && Held.Contains((GlKeys)hk.CurrentMapping.KeyCode);
    }

    public class GuiApi : IGuiAPI
    {
        readonly ICoreClientAPI capi;
        public GuiApi(ICoreClientAPI capi) { this.capi = capi; }
        public List<GuiDialog> OpenedGuis { get; } = new();
        public List<GuiDialog> LoadedGuis { get; } = new();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(capi, bounds, dialogName);
        public void RegisterDialog(params GuiDialog[] dialogs) => LoadedGuis.AddRange(dialogs);
        /// <summary>
        /// This draws nothing and leaves the surface unchanged, whereas the game rasterizes the SVG
        /// into the surface at the given position and size.
        /// </summary>
        public void DrawSvg(IAsset svgAsset, Cairo.ImageSurface intoSurface, Cairo.Matrix matrix, int posx, int posy, int width, int height, int? color) { }
    }

    public abstract class CoreApiBase : ICoreAPI, IModLoader
    {
        internal readonly StandInHost Host;
        internal readonly Dictionary<string, Type> BlockClasses = new(), ItemClasses = new(), BlockEntityClasses = new(),
            BlockBehaviorClasses = new(), CollectibleBehaviorClasses = new(), BlockEntityBehaviorClasses = new();
        internal readonly Dictionary<string, Channel> Channels = new();
        public readonly EventApi EventApi;
        internal GameWorld GameWorld;
        public readonly List<ModSystem> Systems = new();

        protected CoreApiBase(StandInHost host, EnumAppSide side)
        {
            Host = host; Side = side;
            Logger = new Logger(side.ToString());
            EventApi = new EventApi(() => host.ElapsedMs);
        }

        public EnumAppSide Side { get; }
        public IModLoader ModLoader => this;
        /// <summary>
        /// withInheritance is ignored, and OfType also matches subclasses. When withInheritance is
        /// false, the game returns only a system of exactly that type.
        /// </summary>
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem => Systems.OfType<T>().FirstOrDefault();
        public ILogger Logger { get; }
        public IWorldAccessor World => GameWorld;
        public IAssetManager Assets => Host.Assets;
        public IEventAPI Event => EventApi;
        public Dictionary<string, object> ObjectCache { get; } = new();

        public INetworkAPI Network => (INetworkAPI)this;

        public Channel RegisterChannel(string channelName) => Channels[channelName] = new Channel(this, channelName);
        public Channel GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);

        internal void DeliverChannelMessage(string channel, Type type, byte[] data, IPlayer player) => GetChannel(channel)?.Receive(type, data, player);

        public void RegisterBlockClass(string className, Type blockType) => BlockClasses[className] = blockType;
        public void RegisterItemClass(string className, Type itemType) => ItemClasses[className] = itemType;
        public void RegisterBlockEntityClass(string className, Type blockentityType) => BlockEntityClasses[className] = blockentityType;
        public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => BlockBehaviorClasses[className] = blockBehaviorType;
        public void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType) => CollectibleBehaviorClasses[className] = collectibleBehaviorType;
        public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => BlockEntityBehaviorClasses[className] = blockEntityBehaviorType;

        string ConfigPath(string filename) => Path.Combine(Host.DataPath, "ModConfig", filename);

        /// <summary>Null when the file is missing; throws on a file that is no valid JSON for T.</summary>
        public T LoadModConfig<T>(string filename) =>
            File.Exists(ConfigPath(filename)) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(ConfigPath(filename))) : default;

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(filename)));
            File.WriteAllText(ConfigPath(filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }
    }

    public class ServerCoreApi : CoreApiBase, ICoreServerAPI, IServerNetworkAPI
    {
        public ServerCoreApi(StandInHost host) : base(host, EnumAppSide.Server) { }
        IServerWorldAccessor ICoreServerAPI.World => (IServerWorldAccessor)GameWorld;
        IServerNetworkAPI ICoreServerAPI.Network => this;
        IServerEventAPI ICoreServerAPI.Event => EventApi;
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);

        /// <summary>
        /// The player argument is ignored, and the packet always goes to the host's single client
        /// world. The game sends it only to the given player.
        /// </summary>
        public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null)
        {
            pos = pos.Copy();
            Host.Queue(Side, () => Host.ClientWorld.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data));
        }
    }

    public class ClientCoreApi : CoreApiBase, ICoreClientAPI, IClientNetworkAPI
    {
        public readonly InputApi InputApi = new();
        public readonly GuiApi GuiApi;
        public readonly List<string> IngameErrors = new();

        public ClientCoreApi(StandInHost host) : base(host, EnumAppSide.Client)
        {
            GuiApi = new GuiApi(this);
            Settings = new SettingsStore(Path.Combine(host.DataPath, "clientsettings.json"));
        }

        IClientWorldAccessor ICoreClientAPI.World => (IClientWorldAccessor)GameWorld;
        IClientNetworkAPI ICoreClientAPI.Network => this;
        IClientEventAPI ICoreClientAPI.Event => EventApi;
        public IInputAPI Input => InputApi;
        public IGuiAPI Gui => GuiApi;
        public ISettings Settings { get; }
        public IRenderAPI Render => Host.RenderApi;
        public ITesselatorAPI Tesselator => Host.Tesselator;
        public IBlockTextureAtlasAPI BlockTextureAtlas { get; } = new TextureAtlas();
        public long InWorldEllapsedMilliseconds => Host.ElapsedMs;

        /// <summary>
        /// This only records the code and text so they can be checked later, whereas the game shows
        /// the text to the player as an on-screen error.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add(errorCode + ": " + text);

        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);

        /// <summary>The engine's own packets go to the server as they are.</summary>
        public void SendPacketClient(object packetClient) => Host.Queue(Side, () => Host.HandleEnginePacket(packetClient, Host.ServerPlayer));

        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
        {
            pos = pos.Copy();
            Host.Queue(Side, () => Host.Server.GameWorld.GetBlockEntity(pos)?.OnReceivedClientPacket(Host.ServerPlayer, packetId, data));
        }
    }
}

namespace GameStandIn
{
    /// <summary>Records what is rendered: each mesh with the model matrix and texture set on the shader at the time.</summary>
    public class RenderApi : IRenderAPI
    {
        class Shader : IStandardShaderProgram
        {
            public int Tex2D { get; set; }
            public float[] ModelMatrix { get; set; }
            public float[] ViewMatrix { get; set; }
            public float[] ProjectionMatrix { get; set; }
            public int NormalShaded { get; set; }
            public float ExtraGodray { get; set; }
            public float SsaoAttn { get; set; }
            public float AlphaTest { get; set; }
            public float OverlayOpacity { get; set; }
            public int AddRenderFlags { get; set; }
            public void Stop() { }
        }

        readonly Shader shader = new();
        public readonly List<RenderedMesh> Rendered = new();
        public float[] CameraMatrixOriginf { get; } = new float[16];
        public float[] CurrentProjectionMatrix { get; } = new float[16];
        public void GlDisableCullFace() { }
        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }
        /// <summary>
        /// The position and colour multiplier are ignored, and the same shared shader is returned
        /// on every call. The game prepares the shader with the light and colour found at that
        /// position.
        /// </summary>
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null) => shader;
        /// <summary>
        /// Nothing is uploaded: a fresh empty reference is returned, so the mesh data never reaches
        /// the GPU as it does in the game.
        /// </summary>
        public MeshRef UploadMesh(MeshData data) => new();
        public void RenderMesh(MeshRef meshRef) => Rendered.Add(new RenderedMesh(meshRef, (float[])shader.ModelMatrix?.Clone(), shader.Tex2D));
    }
}
