// Stand-in for the game's engine and single-player host: a server world and a client world in one process, with one
// player. It loads mods from their folders like the game, keeps simulated time, delivers queued network messages and
// mirrors the server's blocks, block entities and player slots to the client on Tick. Its public methods stand for
// what the engine does on a player's input.
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GameStandIn
{
    public class StandInHost : IDisposable
    {
        public readonly string DataPath;
        public long ElapsedMs { get; private set; }
        public readonly TreeAttribute WorldConfig = new();
        public readonly AssetManager Assets = new();
        public readonly RenderApi RenderApi = new();
        public readonly Tesselator Tesselator = new();
        public readonly ServerCoreApi Server;
        public readonly ClientCoreApi Client;
        public StandInPlayer ServerPlayer, ClientPlayer;
        public readonly List<Mod> Mods = new();
        readonly Queue<Action> toServer = new(), toClient = new();

        public StandInHost(string dataPath = null, bool echoLog = false)
        {
            DataPath = dataPath ?? Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Server = new ServerCoreApi(this);
            Client = new ClientCoreApi(this);
            ((Logger)Server.Logger).Echo = ((Logger)Client.Logger).Echo = echoLog;
            Server.GameWorld = new ServerWorld(Server);
            Client.GameWorld = new ClientWorld(Client);
        }

        public ServerWorld ServerWorld => (ServerWorld)Server.GameWorld;
        public ClientWorld ClientWorld => (ClientWorld)Client.GameWorld;
        internal CoreApiBase Other(EnumAppSide side) => side == EnumAppSide.Server ? Client : Server;
        internal void Queue(EnumAppSide from, Action action) => (from == EnumAppSide.Server ? toClient : toServer).Enqueue(action);

        static string FindFolder(string folder)
        {
            if (Directory.Exists(folder)) return Path.GetFullPath(folder);
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, folder))) return Path.Combine(dir.FullName, folder);
            throw new DirectoryNotFoundException(folder);
        }

        /// <summary>
        /// Only these game block, item, block entity and behavior classes are registered on each
        /// side; the game registers all of its own classes, so content naming any other game class
        /// relies on a loaded mod system registering it here.
        /// </summary>
        static void RegisterGameClasses(CoreApiBase api)
        {
            foreach (var t in new[] { typeof(Block), typeof(BlockLantern), typeof(BlockGroundStorage), typeof(BlockChisel), typeof(BlockWattleFence), typeof(BlockGenericTypedContainer) })
                api.RegisterBlockClass(t.Name, t);
            foreach (var t in new[] { typeof(Item), typeof(ItemChisel), typeof(ItemAxe) }) api.RegisterItemClass(t.Name, t);
            api.RegisterBlockEntityClass("GroundStorage", typeof(BlockEntityGroundStorage));
            api.RegisterBlockEntityClass("Chisel", typeof(BlockEntityChisel));
            api.RegisterBlockEntityClass("GenericTypedContainer", typeof(BlockEntityGenericTypedContainer));
            api.RegisterBlockEntityBehaviorClass("Animatable", typeof(BEBehaviorAnimatable));
            api.RegisterBlockBehaviorClass("Decor", typeof(BlockBehaviorDecor));
            api.RegisterCollectibleBehaviorClass("HeldBag", typeof(CollectibleBehaviorHeldBag));
        }

        /// <summary>Loads the mods in these folders (modinfo.json, the assembly named after the folder's project, assets/)
        /// and starts both sides the way the game does; then the player joins.</summary>
        public void Start(params string[] modFolders)
        {
            Lang.Entries.Clear();
            Assets.AddFolder(Path.Combine(AppContext.BaseDirectory, "assets"));
            foreach (var f in modFolders.Select(FindFolder))
            {
                var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(Path.Combine(f, "modinfo.json")));
                var name = Path.GetFileNameWithoutExtension(Directory.GetFiles(f, "*.csproj").Single());
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(name);
                Mods.Add(new Mod { Info = info, SourcePath = f, Logger = Server.Logger });
                Assets.AddFolder(Path.Combine(f, "assets"));
                foreach (var api in new CoreApiBase[] { Server, Client })
                    foreach (var t in asm.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract))
                    {
                        var sys = (ModSystem)Activator.CreateInstance(t);
                        sys.Mod = Mods[^1];
                        if (sys.ShouldLoad(api.Side)) api.Systems.Add(sys);
                    }
            }
            Assets.LoadLang();
            Client.InputApi.RegisterHotKey("pickblock", "Pick block", GlKeys.Q);
            foreach (var api in new CoreApiBase[] { Server, Client })
            {
                RegisterGameClasses(api);
                var systems = api.Systems.OrderBy(s => s.ExecuteOrder()).ToList();
                systems.ForEach(s => s.StartPre(api));
                systems.ForEach(s => s.Start(api));
                foreach (var s in systems)
                    if (api is ServerCoreApi sapi) s.StartServerSide(sapi); else s.StartClientSide((ClientCoreApi)api);
                ContentLoader.Load(api, Assets, api.GameWorld);
                systems.ForEach(s => s.AssetsLoaded(api));
                systems.ForEach(s => s.AssetsFinalize(api));
                foreach (var c in api.GameWorld.Collectibles.ToList()) c.OnLoaded(api);
            }
            ServerPlayer = new StandInPlayer(this, Server, "player-1", "Player");
            ClientPlayer = new StandInPlayer(this, Client, "player-1", "Player");
            foreach (var p in new[] { ServerPlayer, ClientPlayer })
            {
                p.Entity.Initialize(p.Api);
                p.Entity.Pos.SetPos(0.5, 1, 0.5);
                ((GameWorld)p.Api.World).players.Add(p);
            }
            // Only the hotbar and mouse slots are mirrored from server to client, one slot per
            // reported change; other inventories keep each side's own contents, unlike the game,
            // which sends changed slots of the inventories a player has open.
            ServerPlayer.Inventories.Hotbar.SlotModified += i => Queue(EnumAppSide.Server, () => MirrorSlot(i, ServerPlayer.Inventories.Hotbar, ClientPlayer.Inventories.Hotbar));
            ServerPlayer.Inventories.Mouse.SlotModified += i => Queue(EnumAppSide.Server, () => MirrorSlot(i, ServerPlayer.Inventories.Mouse, ClientPlayer.Inventories.Mouse));
            Server.EventApi.TriggerPlayerJoin(ServerPlayer);
            Tick(0);
        }

        /// <summary>Disposes every mod system; as when the game's process ends, no Harmony patch outlives the world.</summary>
        public void Stop()
        {
            foreach (var s in Server.Systems.Concat(Client.Systems)) s.Dispose();
            // UnpatchAll called without an id removes the patches of every Harmony instance in the
            // process, not only those made under this instance's id; the game instead leaves
            // patches in place until its process ends.
            new Harmony("standin.host").UnpatchAll();
        }

        public void Dispose() => Stop();

        void MirrorSlot(int i, InventoryBase from, InventoryBase to)
        {
            var s = from[i].Itemstack?.Clone();
            s?.ResolveBlockOrItem(ClientWorld);
            to[i].Itemstack = s;
        }

        void Deliver()
        {
            // Delivery stops after 20 rounds even if messages or dirty blocks remain; those wait
            // for the next Deliver, whereas the game's network keeps delivering.
            for (int round = 0; round < 20 && (toServer.Count > 0 || toClient.Count > 0 || ServerWorld.dirtyBlocks.Count > 0); round++)
            {
                while (toServer.Count > 0) toServer.Dequeue()();
                while (toClient.Count > 0) toClient.Dequeue()();
                MirrorBlocks();
            }
        }

        void MirrorBlocks()
        {
            var sw = ServerWorld; var cw = ClientWorld;
            foreach (var pos in sw.dirtyBlocks.ToList())
            {
                var liveModData = sw.GetChunkAtBlockPos(pos).LiveModData;
                cw.GetChunkAtBlockPos(pos).LiveModData = liveModData.ToDictionary(kv => kv.Key,
                    kv => JsonConvert.DeserializeObject(JsonConvert.SerializeObject(kv.Value), kv.Value.GetType()));
                int id = sw.GetBlockId(pos);
                if (id == 0) cw.blockIds.Remove(pos); else cw.blockIds[pos] = id;
                var sbe = sw.GetBlockEntity(pos);
                var cbe = cw.GetBlockEntity(pos);
                if (cbe != null && cbe.GetType() != sbe?.GetType()) { cw.RemoveBlockEntity(pos); cbe = null; }
                if (sbe == null) continue;
                if (cbe == null) { cbe = cw.CreateBlockEntity(cw.GetBlock(pos).EntityClass, pos); cbe.Initialize(Client); }
                cbe.Block = cw.GetBlock(pos);
                var tree = new TreeAttribute();
                sbe.ToTreeAttributes(tree);
                var copy = (TreeAttribute)tree.Clone();
                copy.ResolveStacks(cw);
                cbe.FromTreeAttributes(copy, cw);
            }
            sw.dirtyBlocks.Clear();
            cw.dirtyBlocks.Clear();
        }

        /// <summary>Advances simulated time: queued messages, tick listeners and entities of both sides, mirroring.</summary>
        public void Tick(int ms)
        {
            Deliver();
            do
            {
                int step = Math.Min(ms, 50);
                ElapsedMs += step;
                ms -= step;
                Server.EventApi.RunDue();
                ServerWorld.TickEntities(step / 1000f);
                Deliver();
                Client.EventApi.RunDue();
                Deliver();
            } while (ms > 0);
        }

        // ---------------- the engine's handling of client packets ----------------

        internal void HandleEnginePacket(object packet, StandInPlayer player)
        {
            if (packet is Packet_ActivateInventorySlot p)
            {
                var inv = player.Inventories.FindInventory(p.InventoryId);
                if (inv != null && inv.CanPlayerAccess(player, player.Entity.Pos)) inv.ActivateSlot(p.SlotId, player.InventoryManager.MouseItemSlot);
            }
            else if (packet is Packet_Client { Id: 27 } pc)
            {
                var slot = player.InventoryManager.ActiveHotbarSlot;
                var sel = new BlockSelection { Position = new BlockPos(pc.ToolMode.X, pc.ToolMode.Y, pc.ToolMode.Z) };
                slot.Itemstack?.Collectible.SetToolMode(slot, player, sel, pc.ToolMode.Mode);
                slot.MarkDirty();
            }
        }

        // ---------------- a player's input ----------------

        /// <summary>The held Shift and Ctrl become the player's controls on both sides; the key event that goes to dialogs.</summary>
        KeyEvent KeyEventOf(GlKeys key)
        {
            var held = Client.InputApi.Held;
            ClientPlayer.Entity.Controls.ShiftKey = ServerPlayer.Entity.Controls.ShiftKey = held.Contains(GlKeys.ShiftLeft);
            ClientPlayer.Entity.Controls.CtrlKey = ServerPlayer.Entity.Controls.CtrlKey = held.Contains(GlKeys.ControlLeft);
            return new KeyEvent { KeyCode = (int)key, ShiftPressed = held.Contains(GlKeys.ShiftLeft), CtrlPressed = held.Contains(GlKeys.ControlLeft) };
        }

        public void KeyDown(GlKeys key)
        {
            Client.InputApi.Held.Add(key);
            var ev = KeyEventOf(key);
            foreach (var dlg in Client.GuiApi.OpenedGuis.ToList()) dlg.OnKeyDown(ev);
            foreach (var hk in Client.InputApi.HotKeys.Values.ToList())
                if (hk.CurrentMapping.KeyCode == (int)key && hk.Handler != null && hk.Handler(hk.CurrentMapping)) break;
        }

        public void KeyUp(GlKeys key)
        {
            Client.InputApi.Held.Remove(key);
            var ev = KeyEventOf(key);
            foreach (var dlg in Client.GuiApi.OpenedGuis.ToList()) dlg.OnKeyUp(ev);
        }

        public void PressKey(GlKeys key) { KeyDown(key); KeyUp(key); }

        public void AimAt(BlockPos pos, BlockFacing face, Vec3d hitPosition = null, int selectionBoxIndex = 0)
        {
            ClientPlayer.CurrentBlockSelection = new BlockSelection { Position = pos.Copy(), Face = face, HitPosition = hitPosition ?? new Vec3d(0.5, 0.5, 0.5), SelectionBoxIndex = selectionBoxIndex, Block = ClientWorld.GetBlock(pos) };
            ServerPlayer.CurrentBlockSelection = ClientPlayer.CurrentBlockSelection.Clone();
            ServerPlayer.CurrentBlockSelection.Block = ServerWorld.GetBlock(pos);
        }

        public void MovePlayer(double x, double y, double z, float yaw = 0)
        {
            foreach (var p in new[] { ServerPlayer, ClientPlayer })
            {
                p.Entity.Pos.SetPos(x, y, z);
                p.Entity.Pos.Yaw = yaw;
                p.Entity.ServerPos.SetPos(x, y, z);
                p.Entity.ServerPos.Yaw = yaw;
            }
        }

        /// <summary>Puts a stack of the block or item with that code into a hotbar slot (10 is the offhand) on both sides.</summary>
        public ItemStack GiveStack(int slot, string code, int quantity = 1, Action<ItemStack, IWorldAccessor> setup = null)
        {
            ItemStack Make(GameWorld w)
            {
                CollectibleObject c = (CollectibleObject)w.GetItem(new AssetLocation(code)) ?? w.GetBlock(new AssetLocation(code));
                var s = new ItemStack(c, quantity);
                setup?.Invoke(s, w);
                return s;
            }
            ServerPlayer.Inventories.Hotbar[slot].Itemstack = Make(ServerWorld);
            ClientPlayer.Inventories.Hotbar[slot].Itemstack = Make(ClientWorld);
            return ServerPlayer.Inventories.Hotbar[slot].Itemstack;
        }

        /// <summary>Picks a tool mode of the held item: set on the client, sent to the server as the engine's packet.</summary>
        public void PickToolMode(int mode)
        {
            var slot = ClientPlayer.InventoryManager.ActiveHotbarSlot;
            var pos = ClientPlayer.CurrentBlockSelection?.Position ?? new BlockPos(0, 0, 0);
            slot.Itemstack.Collectible.SetToolMode(slot, ClientPlayer, ClientPlayer.CurrentBlockSelection, mode);
            Client.SendPacketClient(new Packet_Client { Id = 27, ToolMode = new Packet_ToolMode { Mode = mode, X = pos.X, Y = pos.Y, Z = pos.Z } });
            Tick(0);
        }

        public void SelectSlot(int slot) => ServerPlayer.Inventories.ActiveHotbarSlotNumber = ClientPlayer.Inventories.ActiveHotbarSlotNumber = slot;

        public void SetGameMode(EnumGameMode mode) => ServerPlayer.WorldData.CurrentGameMode = ClientPlayer.WorldData.CurrentGameMode = mode;

        public void SetWorldConfig(string key, object value) => WorldConfig[key] = value;

        /// <summary>Builds a scene: sets the block on the server as world generation would; the client sees it on the next Tick.</summary>
        public void SetBlock(string code, BlockPos pos)
        {
            ServerWorld.SetBlock(code == null ? 0 : ServerWorld.GetBlock(new AssetLocation(code)).BlockId, pos);
            Tick(0);
        }

        /// <summary>Right click: the held item's use, else the block's interaction (client, then server), else placing the held block.</summary>
        public void RightClick()
        {
            var sel = ClientPlayer.CurrentBlockSelection;
            var slot = ClientPlayer.InventoryManager.ActiveHotbarSlot;
            var handling = EnumHandHandling.NotHandled;
            slot.Itemstack?.Collectible.OnHeldInteractStart(slot, ClientPlayer.Entity, sel, null, true, ref handling);
            if (handling == EnumHandHandling.PreventDefault)
            {
                Queue(EnumAppSide.Client, () =>
                {
                    var h = EnumHandHandling.NotHandled;
                    var sslot = ServerPlayer.InventoryManager.ActiveHotbarSlot;
                    sslot.Itemstack?.Collectible.OnHeldInteractStart(sslot, ServerPlayer.Entity, ServerPlayer.CurrentBlockSelection, null, true, ref h);
                });
            }
            else if (sel != null && ClientWorld.GetBlock(sel.Position).OnBlockInteractStart(ClientWorld, ClientPlayer, sel))
            {
                var ssel = ServerPlayer.CurrentBlockSelection;
                Queue(EnumAppSide.Client, () => ServerWorld.GetBlock(ssel.Position).OnBlockInteractStart(ServerWorld, ServerPlayer, ssel));
            }
            else if (sel != null && slot.Itemstack?.Block is { })
            {
                Queue(EnumAppSide.Client, () =>
                {
                    var sslot = ServerPlayer.InventoryManager.ActiveHotbarSlot;
                    var ssel = ServerPlayer.CurrentBlockSelection.Clone();
                    if (ServerWorld.GetBlock(ssel.Position).Replaceable < 6000) ssel.Position = ssel.Position.AddCopy(ssel.Face);
                    string failure = null;
                    if (sslot.Itemstack?.Block?.TryPlaceBlock(ServerWorld, ServerPlayer, sslot.Itemstack, ssel, ref failure) == true
                        && ServerPlayer.WorldData.CurrentGameMode != EnumGameMode.Creative)
                    {
                        sslot.TakeOut(1);
                        sslot.MarkDirty();
                    }
                });
            }
            Tick(0);
        }

        /// <summary>Holds the right mouse button on the aimed block for ms of game time: the interaction starts, steps every
        /// 100 ms on both sides while the block wants it, and stops on release.</summary>
        public void HoldRightClick(int ms)
        {
            var csel = ClientPlayer.CurrentBlockSelection;
            var ssel = ServerPlayer.CurrentBlockSelection;
            RightClick();
            float secondsUsed = 0;
            // The interaction steps once per 100 ms of game time on both sides; the game's client
            // steps it every rendered frame.
            for (bool holding = true; holding && secondsUsed * 1000 < ms; secondsUsed += 0.1f)
            {
                float used = secondsUsed;
                holding = ClientWorld.GetBlock(csel.Position).OnBlockInteractStep(used, ClientWorld, ClientPlayer, csel);
                Queue(EnumAppSide.Client, () => ServerWorld.GetBlock(ssel.Position).OnBlockInteractStep(used, ServerWorld, ServerPlayer, ssel));
                Tick(100);
            }
            ClientWorld.GetBlock(csel.Position).OnBlockInteractStop(secondsUsed, ClientWorld, ClientPlayer, csel);
            Queue(EnumAppSide.Client, () => ServerWorld.GetBlock(ssel.Position).OnBlockInteractStop(secondsUsed, ServerWorld, ServerPlayer, ssel));
            Tick(0);
        }

        /// <summary>Pick block: a copy of the aimed block as its pick-block stack goes into the active hotbar slot.</summary>
        public void PickBlock()
        {
            var sel = ServerPlayer.CurrentBlockSelection;
            var slot = ServerPlayer.InventoryManager.ActiveHotbarSlot;
            slot.Itemstack = ServerWorld.GetBlock(sel.Position).OnPickBlock(ServerWorld, sel.Position);
            slot.MarkDirty();
            Tick(0);
        }

        /// <summary>Saves every server block entity to its tree and loads it into a new one, as a restart of the world does
        /// (the tree is read before Initialize); the client gets the loaded state.</summary>
        public void SaveAndReload()
        {
            var sw = ServerWorld;
            foreach (var (pos, be) in sw.blockEntities.ToList())
            {
                var tree = new TreeAttribute();
                be.ToTreeAttributes(tree);
                be.OnBlockUnloaded();
                var loaded = sw.CreateBlockEntity(sw.GetBlock(pos).EntityClass, pos);
                loaded.FromTreeAttributes(tree.Clone(), sw);
                loaded.Initialize(Server);
                sw.MarkBlockEntityDirty(pos);
            }
            Tick(0);
        }

        /// <summary>Left click: the held item's attack use, else breaking the aimed block with the held item on the server.</summary>
        public void LeftClick()
        {
            var sel = ClientPlayer.CurrentBlockSelection;
            var slot = ClientPlayer.InventoryManager.ActiveHotbarSlot;
            var handling = EnumHandHandling.NotHandled;
            slot.Itemstack?.Collectible.OnHeldAttackStart(slot, ClientPlayer.Entity, sel, null, ref handling);
            // The aimed block breaks at once on the server in any game mode; in the game, breaking
            // in survival takes time set by the block's resistance and the tool, and only creative
            // breaks instantly.
            Queue(EnumAppSide.Client, () =>
            {
                var ssel = ServerPlayer.CurrentBlockSelection;
                var sslot = ServerPlayer.InventoryManager.ActiveHotbarSlot;
                if (handling == EnumHandHandling.PreventDefault)
                {
                    var h = EnumHandHandling.NotHandled;
                    sslot.Itemstack?.Collectible.OnHeldAttackStart(sslot, ServerPlayer.Entity, ssel, null, ref h);
                }
                else if (ssel != null && ServerWorld.GetBlock(ssel.Position).BlockId != 0)
                {
                    if (sslot.Itemstack != null) sslot.Itemstack.Collectible.OnBlockBrokenWith(ServerWorld, ServerPlayer.Entity, sslot, ssel);
                    else ServerWorld.GetBlock(ssel.Position).OnBlockBroken(ServerWorld, ssel.Position, ServerPlayer);
                }
            });
            Tick(0);
        }

        /// <summary>What the client's block entities tesselated for the last frame, by position.</summary>
        public readonly Dictionary<BlockPos, List<MeshData>> Tesselated = new();

        class MeshPool : ITerrainMeshPool
        {
            public readonly List<MeshData> Meshes = new();
            public void AddMeshData(MeshData data, int lodlevel = 1) => Meshes.Add(data);
            public void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1) => Meshes.Add(data);
        }

        /// <summary>Renders a frame: the client's block entities tesselate, then every renderer the client registered draws
        /// (into the recording render API).</summary>
        public void RenderFrame(float deltaTime = 0.016f)
        {
            // Every client block entity tesselates again on each frame here; the game tesselates
            // block entities only when their chunk is redrawn.
            Tesselated.Clear();
            foreach (var (pos, be) in ClientWorld.blockEntities.ToList())
            {
                var pool = new MeshPool();
                be.OnTesselation(pool, Tesselator);
                Tesselated[pos] = pool.Meshes;
            }
            foreach (var (renderer, stage) in Client.EventApi.Renderers.ToList()) renderer.OnRenderFrame(deltaTime, stage);
        }

        /// <summary>The weather lays snow of that level on the block at pos (the top block of its column).</summary>
        public void SetSnowLevel(BlockPos pos, float snowLevel)
        {
            var block = ServerWorld.GetBlock(pos);
            block.PerformSnowLevelUpdate(ServerWorld, pos, block.GetSnowCoveredVariant(pos, snowLevel), snowLevel);
            Tick(0);
        }

        // ---------------- on an open dialog ----------------

        public GuiDialog TopDialog => Client.GuiApi.OpenedGuis.LastOrDefault();

        IEnumerable<T> Elements<T>() => TopDialog?.Composers.Values.SelectMany(c => c.Elements).OfType<T>() ?? Enumerable.Empty<T>();

        public bool ClickButton(string text, int nth = 0)
        {
            var r = Elements<GuiElementTextButton>().Where(b => b.Text == text).ElementAt(nth).Click();
            Tick(0);
            return r;
        }

        public void SetSlider(int index, int value) { Elements<GuiElementSlider>().ElementAt(index).Slide(value); Tick(0); }
        public void PickDropDown(string value, int index = 0) { Elements<GuiElementDropDown>().ElementAt(index).Pick(value); Tick(0); }
        public void FlipSwitch(int index) { Elements<GuiElementSwitch>().ElementAt(index).Flip(); Tick(0); }
        public void TypeText(string text, int index = 0) { Elements<GuiElementTextInput>().ElementAt(index).SetValue(text); Tick(0); }
        public void CloseByTitleBar() { Elements<GuiElementDialogTitleBar>().First().OnClose?.Invoke(); Tick(0); }

        /// <summary>Clicks a slot of the dialog's slot grid (or of the hotbar when hotbar is true) with the mouse-held stack.</summary>
        public void ClickSlot(int slotId, bool hotbar = false)
        {
            var mouse = ClientPlayer.InventoryManager.MouseItemSlot;
            if (hotbar)
            {
                var packet = ClientPlayer.Inventories.Hotbar.ActivateSlot(slotId, mouse);
                Client.SendPacketClient(packet);
            }
            else Elements<GuiElementItemSlotGrid>().First().ClickSlot(slotId, mouse);
            Tick(0);
        }
    }
}
