/*
 * Lets a client ask the server to open a bag lying in a ground-storage block entity, either from
 * the B hotkey or by interacting while the pick-block key is held. Both client paths work out
 * which cell of the block entity was aimed at, check that it holds a bag and send an OpenReq. The
 * server repeats those checks, builds an InventoryHeldBagOnGround over the bag's slot, opens it
 * for the player and replies with an OpenAck carrying the inventory id. The client then builds a
 * matching inventory under that same id and shows it in a GuiDialogGroundBag. Block entity
 * inventories and cell lookups are reached through reflection, so any block entity with an
 * Inventory property or a GetSlotAt method is tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using ProtoBuf;

namespace BackpackGroundAccess
{
    public class BackpackGroundAccessModSystem : ModSystem
    {
        /// <summary>
        /// Shared by channel registration in Start and by the block behavior, which looks the
        /// client channel up by this code.
        /// </summary>
        private const string ChannelCode = "backpackgroundaccess";

        private ICoreAPI api;
        /// <summary>
        /// Only one of these two channels is set, depending on the side Start runs on; the other
        /// stays null.
        /// </summary>
        private IServerNetworkChannel serverCh;
        private IClientNetworkChannel clientCh;

        /// <summary>
        /// The one bag dialog the client has open. The dialog's close callback clears it, and the
        /// hotkey uses it to toggle the dialog shut.
        /// </summary>
        private GuiDialogGroundBag clientOpenDlg;
        /// <summary>
        /// Server-side open views keyed by inventory id. A newer open under the same id replaces
        /// the older entry, and an entry is removed when its own inventory closes.
        /// </summary>
        private readonly Dictionary<string, InventoryHeldBagOnGround> serverOpen =
            new Dictionary<string, InventoryHeldBagOnGround>();

        [ProtoContract]
        private class OpenReq
        {
            [ProtoMember(1)] public BlockPos Pos = new BlockPos(0);
            /// <summary>
            /// Cell of the block entity's inventory the client aimed at. A negative value makes the
            /// server skip straight to searching for the first bag.
            /// </summary>
            [ProtoMember(2)] public int CellIndex;
        }

        [ProtoContract]
        private class OpenAck
        {
            [ProtoMember(1)] public BlockPos Pos = new BlockPos(0);
            /// <summary>
            /// The cell the server actually used, which can differ from the request after its
            /// fallback search.
            /// </summary>
            [ProtoMember(2)] public int CellIndex;
            /// <summary>
            /// Lets the client open its inventory under the same id the server opened.
            /// </summary>
            [ProtoMember(3)] public string InvId = string.Empty;
        }

        public override void Start(ICoreAPI api)
        {
            this.api = api;
            // Registered on both sides so blocks that list this behavior code get it in either
            // world.
            api.RegisterBlockBehaviorClass("GroundBagOpener", typeof(BlockBehaviorGroundBagOpener));

            // The same message types are registered in the same order on both sides.
            var ch = api.Network.RegisterChannel(ChannelCode)
                            .RegisterMessageType<OpenReq>()
                            .RegisterMessageType<OpenAck>();

            if (api.Side == EnumAppSide.Server)
            {
                serverCh = ch as IServerNetworkChannel;
                serverCh.SetMessageHandler<OpenReq>(OnServerOpenReq);
            }
            else
            {
                clientCh = ch as IClientNetworkChannel;
                clientCh.SetMessageHandler<OpenAck>(OnClientOpenAck);

                var capi = api as ICoreClientAPI;
                capi.Input.RegisterHotKey("bgopen", "Backpack Ground Open (fallback)", GlKeys.B, HotkeyType.CharacterControls);
                // Pressing the key while a dialog is open closes it instead, so B toggles.
                capi.Input.SetHotKeyHandler("bgopen", kc =>
                {
                    if (clientOpenDlg != null) { clientOpenDlg.TryClose(); return true; }
                    TryOpenUnderCrosshair(capi);
                    return true;
                });
            }
        }

        // ---------------- Server ----------------

        private void OnServerOpenReq(IServerPlayer fromPlayer, OpenReq req)
        {
            // The server repeats the client's checks itself instead of relying on them.
            if (req?.Pos == null) return;

            var plrEntity = fromPlayer?.Entity;
            if (plrEntity == null) return;
            // Measured from the player to the block centre. For a player at x=10.5 and the block
            // at x=14 (centre 14.5), the distance is exactly 4 and the request passes, while 4.01
            // is rejected. This matches CanPlayerAccess and the dialog's auto-close.
            if (plrEntity.Pos.XYZ.DistanceTo(req.Pos.ToVec3d().Add(0.5, 0.5, 0.5)) > 4.0) return;

            // A bag inside a land claim opens only for players who may use blocks there.
            if (!api.World.Claims.TryAccess(fromPlayer, req.Pos, EnumBlockAccessFlags.Use)) return;

            var be = api.World.BlockAccessor.GetBlockEntity(req.Pos);
            if (be == null) return;

            ItemSlot bagSlot = null;
            int idx = req.CellIndex;

            // Prefers the requested cell. If that cell has no slot, it searches for the first bag,
            // and idx is updated so the ack reports the cell really used.
            if (idx >= 0)
                bagSlot = TryGetGroundSlotAt(be, idx);

            if (bagSlot == null)
            {
                idx = TryFindFirstBackpackSlotIndex(be);
                if (idx >= 0) bagSlot = TryGetGroundSlotAt(be, idx);
            }

            // Both IsBackpack and IHeldBag are required, because IsBackpack alone also accepts
            // items that only match by name or attributes.
            if (bagSlot == null || bagSlot.Empty) return;
            if (!IsBackpack(bagSlot.Itemstack)) return;

            var held = bagSlot.Itemstack?.Collectible?.GetCollectibleInterface<IHeldBag>();
            if (held == null) return;

            // One id per position, cell and player, so two players opening the same bag get
            // separate views.
            var invId = BuildInvId(req.Pos, idx, fromPlayer.PlayerUID);
            // The view edits the bag stack inside the ground slot itself. Each edit calls
            // TryMarkBeDirty on the host block entity.
            var inv = new InventoryHeldBagOnGround(invId, api, bagSlot, req.Pos, () => TryMarkBeDirty(be));
            inv.OnInventoryClosed += _ =>
            {
                // Removes the entry only while it still points to this inventory, so an older view
                // closing cannot drop a newer one registered under the same id.
                if (serverOpen.TryGetValue(invId, out var cur) && cur == inv) serverOpen.Remove(invId);
            };
            serverOpen[invId] = inv;

            // Opened before the ack is sent, so the server side holds the inventory before the
            // client learns its id.
            fromPlayer.InventoryManager.OpenInventory(inv);

            serverCh.SendPacket(new OpenAck { Pos = req.Pos, CellIndex = idx, InvId = invId }, fromPlayer);
        }

        // ---------------- Client ----------------

        private void OnClientOpenAck(OpenAck ack)
        {
            var capi = api as ICoreClientAPI;

            // The client resolves the slot again from its own copy of the block entity. It uses
            // the same fallback as the server when the acked cell is missing or empty.
            var be = capi.World.BlockAccessor.GetBlockEntity(ack.Pos);
            if (be == null) return;

            ItemSlot bagSlot = TryGetGroundSlotAt(be, ack.CellIndex);
            if (bagSlot == null || bagSlot.Empty)
            {
                int idx = TryFindFirstBackpackSlotIndex(be);
                if (idx >= 0) bagSlot = TryGetGroundSlotAt(be, idx);
            }

            if (bagSlot == null || bagSlot.Empty) return;
            if (!IsBackpack(bagSlot.Itemstack)) return;

            var held = bagSlot.Itemstack?.Collectible?.GetCollectibleInterface<IHeldBag>();
            if (held == null) return;

            var inv = new InventoryHeldBagOnGround(ack.InvId, api, bagSlot, ack.Pos, () => TryMarkBeDirty(be));
            capi.World.Player.InventoryManager.OpenInventory(inv);

            // Closing the previous dialog runs its callback, which nulls clientOpenDlg before the
            // new dialog is stored below.
            clientOpenDlg?.TryClose();

            var name = bagSlot.Itemstack?.GetName() ?? Lang.Get("Backpack");
            // The callback clears clientOpenDlg when this dialog closes, so the next hotkey press
            // opens rather than closes.
            var dlg = new GuiDialogGroundBag(inv, ack.Pos, capi, name, () => clientOpenDlg = null);
            clientOpenDlg = dlg;
            dlg.TryOpen();
        }

        // ---------------- Hotkey fallback ----------------

        private void TryOpenUnderCrosshair(ICoreClientAPI capi)
        {
            var bsel = capi.World.Player?.CurrentBlockSelection;
            if (bsel == null) return;

            var be = capi.World.BlockAccessor.GetBlockEntity(bsel.Position);
            if (be == null) return;

            var typeName = be.GetType().FullName ?? "";
            // Only block entities whose type name mentions GroundStorage or GroundStorable, or
            // that pass HasGroundStorageSlots, are considered.
            bool isGroundLike = typeName.IndexOf("GroundStorage", StringComparison.OrdinalIgnoreCase) >= 0
                             || typeName.IndexOf("GroundStorable", StringComparison.OrdinalIgnoreCase) >= 0
                             || HasGroundStorageSlots(be);
            if (!isGroundLike) return;

            int cellIndex = ResolveCellIndex(be, bsel);
            if (cellIndex < 0)
            {
                cellIndex = TryFindFirstBackpackSlotIndex(be);
                if (cellIndex < 0) return;
            }

            var slot = TryGetGroundSlotAt(be, cellIndex);
            if (slot == null || slot.Empty) return;

            var stack = slot.Itemstack;
            bool isBag = IsBackpack(stack);
            var held = stack?.Collectible?.GetCollectibleInterface<IHeldBag>();
            if (held == null || !isBag) return;

            // Sends a copy of the position rather than the selection's own BlockPos instance.
            clientCh.SendPacket(new OpenReq { Pos = bsel.Position.Copy(), CellIndex = cellIndex });
        }

        // ---------------- Helpers ----------------

        private static bool IsBackpack(ItemStack stack)
        {
            // Checks three tests in order: the IHeldBag interface, an attachableToEntity attribute
            // with categoryCode "backpack", then substrings of the code path. Any exception while
            // reading attributes is swallowed, and the path test runs instead.
            var coll = stack?.Collectible;
            if (coll == null) return false;

            if (coll.GetCollectibleInterface<IHeldBag>() != null) return true;

            try
            {
                var attrs = coll.Attributes;
                if (attrs != null)
                {
                    var ate = attrs["attachableToEntity"];
                    if (ate.Exists && ate["categoryCode"].AsString("").Equals("backpack", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }

            var p = coll.Code?.Path ?? "";
            // For example, a path ending in "-bag" counts as a backpack even with no interface or
            // attribute.
            return p.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("miningbag", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("basket", StringComparison.OrdinalIgnoreCase) >= 0
                || p.EndsWith("-bag", StringComparison.OrdinalIgnoreCase);
        }

        private static ItemSlot TryGetGroundSlotAt(BlockEntity be, int cellIndex)
        {
            // Tries the Inventory property first, with a bounds check. If the index is out of
            // range or there is no inventory, it falls through to a GetSlotAt(int) method. It
            // returns null if neither exists, and has no try/catch of its own.
            var inv = be.GetType().GetProperty("Inventory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(be) as IInventory;
            if (inv != null && cellIndex >= 0 && cellIndex < inv.Count)
                return inv[cellIndex];

            var m = be.GetType().GetMethod("GetSlotAt", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(int) }, null);
            if (m != null) return m.Invoke(be, new object[] { cellIndex }) as ItemSlot;

            return null;
        }

        /// <summary>
        /// Returns the first non-empty slot that passes both IsBackpack and IHeldBag. It returns -1
        /// when there is no inventory, no such slot, or an exception is thrown.
        /// </summary>
        private static int TryFindFirstBackpackSlotIndex(BlockEntity be)
        {
            try
            {
                var inv = be.GetType().GetProperty("Inventory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(be) as IInventory;
                if (inv == null) return -1;
                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    if (slot == null || slot.Empty) continue;
                    var st = slot.Itemstack;
                    if (!IsBackpack(st)) continue;
                    var held = st?.Collectible?.GetCollectibleInterface<IHeldBag>();
                    if (held == null) continue;
                    return i;
                }
            }
            catch { }
            return -1;
        }

        private static bool HasGroundStorageSlots(BlockEntity be)
        {
            try
            {
                var inv = be.GetType().GetProperty("Inventory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(be) as IInventory;
                if (inv == null) return false;

                // An inventory type named with Ground or Grid passes even with zero slots. Any
                // other inventory passes only if it has at least one slot.
                var fullName = inv.GetType().FullName ?? "";
                if (fullName.IndexOf("Ground", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (fullName.IndexOf("Grid", StringComparison.OrdinalIgnoreCase) >= 0) return true;

                return inv.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// First tries GetCellIndexAt and GetSlotIndexAt with the hit position as Vec3d, then as
        /// Vec3f, then with the whole selection. The first int returned wins, even a negative one.
        /// Otherwise it uses SelectionBoxIndex when that is in range. For example, with 4 slots and
        /// none of these methods, box 2 gives 2 and box 5 gives -1.
        /// </summary>
        private static int ResolveCellIndex(BlockEntity be, BlockSelection bsel)
        {
            var t = be.GetType();
            var hit = bsel.HitPosition;

            object TryInvoke(string name, Type argType, object arg)
            {
                // Returns null when the method is missing or throws. Callers ignore any result
                // that is not an int.
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { argType }, null);
                if (m == null) return null;
                try { return m.Invoke(be, new[] { arg }); } catch { return null; }
            }

            // 1) Try methods that take Vec3d, Vec3f, or BlockSelection
            {
                string[] names = { "GetCellIndexAt", "GetSlotIndexAt" };
                for (int n = 0; n < names.Length; n++)
                {
                    var r = TryInvoke(names[n], typeof(Vec3d), hit);
                    if (r is int i) return i;
                }

                var f = new Vec3f((float)hit.X, (float)hit.Y, (float)hit.Z);
                for (int n = 0; n < names.Length; n++)
                {
                    var r = TryInvoke(names[n], typeof(Vec3f), f);
                    if (r is int i) return i;
                }

                for (int n = 0; n < names.Length; n++)
                {
                    var r = TryInvoke(names[n], typeof(BlockSelection), bsel);
                    if (r is int i) return i;
                }
            }

            // 2) Fallback by SelectionBoxIndex
            try
            {
                var inv = t.GetProperty("Inventory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(be) as IInventory;
                if (inv != null && bsel.SelectionBoxIndex >= 0 && bsel.SelectionBoxIndex < inv.Count) return bsel.SelectionBoxIndex;
            }
            catch { }

            return -1;
        }



        private static void TryMarkBeDirty(BlockEntity be)
        {
            // Prefers a parameterless MarkDirty and falls back to MarkDirty(bool) with true. It
            // does nothing if neither exists.
            var m = be.GetType().GetMethod("MarkDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null) { m.Invoke(be, null); return; }
            m = be.GetType().GetMethod("MarkDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
            m?.Invoke(be, new object[] { true });
        }

        /// <summary>
        /// Position 0/100/64/-20, cell 3 and uid "abc" give "groundbag-0.100.64.-20.3-abc".
        /// </summary>
        private static string BuildInvId(BlockPos pos, int cellIndex, string playerUid)
            => $"groundbag-{pos.dimension}.{pos.X}.{pos.Y}.{pos.Z}.{cellIndex}-{playerUid}";

        // ------------ Inventory view of a bag lying on the ground ------------

        private class InventoryHeldBagOnGround : InventoryBase
        {
            private readonly ItemSlot bagSlot;
            private readonly IHeldBag heldBag;
            /// <summary>
            /// Content slots built from the bag stack; their count and order define this
            /// inventory's slot ids.
            /// </summary>
            private readonly List<ItemSlotBagContent> slots = new List<ItemSlotBagContent>();
            private readonly BlockPos hostPos;

            public InventoryHeldBagOnGround(string instanceId, ICoreAPI api, ItemSlot bagSlot, BlockPos hostPos, Action onRequireSave)
                : base("groundbag", instanceId, api)
            {
                this.bagSlot = bagSlot ?? throw new ArgumentNullException(nameof(bagSlot));
                this.hostPos = hostPos;

                heldBag = bagSlot.Itemstack?.Collectible?.GetCollectibleInterface<IHeldBag>();
                if (heldBag == null) throw new InvalidOperationException("Item is not an IHeldBag.");

                // Slots are created from the bag stack and bound to this inventory, starting at
                // slot id 0.
                slots.AddRange(heldBag.GetOrCreateSlots(bagSlot.Itemstack, this, 0, api.World));

                // Each modified slot is written back into the bag stack, then the host block
                // entity is marked dirty. Indices outside the slot list are ignored.
                this.SlotModified += (int i) =>
                {
                    if (i < 0 || i >= slots.Count) return;
                    heldBag.Store(bagSlot.Itemstack, slots[i]);
                    onRequireSave?.Invoke();
                };

                baseWeight = 2.0f;
            }

            /// <summary>
            /// The inventory is dropped from the player's manager once it is closed.
            /// </summary>
            public override bool RemoveOnClose => true;

            public override int Count => slots.Count;

            public override ItemSlot this[int slotId]
            {
                // Out-of-range ids return null. Assignment is refused because the slot set comes
                // from the bag.
                get { if (slotId < 0 || slotId >= slots.Count) return null; return slots[slotId]; }
                set => throw new NotSupportedException();
            }

            /// <summary>
            /// Uses the same 4-block limit as the open request, from the player to the host block
            /// centre, and requires the bag to still lie in its cell. The position argument is not used.
            /// </summary>
            public override bool CanPlayerAccess(IPlayer player, Vintagestory.API.Common.Entities.EntityPos ignored)
            {
                if (player?.Entity == null) return false;
                if (bagSlot.Itemstack?.Collectible?.GetCollectibleInterface<IHeldBag>() != heldBag) return false;
                var playerPos = player.Entity.Pos.XYZ;
                var hostCentre = hostPos.ToVec3d().Add(0.5, 0.5, 0.5);
                return (float)playerPos.DistanceTo(hostCentre) <= 4.0f;
            }

            /// <summary>
            /// The slots are read again from the bag stack first, since another player's view of the
            /// same bag may have changed it.
            /// </summary>
            public override object ActivateSlot(int slotId, ItemSlot sourceSlot)
            {
                slots.Clear();
                slots.AddRange(heldBag.GetOrCreateSlots(bagSlot.Itemstack, this, 0, Api.World));
                return base.ActivateSlot(slotId, sourceSlot);
            }

            /// <summary>
            /// The view persists nothing itself, since contents live in the bag stack through
            /// Store.
            /// </summary>
            public override void FromTreeAttributes(ITreeAttribute tree) { }
            public override void ToTreeAttributes(ITreeAttribute tree) { }
        }

        // ------------ Block behavior to catch pick-block hotkey ------------

        public class BlockBehaviorGroundBagOpener : BlockBehavior
        {
            public BlockBehaviorGroundBagOpener(Block block) : base(block) { }

            public override bool OnBlockInteractStart(
                IWorldAccessor world,
                IPlayer byPlayer,
                BlockSelection blockSel,
                ref EnumHandling handling)
            {
                var capi = world.Api as ICoreClientAPI;
                // Acts only while the pick-block hotkey is held. Plain interaction is left to the
                // block. The server can't read that key; it checks below that it opened the bag.
                if (capi != null && !capi.Input.IsHotKeyPressed("pickblock")) return false;

                var be = world.BlockAccessor.GetBlockEntity(blockSel.Position);
                if (be == null) return false;

                int cellIndex = ResolveCellIndex(be, blockSel);
                if (cellIndex < 0)
                {
                    cellIndex = TryFindFirstBackpackSlotIndex(be);
                    if (cellIndex < 0) return false;
                }

                var slot = TryGetGroundSlotAt(be, cellIndex);
                if (slot == null || slot.Empty) return false;

                var stack = slot.Itemstack;
                if (!IsBackpack(stack)) return false;
                var held = stack?.Collectible?.GetCollectibleInterface<IHeldBag>();
                if (held == null) return false;

                // On the server the open request arrives before this click: while the player has this
                // bag open, the block's normal interaction (which would take the bag) is kept out.
                var sys = world.Api.ModLoader.GetModSystem<BackpackGroundAccessModSystem>();
                if (capi == null && !sys.serverOpen.ContainsKey(BuildInvId(blockSel.Position, cellIndex, byPlayer.PlayerUID))) return false;
                // Stops the block's normal interaction from also running for this click.
                handling = EnumHandling.PreventDefault;
                if (capi == null) return true;
                // The open dialog closes before the request, so its close reaches the server first.
                sys.clientOpenDlg?.TryClose();
                // The channel is looked up by code because this behavior holds no reference to the
                // mod system.
                capi.Network.GetChannel(ChannelCode).SendPacket(new OpenReq
                {
                    Pos = blockSel.Position.Copy(),
                    CellIndex = cellIndex
                });
                return true;
            }
        }
    }
}
