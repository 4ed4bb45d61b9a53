// Stand-in for the game's generic containers (Vintagestory.GameContent): block entities with an inventory that a right
// click opens in a dialog, typed containers sized by their block's attributes, the chest label renderer and the
// animatable behaviour that container lids use.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public enum EnumBlockEntityPacketId { Open = 5000, Close = 5001 }

    public delegate GuiDialogBlockEntity CreateDialogDelegate();

    public abstract class BlockEntityContainer : BlockEntity
    {
        ITreeAttribute loadedInventory;
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        /// <summary>A tree read before Initialize (on loading the world) fills the inventory once it exists.</summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (loadedInventory != null) Inventory.FromTreeAttributes(loadedInventory);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            Inventory.SlotModified += OnContainerSlotModified;
        }

        void OnContainerSlotModified(int slotId)
        {
            if (Api.Side == EnumAppSide.Server) MarkDirty();
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            if (tree.GetTreeAttribute("inventory") is not { } inv) return;
            if (Inventory?.Api != null) Inventory.FromTreeAttributes(inv);
            else loadedInventory = inv;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inv = new TreeAttribute();
            Inventory.ToTreeAttributes(inv);
            tree["inventory"] = inv;
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
    }

    public abstract class BlockEntityOpenableContainer : BlockEntityContainer, IBlockEntityInteractable
    {
        protected GuiDialogBlockEntity invDialog;

        public virtual bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel) => true;

        /// <summary>Opens the dialog and the inventory on the client and tells the server; a second call closes them.</summary>
        protected void toggleInventoryDialogClient(IPlayer byPlayer, CreateDialogDelegate onCreateDialog)
        {
            var capi = (ICoreClientAPI)Api;
            if (invDialog != null) { invDialog.TryClose(); return; }
            invDialog = onCreateDialog();
            invDialog.OnClosed += () =>
            {
                invDialog = null;
                capi.Network.SendBlockEntityPacket(Pos, (int)EnumBlockEntityPacketId.Close);
                byPlayer.InventoryManager.CloseInventory(Inventory);
            };
            invDialog.TryOpen();
            capi.Network.SendBlockEntityPacket(Pos, (int)EnumBlockEntityPacketId.Open);
            byPlayer.InventoryManager.OpenInventory(Inventory);
        }

        public override void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
        {
            if (packetid == (int)EnumBlockEntityPacketId.Open) player.InventoryManager.OpenInventory(Inventory);
            if (packetid == (int)EnumBlockEntityPacketId.Close) player.InventoryManager.CloseInventory(Inventory);
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            invDialog?.TryClose();
        }
    }

    /// <summary>A container whose slots and dialog columns come from its block's attributes, per type.</summary>
    public class BlockEntityGenericTypedContainer : BlockEntityOpenableContainer
    {
        public string type = "normal-generic";
        public float MeshAngle;
        public int quantitySlots = 16;
        public int quantityColumns = 4;
        protected InventoryGeneric inventory;

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "chest";
        public virtual string DialogTitle => Block?.GetPlacedBlockName(Api.World, Pos);

        public override void Initialize(ICoreAPI api)
        {
            Api = api;
            if (inventory == null) InitInventory(Block);
            base.Initialize(api);
        }

        protected virtual void InitInventory(Block block)
        {
            quantitySlots = block?.Attributes?["quantitySlots"][type].AsInt(quantitySlots) ?? quantitySlots;
            quantityColumns = block?.Attributes?["quantityColumns"][type].AsInt(quantityColumns) ?? quantityColumns;
            inventory = new InventoryGeneric(quantitySlots, null, null, null);
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            type = byItemStack?.Attributes.GetString("type") ?? Block.Attributes?["defaultType"].AsString(type) ?? type;
            base.OnBlockPlaced(byItemStack);
        }

        /// <summary>On the client: toggles the dialog; an animatable lid or door opens while it is open.</summary>
        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (Api.Side != EnumAppSide.Client) return true;
            var animUtil = GetBehavior<BEBehaviorAnimatable>()?.animUtil;
            toggleInventoryDialogClient(byPlayer, () =>
            {
                var dialog = new GuiDialogBlockEntityInventory(DialogTitle, Inventory, Pos, quantityColumns, (ICoreClientAPI)Api);
                dialog.OnClosed += () => animUtil?.StopAnimation("lidopen");
                return dialog;
            });
            if (invDialog != null) animUtil?.StartAnimation(new AnimationMetaData { Code = "lidopen" });
            return true;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            type = tree.GetString("type", type);
            MeshAngle = tree.GetFloat("meshAngle", MeshAngle);
            base.FromTreeAttributes(tree, worldForResolving);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("type", type);
            tree.SetFloat("meshAngle", MeshAngle);
        }
    }

    public class BlockGenericTypedContainer : Block
    {
        /// <summary>The container faces the player who places it, in quarter turns.</summary>
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityGenericTypedContainer be && byPlayer != null)
                be.MeshAngle = (float)Math.Round((byPlayer.Entity.Pos.Yaw + GameMath.PI) / GameMath.PIHALF) * GameMath.PIHALF % GameMath.TWOPI;
            return true;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) =>
            new[] { new WorldInteraction { ActionLangCode = "blockhelp-chest-open", MouseButton = EnumMouseButton.Right } };
    }

    public class GuiDialogBlockEntity : GuiDialogGeneric
    {
        public InventoryBase Inventory;
        public BlockPos BlockEntityPosition;

        public GuiDialogBlockEntity(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(dialogTitle, capi)
        {
            Inventory = inventory;
            BlockEntityPosition = blockEntityPos;
        }

        protected void DoSendPacket(object p) => capi.Network.SendPacketClient(p);
    }

    public class GuiDialogBlockEntityInventory : GuiDialogBlockEntity
    {
        public GuiDialogBlockEntityInventory(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, int cols, ICoreClientAPI capi)
            : base(dialogTitle, inventory, blockEntityPos, capi)
        {
            // All rows are laid out at once with no scroll bar, unlike the game's inventory
            // dialog, which scrolls a long grid; rows round up, so 20 slots in 4 columns give 5
            // rows, 192 by 240 pixels.
            var bounds = ElementBounds.Fixed(0, 30, cols * 48, (inventory.Count + cols - 1) / cols * 48);
            SingleComposer = capi.Gui.CreateCompo("blockentityinventory" + blockEntityPos, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(dialogTitle, () => TryClose())
                .AddItemSlotGrid(inventory, DoSendPacket, cols, bounds, "slotgrid")
                .Compose();
        }
    }

    public class TextAreaConfig
    {
        public int MaxWidth = 160;
        public int MaxLines = 1;
    }

    /// <summary>Lets the player write a block entity's text; Save sends it to the server as block-entity packet 1000.</summary>
    public class GuiDialogBlockEntityTextInput : GuiDialogGeneric
    {
        public Action<string> OnTextChanged;
        public Action OnCloseCancel;
        readonly BlockPos blockEntityPos;
        bool saved;

        public GuiDialogBlockEntityTextInput(string DialogTitle, BlockPos blockEntityPos, string text, ICoreClientAPI capi, TextAreaConfig signConfig) : base(DialogTitle, capi)
        {
            this.blockEntityPos = blockEntityPos;
            SingleComposer = capi.Gui.CreateCompo("blockentitytexteditordialog", ElementStdBounds.AutosizedMainDialog)
                .AddDialogTitleBar(DialogTitle, () => TryClose())
                .AddTextInput(ElementBounds.Fixed(0, 30, signConfig.MaxWidth, 20), t => OnTextChanged?.Invoke(t), CairoFont.WhiteSmallText(), "text")
                .AddSmallButton("Cancel", () => TryClose(), ElementBounds.Fixed(0, 60, 80, 20))
                .AddSmallButton("Save", OnSave, ElementBounds.Fixed(100, 60, 80, 20))
                .Compose();
            SingleComposer.GetTextInput("text").Text = text ?? "";
        }

        bool OnSave()
        {
            saved = true;
            capi.Network.SendBlockEntityPacket(blockEntityPos, 1000, System.Text.Encoding.UTF8.GetBytes(SingleComposer.GetTextInput("text").GetText()));
            return TryClose();
        }

        public override void OnGuiClosed()
        {
            if (!saved) OnCloseCancel?.Invoke();
        }
    }

    public class ModelTransform
    {
        public Vec3f Translation = new();
        public Vec3f ScaleXYZ = new(1, 1, 1);
    }

    /// <summary>Draws a chest's label text on a quad in front of it.</summary>
    public class ChestLabelRenderer : IRenderer
    {
        ICoreClientAPI api;
        BlockPos pos;
        LoadedTexture loadedTexture;
        Matrixf ModelMat = new();
        float rotY;
        float QuadWidth = 0.9f;
        float QuadHeight = 0.45f;
        /// <summary>
        /// An empty mesh ref that stays empty; the game's label renderer uploads a quad mesh here,
        /// so in this stub RenderMesh is given nothing to draw.
        /// </summary>
        MeshRef quadModelRef = new();
        public string Text;
        public int Color;

        public ChestLabelRenderer(BlockPos pos, ICoreClientAPI api)
        {
            this.api = api;
            this.pos = pos;
            api.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "chestlabel");
        }

        public double RenderOrder => 0.5;
        public int RenderRange => 24;

        public void SetNewText(string text, int color)
        {
            Text = text;
            Color = color;
            // No text is drawn into a texture here: the id is only the low 16 bits of the text's
            // hash, and the size is 8 by 16 pixels for each character, whereas the game renders
            // the label text into a real texture.
            loadedTexture = string.IsNullOrEmpty(text) ? null : new LoadedTexture { TextureId = text.GetHashCode() & 0xffff, Width = 8 * text.Length, Height = 16 };
        }

        public void SetRotation(float radY) => rotY = radY;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (loadedTexture == null) return;
            var camPos = api.World.Player.Entity.CameraPos;
            var prog = api.Render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            prog.Tex2D = loadedTexture.TextureId;
            prog.ModelMatrix = ModelMat.Identity().Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                .Translate(0.5f, 0.5f, 0.5f).RotateY(rotY + GameMath.PI).Translate(-0.5, -0.5, -0.5)
                .Translate(0.5f, 0.35f, 0.0925f).Scale(0.45f * QuadWidth, 0.45f * QuadHeight, 0.45f * QuadWidth).Values;
            api.Render.RenderMesh(quadModelRef);
            prog.Stop();
        }

        /// <summary>
        /// Only unregisters and drops the reference; unlike the game's renderer, this stub frees
        /// neither a texture nor a mesh.
        /// </summary>
        public void Dispose()
        {
            api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
            loadedTexture = null;
        }
    }

    public class AnimationMetaData
    {
        public string Code;
    }

    public interface IAnimator
    {
        int ActiveAnimationCount { get; }
    }

    public class Animator : IAnimator
    {
        public readonly HashSet<string> Running = new();
        public int ActiveAnimationCount => Running.Count;
    }

    /// <summary>
    /// Nothing is played in this stub: starting only records the code in the map and in the
    /// Animator's set, which ActiveAnimationCount counts, and stopping removes it; the game's
    /// AnimationUtil runs the shape's keyframed animation.
    /// </summary>
    public class AnimationUtil
    {
        public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new();
        public IAnimator animator;

        public bool StartAnimation(AnimationMetaData meta)
        {
            activeAnimationsByAnimCode[meta.Code] = meta;
            animator ??= new Animator();
            ((Animator)animator).Running.Add(meta.Code);
            return true;
        }

        public void StopAnimation(string code)
        {
            activeAnimationsByAnimCode.Remove(code);
            (animator as Animator)?.Running.Remove(code);
        }
    }

    /// <summary>Gives a block entity animations (a container's lid or doors).</summary>
    public class BEBehaviorAnimatable : BlockEntityBehavior
    {
        public AnimationUtil animUtil = new();
        public BEBehaviorAnimatable(BlockEntity blockentity) : base(blockentity) { }
    }
}
