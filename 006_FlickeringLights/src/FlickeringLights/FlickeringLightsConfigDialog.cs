/*
 * Presents a settings window whose eight sliders write straight into the static flicker parameters
 * of FlickerGetLightHsvPatch and save each change to the client settings store under fixed keys.
 * One instance is kept in a static field. ToggleDialog builds it on first use from the mod
 * system's client API, registers it and toggles it. Reset closes and drops it, so the next toggle
 * builds a new one. Building the dialog first loads saved values, then lays out the controls and
 * calls RefreshControls to set each slider's position and range from the current fields. The
 * Defaults button restores the starting values, saves them and refreshes the sliders.
 */
using Cairo;
using Vintagestory.API.Client;

namespace FlickeringLights;

internal class FlickeringLightsConfigDialog : GuiDialogGeneric
{
    /// <summary>
    /// Shared across toggles; it is null until ToggleDialog first runs, and null again after Reset.
    /// </summary>
    private static FlickeringLightsConfigDialog instance;

    /// <summary>
    /// Each settings key must be the same in LoadSettings, the slider callbacks and OnDefaults, or
    /// a value saved under one key is never read back.
    /// </summary>
    private const string TorchMinKey = "flickeringlights-torchMinFactor";
    private const string TorchMaxKey = "flickeringlights-torchMaxFactor";
    private const string TorchCycleMinKey = "flickeringlights-torchCycleMinMs";
    private const string TorchCycleMaxKey = "flickeringlights-torchCycleMaxMs";
    private const string LanternMinKey = "flickeringlights-lanternMinFactor";
    private const string LanternMaxKey = "flickeringlights-lanternMaxFactor";
    /// <summary>
    /// The lantern cycle keys live in the Int store and the torch cycle keys in the Float store, so
    /// every read and write of a key must use the same store.
    /// </summary>
    private const string CycleMinKey = "flickeringlights-cycleMinMs";
    private const string CycleMaxKey = "flickeringlights-cycleMaxMs";

    private FlickeringLightsConfigDialog(ICoreClientAPI capi) : base("Flickering Lights Settings", capi)
    {
        // Settings are loaded before composing because RefreshControls, at the end of composition,
        // places the sliders from these fields.
        LoadSettings(capi);
        ComposeDialog();
    }

    internal static void LoadSettings(ICoreClientAPI capi)
    {
        // Each read passes the field's current value as the fallback, so a key that was never
        // saved leaves the field unchanged.
        FlickerGetLightHsvPatch.TorchMinFactor = capi.Settings.Float.Get(TorchMinKey, FlickerGetLightHsvPatch.TorchMinFactor);
        FlickerGetLightHsvPatch.TorchMaxFactor = capi.Settings.Float.Get(TorchMaxKey, FlickerGetLightHsvPatch.TorchMaxFactor);
        FlickerGetLightHsvPatch.TorchCycleMinMs = capi.Settings.Float.Get(TorchCycleMinKey, (float)FlickerGetLightHsvPatch.TorchCycleMinMs);
        FlickerGetLightHsvPatch.TorchCycleMaxMs = capi.Settings.Float.Get(TorchCycleMaxKey, (float)FlickerGetLightHsvPatch.TorchCycleMaxMs);

        FlickerGetLightHsvPatch.LanternMinFactor = capi.Settings.Float.Get(LanternMinKey, FlickerGetLightHsvPatch.LanternMinFactor);
        FlickerGetLightHsvPatch.LanternMaxFactor = capi.Settings.Float.Get(LanternMaxKey, FlickerGetLightHsvPatch.LanternMaxFactor);
        // When no value is saved, the (int) cast truncates the double fallback, so a field holding
        // 750.9 would come back as 750.
        FlickerGetLightHsvPatch.LanternCycleMinMs = capi.Settings.Int.Get(CycleMinKey, (int)FlickerGetLightHsvPatch.LanternCycleMinMs);
        FlickerGetLightHsvPatch.LanternCycleMaxMs = capi.Settings.Int.Get(CycleMaxKey, (int)FlickerGetLightHsvPatch.LanternCycleMaxMs);
    }

    private void ComposeDialog()
    {
        // A fixed 300 by 540 box is centred on screen. The rows below use absolute offsets inside
        // it, with each label 20 units above its slider and rows 45 units apart.
        ElementBounds dialogBounds = ElementBounds.Fixed(0, 0, 300, 540).WithAlignment(EnumDialogArea.CenterMiddle);
        ElementBounds bgBounds = dialogBounds.FlatCopy();

        var composer = capi.Gui.CreateCompo("flickeringlights-config", dialogBounds)
            .AddShadedDialogBG(ElementBounds.Fill)
            .AddDialogBG(bgBounds)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose);

        var textFont = CairoFont.WhiteSmallText();
        var labelFont = CairoFont.WhiteDetailText().WithFontSize(16);

        // ===================== TORCH =====================
        composer.AddStaticText("TORCH", labelFont, ElementBounds.Fixed(90, 35, 280, 20));

        var minTorchBounds = ElementBounds.Fixed(10, 80, 280, 20);
        composer.AddStaticText("Min Brightness (%)", textFont, ElementBounds.Fixed(15, 60, 280, 15));
        // Slider values are whole percents, so 75 is stored as a factor of 0.75.
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.TorchMinFactor = v / 100f;
            capi.Settings.Float.Set(TorchMinKey, FlickerGetLightHsvPatch.TorchMinFactor);
            return true;
        }, minTorchBounds, "torchMin");
        composer.AddHoverText("Lowest torch brightness.", textFont, 260, minTorchBounds);

        var maxTorchBounds = ElementBounds.Fixed(10, 125, 280, 20);
        composer.AddStaticText("Max Brightness (%)", textFont, ElementBounds.Fixed(15, 105, 280, 15));
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.TorchMaxFactor = v / 100f;
            capi.Settings.Float.Set(TorchMaxKey, FlickerGetLightHsvPatch.TorchMaxFactor);
            return true;
        }, maxTorchBounds, "torchMax");
        composer.AddHoverText("Highest torch brightness.", textFont, 260, maxTorchBounds);

        var minCycleTorchBounds = ElementBounds.Fixed(10, 170, 280, 20);
        composer.AddStaticText("Cycle Min (ms)", textFont, ElementBounds.Fixed(15, 150, 280, 15));
        // Cycle sliders pass milliseconds through unchanged. The patch only redraws its current
        // cycle length when the running cycle ends, so the new bound applies from the next redraw.
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.TorchCycleMinMs = v;
            capi.Settings.Float.Set(TorchCycleMinKey, v);
            return true;
        }, minCycleTorchBounds, "torchCycleMin");
        composer.AddHoverText("Shortest torch flicker.", textFont, 260, minCycleTorchBounds);

        var maxCycleTorchBounds = ElementBounds.Fixed(10, 215, 280, 20);
        composer.AddStaticText("Cycle Max (ms)", textFont, ElementBounds.Fixed(15, 195, 280, 15));
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.TorchCycleMaxMs = v;
            capi.Settings.Float.Set(TorchCycleMaxKey, v);
            return true;
        }, maxCycleTorchBounds, "torchCycleMax");
        composer.AddHoverText("Longest torch flicker.", textFont, 260, maxCycleTorchBounds);

        // ===================== LANTERN =====================
        composer.AddStaticText("OTHERS", labelFont, ElementBounds.Fixed(80, 260, 280, 20));

        var minLanternBounds = ElementBounds.Fixed(10, 305, 280, 20);
        composer.AddStaticText("Min Brightness (%)", textFont, ElementBounds.Fixed(15, 285, 280, 15));
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.LanternMinFactor = v / 100f;
            capi.Settings.Float.Set(LanternMinKey, FlickerGetLightHsvPatch.LanternMinFactor);
            return true;
        }, minLanternBounds, "lanternMin");
        composer.AddHoverText("Lowest smooth light brightness.", textFont, 260, minLanternBounds);

        var maxLanternBounds = ElementBounds.Fixed(10, 350, 280, 20);
        composer.AddStaticText("Max Brightness (%)", textFont, ElementBounds.Fixed(15, 330, 280, 15));
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.LanternMaxFactor = v / 100f;
            capi.Settings.Float.Set(LanternMaxKey, FlickerGetLightHsvPatch.LanternMaxFactor);
            return true;
        }, maxLanternBounds, "lanternMax");
        composer.AddHoverText("Highest smooth light brightness.", textFont, 260, maxLanternBounds);

        var minCycleLanternBounds = ElementBounds.Fixed(10, 395, 280, 20);
        composer.AddStaticText("Cycle Min (ms)", textFont, ElementBounds.Fixed(15, 375, 280, 15));
        // This uses the Int store to match how LoadSettings reads the lantern cycle keys.
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.LanternCycleMinMs = v;
            capi.Settings.Int.Set(CycleMinKey, v);
            return true;
        }, minCycleLanternBounds, "cycleMin");
        composer.AddHoverText("Shortest smooth light flicker.", textFont, 260, minCycleLanternBounds);

        var maxCycleLanternBounds = ElementBounds.Fixed(10, 440, 280, 20);
        composer.AddStaticText("Cycle Max (ms)", textFont, ElementBounds.Fixed(15, 420, 280, 15));
        composer.AddSlider(v => {
            FlickerGetLightHsvPatch.LanternCycleMaxMs = v;
            capi.Settings.Int.Set(CycleMaxKey, v);
            return true;
        }, maxCycleLanternBounds, "cycleMax");
        composer.AddHoverText("Longest smooth light flicker.", textFont, 260, maxCycleLanternBounds);

        // ===================== BUTTONS =====================
        composer.AddSmallButton("Defaults", OnDefaults, ElementBounds.Fixed(10, 485, 80, 20), EnumButtonStyle.Normal);
        composer.AddSmallButton("Close", OnClose, ElementBounds.Fixed(190, 485, 100, 20), EnumButtonStyle.Normal);

        // Compose must run and SingleComposer must be assigned before RefreshControls, which finds
        // the sliders by key through SingleComposer.
        composer.Compose();
        SingleComposer = composer;

        RefreshControls();
        SingleComposer.ReCompose();
    }

    private void OnTitleBarClose() => TryClose();

    private bool OnClose()
    {
        TryClose();
        return true;
    }

    private bool OnDefaults()
    {
        // These values match the field initializers in FlickerGetLightHsvPatch.
        FlickerGetLightHsvPatch.TorchMinFactor = 0.75f;
        FlickerGetLightHsvPatch.TorchMaxFactor = 1f;
        FlickerGetLightHsvPatch.TorchCycleMinMs = 100;
        FlickerGetLightHsvPatch.TorchCycleMaxMs = 300;

        FlickerGetLightHsvPatch.LanternMinFactor = 0.75f;
        FlickerGetLightHsvPatch.LanternMaxFactor = 1f;
        FlickerGetLightHsvPatch.LanternCycleMinMs = 500;
        FlickerGetLightHsvPatch.LanternCycleMaxMs = 1000;

        // Persist defaults
        capi.Settings.Float.Set(TorchMinKey, FlickerGetLightHsvPatch.TorchMinFactor);
        capi.Settings.Float.Set(TorchMaxKey, FlickerGetLightHsvPatch.TorchMaxFactor);
        // The torch cycle fields are doubles but are saved as floats, and the lantern cycle fields
        // are saved as ints, matching the stores LoadSettings reads from.
        capi.Settings.Float.Set(TorchCycleMinKey, (float)FlickerGetLightHsvPatch.TorchCycleMinMs);
        capi.Settings.Float.Set(TorchCycleMaxKey, (float)FlickerGetLightHsvPatch.TorchCycleMaxMs);
        
        capi.Settings.Float.Set(LanternMinKey, FlickerGetLightHsvPatch.LanternMinFactor);
        capi.Settings.Float.Set(LanternMaxKey, FlickerGetLightHsvPatch.LanternMaxFactor);
        capi.Settings.Int.Set(CycleMinKey, (int)FlickerGetLightHsvPatch.LanternCycleMinMs);
        capi.Settings.Int.Set(CycleMaxKey, (int)FlickerGetLightHsvPatch.LanternCycleMaxMs);

        // Only the slider positions need updating here, because the fields and settings are
        // already written above.
        RefreshControls();
        return true;
    }

    /// <summary>
    /// Sets each slider's value, minimum, maximum, step and unit from the patch fields. Factors
    /// become truncated whole percents, so 0.755 shows as 75. A key that is missing or is not a
    /// slider is skipped by the null-conditional call.
    /// </summary>
    private void RefreshControls()
    {
        (SingleComposer.GetElement("torchMin") as GuiElementSlider)?.SetValues((int)(FlickerGetLightHsvPatch.TorchMinFactor * 100), 0, 100, 1, "%");
        (SingleComposer.GetElement("torchMax") as GuiElementSlider)?.SetValues((int)(FlickerGetLightHsvPatch.TorchMaxFactor * 100), 0, 100, 1, "%");
        (SingleComposer.GetElement("torchCycleMin") as GuiElementSlider)?.SetValues((int)FlickerGetLightHsvPatch.TorchCycleMinMs, 50, 500, 10, "ms");
        (SingleComposer.GetElement("torchCycleMax") as GuiElementSlider)?.SetValues((int)FlickerGetLightHsvPatch.TorchCycleMaxMs, 100, 1000, 50, "ms");
        
        (SingleComposer.GetElement("lanternMin") as GuiElementSlider)?.SetValues((int)(FlickerGetLightHsvPatch.LanternMinFactor * 100), 0, 100, 1, "%");
        (SingleComposer.GetElement("lanternMax") as GuiElementSlider)?.SetValues((int)(FlickerGetLightHsvPatch.LanternMaxFactor * 100), 0, 100, 1, "%");
        (SingleComposer.GetElement("cycleMin") as GuiElementSlider)?.SetValues((int)FlickerGetLightHsvPatch.LanternCycleMinMs, 100, 2000, 50, "ms");
        (SingleComposer.GetElement("cycleMax") as GuiElementSlider)?.SetValues((int)FlickerGetLightHsvPatch.LanternCycleMaxMs, 100, 5000, 100, "ms");
    }

    public static void ToggleDialog()
    {
        // Client is null until the mod system's client-side Start has run, and in that case the
        // toggle is ignored.
        var capi = FlickeringLightsModSystem.Client;
        if (capi == null) return;
        if (instance == null)
        {
            instance = new FlickeringLightsConfigDialog(capi);
            // The dialog is registered only once, when the instance is first built.
            capi.Gui.RegisterDialog(instance);
        }

        instance.Toggle();
    }

    public static void Reset()
    {
        if (instance != null)
        {
            // The dialog is closed before the reference is dropped so that an open window is not
            // left behind.
            if (instance.IsOpened()) instance.TryClose();
            instance = null;
        }
    }
}
