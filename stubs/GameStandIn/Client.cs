// Stand-in for the game's Vintagestory.API.Client: client API, input, settings and the GUI. The GUI draws nothing; its
// elements keep their values and call their callbacks when the host clicks, slides, picks or flips them.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// Declares the client's input, settings, render, network and GUI surface. A dialog holds named
    /// composers, and each composer keeps its elements in order and finds keyed ones through a
    /// dictionary. TryOpen and TryClose keep the client's OpenedGuis list in step with the dialog's
    /// opened flag. They fire OnGuiOpened then OnOpened, or the closing pair, only when the state
    /// really changes.
    /// </summary>
    public enum GlKeys { Unknown, ShiftLeft, ShiftRight, ControlLeft, ControlRight, AltLeft, Escape, Enter, Space, Tab,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }
    public enum HotkeyType { GUIOrOtherControls, HelpAndOverlays, CharacterControls, CreativeOrSpectatorTool, CreativeTool, DevTool, MouseModifiers, MouseControls }
    public enum EnumDialogArea { None, LeftTop, LeftMiddle, LeftBottom, LeftFixed, CenterTop, CenterMiddle, CenterBottom, CenterFixed, RightTop, RightMiddle, RightBottom, RightFixed, FixedTop, FixedMiddle, FixedBottom }
    public enum ElementSizing { Fixed, Percentual, FitToChildren }
    public enum EnumButtonStyle { None, MainMenu, Normal, Small }
    public enum EnumTextOrientation { Left, Right, Center, Justify }
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }

    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
    }

    public class KeyEvent
    {
        public int KeyCode;
        public bool CtrlPressed, AltPressed, ShiftPressed;
        public bool Handled;
    }

    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
        public HotkeyType KeyCombinationType;
        public ActionConsumable<KeyCombination> Handler;
    }

    public interface IInputAPI
    {
        Dictionary<string, HotKey> HotKeys { get; }
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        bool IsHotKeyPressed(string hotkeyCode);
    }

    public interface ISettingsClass<T>
    {
        T Get(string key, T defaultValue = default);
        void Set(string key, T value);
    }

    public interface ISettings
    {
        ISettingsClass<bool> Bool { get; }
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
        ISettingsClass<string> String { get; }
    }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IClientEventAPI : IEventAPI
    {
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        new IClientNetworkChannel RegisterMessageType<T>();
        new IClientNetworkChannel RegisterMessageType(Type type);
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        IClientNetworkChannel GetChannel(string channelName);
        void SendPacketClient(object packetClient);
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
    }

    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        ILoadedSound LoadSound(SoundParams param);
        ColorMapData? GetColorMapData(Block block, int posX, int posY, int posZ);
        int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int color, int rain, int temp, bool flipRb = true);
    }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public Vec3f Position;
        public bool DisposeOnFinish = true;
        public float Volume = 1;
    }

    public interface ILoadedSound : IDisposable
    {
        bool IsPlaying { get; }
        void Start();
        void Stop();
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        List<GuiDialog> LoadedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void RegisterDialog(params GuiDialog[] dialogs);
        void DrawSvg(IAsset svgAsset, Cairo.ImageSurface intoSurface, Cairo.Matrix matrix, int posx, int posy, int width, int height, int? color);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientWorldAccessor World { get; }
        new IClientNetworkAPI Network { get; }
        new IClientEventAPI Event { get; }
        IInputAPI Input { get; }
        IGuiAPI Gui { get; }
        ISettings Settings { get; }
        IRenderAPI Render { get; }
        IBlockTextureAtlasAPI BlockTextureAtlas { get; }
        ITesselatorAPI Tesselator { get; }
        long InWorldEllapsedMilliseconds { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }

    public class CairoFont
    {
        public double UnscaledFontsize = 14;
        public double[] Color = { 1, 1, 1, 1 };
        public EnumTextOrientation Orientation = EnumTextOrientation.Left;
        public static CairoFont WhiteSmallText() => new() { UnscaledFontsize = 14 };
        public static CairoFont WhiteSmallishText() => new() { UnscaledFontsize = 16 };
        public static CairoFont WhiteDetailText() => new() { UnscaledFontsize = 12 };
        public static CairoFont SmallButtonText(EnumButtonStyle style = EnumButtonStyle.Normal) => new() { UnscaledFontsize = 14, Orientation = EnumTextOrientation.Center };
        public CairoFont WithFontSize(float size) { UnscaledFontsize = size; return this; }
    }

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
        public static double TitleBarHeight = 31;
        public static double[] ActiveButtonTextColor = { 1, 1, 1, 1 };
    }

    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight, fixedPaddingX, fixedPaddingY;
        public EnumDialogArea Alignment;
        public ElementSizing BothSizing;

        public static ElementBounds Fixed(double x, double y, double w, double h) => new() { fixedX = x, fixedY = y, fixedWidth = w, fixedHeight = h };
        public static ElementBounds Fixed(EnumDialogArea area, double x, double y, double w, double h) => Fixed(x, y, w, h).WithAlignment(area);
        public static ElementBounds Fill => new() { BothSizing = ElementSizing.Percentual, fixedWidth = 1, fixedHeight = 1 };
        public ElementBounds FlatCopy() => (ElementBounds)MemberwiseClone();
        public ElementBounds WithAlignment(EnumDialogArea area) { Alignment = area; return this; }
        public ElementBounds WithFixedPadding(double pad) => WithFixedPadding(pad, pad);
        public ElementBounds WithFixedPadding(double x, double y) { fixedPaddingX = x; fixedPaddingY = y; return this; }
        public ElementBounds WithFixedWidth(double w) { fixedWidth = w; return this; }
        public ElementBounds WithFixedSize(double w, double h) { fixedWidth = w; fixedHeight = h; return this; }
        public ElementBounds RightCopy(double fixedDeltaX = 0, double fixedDeltaY = 0) { var b = FlatCopy(); b.fixedX += fixedWidth + 2 * fixedPaddingX + fixedDeltaX; b.fixedY += fixedDeltaY; return b; }
        public ElementBounds BelowCopy(double fixedDeltaX = 0, double fixedDeltaY = 0) { var b = FlatCopy(); b.fixedY += fixedHeight + 2 * fixedPaddingY + fixedDeltaY; b.fixedX += fixedDeltaX; return b; }
    }

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new() { BothSizing = ElementSizing.FitToChildren, Alignment = EnumDialogArea.CenterMiddle };
        public static ElementBounds DialogBackground() => new() { BothSizing = ElementSizing.FitToChildren, fixedPaddingX = GuiStyle.ElementToDialogPadding, fixedPaddingY = GuiStyle.ElementToDialogPadding };
    }

    public abstract class GuiElement
    {
        public ICoreClientAPI api;
        public ElementBounds Bounds;
        protected GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public GuiElementStaticText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; }
    }

    public class GuiElementDynamicText : GuiElementStaticText
    {
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, text, font, bounds) { }
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) => Text = text;
    }

    public class GuiElementHoverText : GuiElementStaticText
    {
        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int width, ElementBounds bounds) : base(capi, text, font, bounds) { }
    }

    public class GuiElementDialogTitleBar : GuiElementStaticText
    {
        public Action OnClose;
        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, Action onClose, CairoFont font, ElementBounds bounds) : base(capi, text, font, bounds) { OnClose = onClose; }
    }

    public class GuiElementSlider : GuiElement
    {
        int value, min, max = 100, step = 1;
        public string Unit;
        readonly ActionConsumable<int> onNewSliderValue;
        public GuiElementSlider(ICoreClientAPI capi, ActionConsumable<int> onNewSliderValue, ElementBounds bounds) : base(capi, bounds) { this.onNewSliderValue = onNewSliderValue; }
        public void SetValues(int currentValue, int minValue, int maxValue, int step, string unit = "")
        {
            value = currentValue; min = minValue; max = maxValue; this.step = step; Unit = unit;
        }
        public void SetValue(int currentValue) => value = currentValue;
        public int GetValue() => value;

        /// <summary>The player drags the handle: the value snaps to a step within range and the callback hears it.</summary>
        internal void Slide(int to)
        {
            value = GameMath.Clamp(min + (to - min) / step * step, min, max);
            onNewSliderValue?.Invoke(value);
        }
    }

    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        public bool Enabled = true;
        public EnumTextOrientation Orientation;
        readonly ActionConsumable onClick;
        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal)
            : base(capi, bounds) { Text = text; this.onClick = onClick; }
        public void SetOrientation(EnumTextOrientation orientation) => Orientation = orientation;
        internal bool Click() => Enabled && onClick();
    }

    public delegate void SelectionChangedDelegate(string code, bool selected);

    public class GuiElementDropDown : GuiElement
    {
        public string[] Values, Names;
        public int SelectedIndex;
        readonly SelectionChangedDelegate onSelectionChanged;
        public GuiElementDropDown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, SelectionChangedDelegate onSelectionChanged, ElementBounds bounds, CairoFont font, bool multiSelect)
            : base(capi, bounds) { Values = values; Names = names; SelectedIndex = selectedIndex; this.onSelectionChanged = onSelectionChanged; }
        public void SetSelectedValue(params string[] value) => SelectedIndex = Array.IndexOf(Values, value.FirstOrDefault());
        internal void Pick(string value)
        {
            SelectedIndex = Array.IndexOf(Values, value);
            onSelectionChanged?.Invoke(value, true);
        }
    }

    public class GuiElementSwitch : GuiElement
    {
        public bool On;
        readonly Action<bool> onToggle;
        public GuiElementSwitch(ICoreClientAPI capi, Action<bool> onToggle, ElementBounds bounds, double size = 30, double padding = 4) : base(capi, bounds) { this.onToggle = onToggle; }
        public void SetValue(bool on) => On = on;
        internal void Flip() { On = !On; onToggle?.Invoke(On); }
    }

    public class GuiElementTextInput : GuiElement
    {
        public string Text = "";
        readonly Action<string> onTextChanged;
        public GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font) : base(capi, bounds) { this.onTextChanged = onTextChanged; }
        public string GetText() => Text;
        public void SetValue(string text) { Text = text; onTextChanged?.Invoke(text); }
    }

    public class GuiElementItemSlotGrid : GuiElement
    {
        public IInventory Inventory;
        public int Columns;
        readonly Action<object> sendPacketHandler;
        public GuiElementItemSlotGrid(ICoreClientAPI capi, IInventory inventory, Action<object> sendPacketHandler, int columns, int[] visibleSlots, ElementBounds bounds)
            : base(capi, bounds) { Inventory = inventory; Columns = columns; this.sendPacketHandler = sendPacketHandler; }

        /// <summary>A click on a slot: applies it to the client's inventory and hands the engine's packet to the sender.</summary>
        internal void ClickSlot(int slotId, ItemSlot mouseSlot)
        {
            var packet = Inventory.ActivateSlot(slotId, mouseSlot);
            if (packet != null) sendPacketHandler?.Invoke(packet);
        }
    }

    public class GuiComposer : IDisposable
    {
        public readonly ICoreClientAPI Api;
        public readonly string DialogName;
        public readonly ElementBounds Bounds;
        public readonly List<GuiElement> Elements = new();
        readonly Dictionary<string, GuiElement> byKey = new();
        public bool Composed;

        public GuiComposer(ICoreClientAPI api, ElementBounds bounds, string dialogName) { Api = api; Bounds = bounds; DialogName = dialogName; }

        GuiComposer Add(GuiElement element, string key = null)
        {
            Elements.Add(element);
            if (key != null) byKey[key] = element;
            return this;
        }

        /// <summary>
        /// Adds no element in this stub, unlike the game, where these two calls put a dialog
        /// background into the composer; the bounds, stroke and alpha are ignored.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => this;
        public GuiComposer AddDialogBG(ElementBounds bounds, bool withTitleBar = true, float alpha = 1) => this;
        /// <summary>
        /// Child nesting is ignored here: both Begin overloads and EndChildElements return the
        /// composer unchanged, so later elements keep their own bounds, unlike the game, which
        /// places them inside the given parent bounds.
        /// </summary>
        public GuiComposer BeginChildElements(ElementBounds bounds) => this;
        public GuiComposer BeginChildElements() => this;
        public GuiComposer EndChildElements() => this;
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null) => Add(new GuiElementDialogTitleBar(Api, text, onClose, font, bounds));
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(new GuiElementStaticText(Api, text, font, bounds), key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(new GuiElementDynamicText(Api, text, font, bounds), key);
        public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null) => Add(new GuiElementHoverText(Api, text, font, width, bounds), key);
        public GuiComposer AddSlider(ActionConsumable<int> onNewSliderValue, ElementBounds bounds, string key = null) => Add(new GuiElementSlider(Api, onNewSliderValue, bounds), key);
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null) =>
            Add(new GuiElementTextButton(Api, text, CairoFont.SmallButtonText(style), CairoFont.SmallButtonText(style), onClick, bounds, style), key);
        public GuiComposer AddTextInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) => Add(new GuiElementTextInput(Api, bounds, onTextChanged, font), key);
        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, ElementBounds bounds, string key = null) => Add(new GuiElementItemSlotGrid(Api, inventory, sendPacket, columns, null, bounds), key);
        public GuiComposer AddItemSlotGrid(IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null) => Add(new GuiElementItemSlotGrid(Api, inventory, sendPacket, columns, selectiveSlots, bounds), key);
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) => Add(element, key);

        public GuiElement GetElement(string key) => byKey.GetValueOrDefault(key);
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementTextInput GetTextInput(string key) => GetElement(key) as GuiElementTextInput;

        /// <summary>
        /// Only sets Composed in this stub, and focusFirstElement is ignored; the game computes the
        /// bounds of every element and draws them at this point.
        /// </summary>
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
        public void ReCompose() => Composed = true;
        public void Dispose() { Composed = false; }
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        public Dictionary<string, GuiComposer> Composers = new();

        public event Action OnOpened;
        public event Action OnClosed;

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public GuiComposer SingleComposer
        {
            get => Composers.GetValueOrDefault("single");
            set { if (value == null) Composers.Remove("single"); else Composers["single"] = value; }
        }

        public virtual string ToggleKeyCombinationCode => null;
        public virtual bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            if (opened) return false;
            opened = true;
            if (!capi.Gui.OpenedGuis.Contains(this)) capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            OnOpened?.Invoke();
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            OnClosed?.Invoke();
            return true;
        }

        public virtual void Toggle()
        {
            if (IsOpened()) TryClose(); else TryOpen();
        }

        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        public virtual void OnKeyDown(KeyEvent args) { }
        public virtual void OnKeyUp(KeyEvent args) { }
        public virtual void Dispose() { }
    }

    public abstract class GuiDialogGeneric : GuiDialog
    {
        public string DialogTitle;
        protected GuiDialogGeneric(string DialogTitle, ICoreClientAPI capi) : base(capi) { this.DialogTitle = DialogTitle; }
    }
}
