/*
 * Runs a two-block workbench that copies a chiseled block. On the server, every slot change
 * re-checks the inputs. While at least one player is marked as crafting, a 100 ms tick advances
 * progress until MaxCraftingTime. It then puts one copy in the output and consumes materials.
 * Right-clicks on the right half are forwarded to the left half, which opens the inventory and
 * tells the client to open its dialog. Crafting players are tracked by UID with a timestamp,
 * expire after a second without a refresh, and reach clients as client ids in the tree attributes,
 * where they drive the looping chisel sound.
 */
using System.Linq;
using System.Collections.Generic;
using workbenchexpansion.src.inventory;
using workbenchexpansion.src.Gui;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using SharedLibrary;

namespace workbenchexpansion.src.blockentity
{
    internal class BeWorkbenchExtended : BlockEntityOpenableContainer
    {
        /// <summary>
        /// On the server this is set only by FindMatchingRecipe, to 0 or 1. On the client it is
        /// read from the synced tree.
        /// </summary>
        private float craftSpeed = 1f;

        /// <summary>
        /// Holds inputCraftTime as it was at the last 500 ms tick, so Every500ms can tell whether
        /// progress moved since then.
        /// </summary>
        public float prevInputCraftTime;
        public float inputCraftTime;
        public bool copyChiseledBlock;

        protected InventoryWorkbenchExtended inventory;
        protected ILoadedSound ambientSound;

        /// <summary>
        /// Maps player UID to the world's ElapsedMilliseconds at the last SetPlayerCrafting(true)
        /// call. Every500ms drops entries older than 1000 ms.
        /// </summary>
        private Dictionary<string, long> craftingPlayers = new Dictionary<string, long>();

        protected GuiDialogBlockEntityWorkbenchExtended clientDialog;

        public Block OwnBlock { get; private set; }

        public bool IsLeftPart()
        {
            return OwnBlock.Variant["part"] == "left";
        }

        public float CraftSpeed
        {
            get
            {
                // Returns 0 while nobody is crafting, so Every100ms only advances progress with at
                // least one active player. That also guarantees CraftCopyChiseledBlock has a
                // player to take from the dictionary.
                if (craftingPlayers.Count <= 0) return 0;
                return craftSpeed;
            }
        }

        public virtual string DialogTitle
        {
            get { return Lang.Get(WorkbenchExpansionMod.MOD_ID + "dialog-extended-workbench-title"); }
        }

        public override InventoryBase Inventory => inventory;

        public override string InventoryClassName => "extended-workbench";

        public BeWorkbenchExtended()
        {
            // The inventory is built without id or api. Initialize supplies the position and a
            // coordinate-based id through LateInitialize.
            inventory = new InventoryWorkbenchExtended(null, null);
            inventory.SlotModified += OnSlotModified;
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            OwnBlock = api.World.BlockAccessor.GetBlock(Pos);

            inventory.pos = Pos;
            inventory.LateInitialize("extended-workbench-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);

            // On the server, FromTreeAttributes returns before restoring copyChiseledBlock and
            // craftSpeed, so the recipe state is recomputed here from the loaded slots.
            if (inventory.HasChiseledBlockOnInputZero)
            {
                inventory.UpdateChisselCopyRequirements();
                if (api.Side == EnumAppSide.Server)
                {
                    FindMatchingRecipe();
                }
            }

            RegisterGameTickListener(Every100ms, 100);
            RegisterGameTickListener(Every500ms, 500);

            if (ambientSound == null && api.Side == EnumAppSide.Client)
            {
                // The sound exists only on the client. It sits at the block's horizontal centre,
                // 0.25 above its base, and loops until stopped.
                ambientSound = ((IClientWorldAccessor)Api.World).LoadSound(new SoundParams()
                {
                    Location = new AssetLocation("workbenchexpansion:sounds/chiselsound.ogg"),
                    ShouldLoop = true,
                    Position = Pos.ToVec3f().Add(0.5f, 0.25f, 0.5f),
                    DisposeOnFinish = false,
                    Volume = 0.75f
                });
            }
        }

        public void SetPlayerCrafting(IPlayer player, bool playerCrafting)
        {
            if (playerCrafting)
            {
                // Repeated calls only refresh the timestamp, which keeps the player from expiring
                // in Every500ms.
                craftingPlayers[player.PlayerUID] = Api.World.ElapsedMilliseconds;
            }
            else
            {
                craftingPlayers.Remove(player.PlayerUID);
            }

            UpdateCraftingState();
        }

        private bool prevCraftState;

        private void UpdateCraftingState()
        {
            if (Api?.World == null) return;

            bool craftingState = craftingPlayers.Count > 0;

            // Acts only when the state changes between nobody and somebody crafting. The sound
            // starts only if a copy recipe is also active; any other transition stops it.
            if (craftingState != prevCraftState)
            {
                if (craftingState && copyChiseledBlock)
                {
                    ambientSound?.Start();
                }
                else
                {
                    ambientSound?.Stop();
                }

                if (Api.Side == EnumAppSide.Server)
                {
                    // Marking dirty on the server resends the tree, including the crafting client
                    // ids, so clients can switch their sound too.
                    MarkDirty(false);
                }
            }

            prevCraftState = craftingState;
        }

        private void Every500ms(float dt)
        {
            if (Api.Side == EnumAppSide.Server)
            {
                // Checked only while crafting or when progress changed since the last tick. It
                // marks dirty at most once per tick, however many slots match.
                if (CraftSpeed > 0 || prevInputCraftTime != inputCraftTime)
                {
                    foreach (var slot in Inventory.Slots)
                    {
                        if (slot.Itemstack?.Collectible.GrindingProps != null)
                        {
                            MarkDirty(false);
                            break;
                        }
                    }
                }
            }
            prevInputCraftTime = inputCraftTime;

            foreach (var crafter in craftingPlayers)
            {
                // Removing inside the foreach is followed by an immediate return, so at most one
                // expired player is dropped per tick and the enumeration never continues over a
                // modified dictionary.
                if (Api.World.ElapsedMilliseconds - crafter.Value > 1000)
                {
                    craftingPlayers.Remove(crafter.Key);
                    return;
                }
            }
        }

        private void Every100ms(float dt)
        {
            if (Api.Side == EnumAppSide.Client) return;

            var curspeed = CraftSpeed;

            if (copyChiseledBlock && curspeed > 0)
            {
                // Example: at speed 1 with dt near 0.1 s, it takes about 40 ticks to reach the
                // 4-second MaxCraftingTime.
                inputCraftTime += dt * curspeed;
                if (inputCraftTime >= MaxCraftingTime())
                {
                    CraftRecipe();
                    ResetCraftTime();
                }
                MarkDirty(false);
            }
        }

        private void CraftCopyChiseledBlock()
        {
            // The input stack is cloned and cut to size 1, so slot 0 keeps its block and each
            // cycle yields one copy. Material use is attributed to the first player key in the
            // dictionary.
            ItemStack stack = inventory[0].Itemstack.Clone();
            stack.StackSize = 1;
            inventory.FillOutput(stack, Pos);
            inventory.ConsumeMaterialsCopyChiselBlock(1, 20, Api.World.PlayerByUid(craftingPlayers.Keys.First()));
        }

        private void CraftRecipe()
        {
            if (copyChiseledBlock)
            {
                CraftCopyChiseledBlock();
            }

            Api?.World?.Logger.VerboseDebug("Crafting finished");
        }

        public override void CreateBehaviors(Block block, IWorldAccessor worldForResolve)
        {
            base.CreateBehaviors(block, worldForResolve);
        }

        private void ResetCraftTime()
        {
            inputCraftTime = 0;
        }

        private void OnSlotModified(int slotId)
        {
            // Only a change to slot 0 can alter the copy requirements, and only when it holds a
            // chiseled block.
            if (slotId == 0 && inventory.HasChiseledBlockOnInputZero)
            {
                inventory.UpdateChisselCopyRequirements();
            }

            // The client refreshes its progress bar, while the server re-evaluates the inputs.
            // Both sides then reset progress, so any slot change restarts the timer, including the
            // output fill during a craft.
            if (Api is ICoreClientAPI)
            {
                clientDialog?.Update(inputCraftTime, MaxCraftingTime());
            }
            else if (Api is ICoreServerAPI)
            {
                FindMatchingRecipe();
            }

            ResetCraftTime();
            MarkDirty(false);
        }

        private void FindMatchingRecipe()
        {

            // Both values are cleared first, so they end up true and 1 only when all three input
            // checks pass, and false and 0 otherwise.
            copyChiseledBlock = false;

            craftSpeed = 0f;

            if (inventory.HasChiseledBlockOnInputZero && inventory.HasChiselToolOnInputOne && inventory.HasCopyMaterials())
            {
                copyChiseledBlock = true;
                craftSpeed = 1f;
            }
        }

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            // If it is the right part forward to left part
            if (Api.World is IServerWorldAccessor && !IsLeftPart())
            {
                // Takes the facing from the last code part of the clicked block, steps one
                // position toward the left part, and re-runs the click there so only the left
                // entity opens anything.
                BlockFacing facing = BlockFacing.FromCode(Api.World.BlockAccessor.GetBlock(blockSel.Position).LastCodePart());
                BlockSelection newSelection = blockSel.Clone();
                newSelection.Position = BlockPosCalculator.GetLeftToRightPositionHorizontal(-1, 0, facing, blockSel.Position);
              
                return (Api.World.BlockAccessor.GetBlockEntity(newSelection.Position) as BeWorkbenchExtended).OnPlayerRightClick(byPlayer, newSelection);


            }

            // Sends the Open packet, which makes the client build its dialog, and opens the
            // inventory for the player on the server.
            if (Api.World is IServerWorldAccessor && IsLeftPart())
            {
                (Api as ICoreServerAPI).Network.SendBlockEntityPacket(
                    (IServerPlayer)byPlayer,
                    Pos,
                    (int)EnumBlockEntityPacketId.Open,
                    null
                );
                byPlayer.InventoryManager.OpenInventory(inventory);

                MarkDirty(false);
            }

            return true;
        }

        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            if (packetid == (int)EnumBlockEntityPacketId.Open)
            {
                // An Open packet is ignored while the dialog is already open. OnClosed nulls the
                // field, so a later packet builds a fresh dialog.
                if (clientDialog == null || !clientDialog.IsOpened())
                {
                    SyncedTreeAttribute tree = new SyncedTreeAttribute();

                    clientDialog = new GuiDialogBlockEntityWorkbenchExtended(DialogTitle, Inventory, Pos, tree, Api as ICoreClientAPI);

                    clientDialog.TryOpen();
                    clientDialog.OnClosed += () => { clientDialog = null; };
                    clientDialog.Update(inputCraftTime, MaxCraftingTime());
                }
            }

            if (packetid == (int)EnumBlockEntityPacketId.Close)
            {
                (Api.World as IClientWorldAccessor).Player.InventoryManager.CloseInventory(Inventory);
            }
        }

        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            // Ids below 1000 are inventory interactions handled by the inventory's network util.
            // Marking the chunk modified makes the slot changes persist.
            if (packetid < 1000)
            {
                Inventory.InvNetworkUtil.HandleClientPacket(player, packetid, data);

                // Tell server to save this chunk to disk again
                Api.World.BlockAccessor.GetChunkAtBlockPos(Pos).MarkModified();
                return;
            }

            if (packetid == (int)EnumBlockEntityPacketId.Close)
            {
                player.InventoryManager?.CloseInventory(Inventory);
            }
        }

        private void SetDialogValues(ITreeAttribute dialogTree)
        {
            dialogTree.SetString("outputText", inventory.GetOutputText());
            // The dialog reads these keys: the inventory's output text, and 1 or 0 depending on
            // whether slot 0 holds a chiseled block.
            dialogTree.SetInt("isChisselCopy", inventory.HasChiseledBlockOnInputZero == true ? 1 : 0);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory"));
            inventory.migrateOldSlots();
            inputCraftTime = tree.GetFloat("inputCraftTime");

            if (Api != null)
            {
                Inventory.AfterBlocksLoaded(Api.World);
            }

            // The crafting fields, dialog refresh and player reconciliation below run on the
            // client only.
            if (Api is not ICoreClientAPI)
            {
                return;
            }

            craftSpeed = tree.GetFloat("craftSpeed");
            copyChiseledBlock = tree.GetBool("copyChiseledBlock");

            if (clientDialog != null)
            {
                SetDialogValues(clientDialog.Attributes);
                clientDialog.Update(inputCraftTime, MaxCraftingTime());
            }

            // Reconciles local crafters with the server's list. Local players absent from it are
            // removed, matched ids are struck off, and leftover ids are added with the current
            // time. Example: local {A with id 3} and tree [3, 5] keeps A and adds the player with
            // id 5.
            List<int> clientIds = new List<int>((tree["clientIdsGrinding"] as IntArrayAttribute).value);

            foreach (var uid in craftingPlayers.Keys.ToArray())
            {
                IPlayer plr = Api.World.PlayerByUid(uid);
                if (plr == null || !clientIds.Contains(plr.ClientId))
                {
                    craftingPlayers.Remove(uid);
                }
                else
                {
                    clientIds.Remove(plr.ClientId);
                }
            }

            for (int j = 0; j < clientIds.Count; j++)
            {
                IPlayer plr = worldForResolving.AllPlayers.FirstOrDefault(p => p.ClientId == clientIds[j]);
                if (plr != null) craftingPlayers.Add(plr.PlayerUID, worldForResolving.ElapsedMilliseconds);
            }

            // Applies the reconciled player count to the ambient sound.
            UpdateCraftingState();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            ITreeAttribute invtree = new TreeAttribute();
            Inventory.ToTreeAttributes(invtree);
            tree["inventory"] = invtree;

            tree.SetFloat("inputCraftTime", inputCraftTime);

            // Only the server writes these two. The client's CraftSpeed still reads 0 whenever its
            // crafter list is empty.
            if (Api.Side == EnumAppSide.Server)
            {
                tree.SetFloat("craftSpeed", 1f);
                tree.SetBool("copyChiseledBlock", copyChiseledBlock);
            }

            // UIDs are sent as client ids, which FromTreeAttributes maps back to players. Crafters
            // whose player cannot be found are left out.
            List<int> clientIds = new List<int>();

            foreach (var crafter in craftingPlayers)
            {
                IPlayer plr = Api.World.PlayerByUid(crafter.Key);
                if (plr != null)
                {
                    clientIds.Add(plr.ClientId);
                }
            }
            tree["clientIdsGrinding"] = new IntArrayAttribute(clientIds.ToArray());
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Removing the block releases the sound and closes and disposes the dialog. Unloading
            // only releases the sound.
            if (ambientSound != null) { ambientSound.Stop(); ambientSound.Dispose(); }
            if (clientDialog != null) { clientDialog.TryClose(); clientDialog?.Dispose(); clientDialog = null; }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            if (ambientSound != null) { ambientSound.Stop(); ambientSound.Dispose(); }
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            base.OnBlockBroken(byPlayer);
        }

        public virtual float MaxCraftingTime()
        {
            // A fixed 4 seconds of progress at speed 1. The method is virtual so subclasses can
            // change the duration.
            return 4f;
        }
    }
}
