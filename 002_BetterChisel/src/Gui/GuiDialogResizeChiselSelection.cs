/*
 * Builds the client dialog for resizing the chisel selection, toggled by the R hotkey and opened
 * only while the chisel is used in resizable mode. Each time it opens, the dialog is rebuilt. The
 * nested composer stacks rows for a preset drop-down, one row per axis (X, Y, Z) and two switches,
 * each row placed 20 units below the last. Every control sends its change to the resizable chisel
 * client system first and updates the other widgets only when that call returns true. This keeps
 * the sliders, resize buttons, rotate buttons and preset choice in step with the selection. Key
 * events are passed to the composer so it can tell when Shift is held.
 */
using System.Collections.Generic;
using System.Linq;
using BetterChisel.Selection;
using BetterChisel.System;
using BetterChisel.Util;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace BetterChisel.Gui
{
    /// <summary>
    /// GUI Dialog for resizable chisel mode.
    /// </summary>
    public class GuiDialogResizeChiselSelection : GuiDialog
    {
        private static ResizableChiselSystemClient Client => BetterChiselSystem.ResizableSystemClient;

        private GuiElementComposer? composer;

        private static readonly string DialogCode = BetterChiselSystem.CreateKey("resizechiselselection");

        public override string ToggleKeyCombinationCode => DialogCode;

        public GuiDialogResizeChiselSelection(ICoreClientAPI api) : base(api)
        {
            // The dialog code is used both as the hotkey code and as the language key for the
            // hotkey's display name.
            api.Input.RegisterHotKey(ToggleKeyCombinationCode, Lang.Get(DialogCode),
                GlKeys.R, HotkeyType.CharacterControls);

            api.Input.SetHotKeyHandler(ToggleKeyCombinationCode, _ => {
                Toggle();
                return true;
            });
        }

        public override bool TryOpen()
        {
            // Opening is refused unless the client reports the chisel is in resizable mode, so the
            // dialog never shows outside that mode.
            return BetterChiselSystem.ResizableSystemClient.UseChiselWithResizableMode() && base.TryOpen();
        }

        public override void OnGuiOpened()
        {
            // The dialog is rebuilt on every open, so widget values come from the selection's
            // current state rather than from the last time it was shown.
            ComposeDialog();
        }

        public override void OnKeyDown(KeyEvent args)
        {
            base.OnKeyDown(args);

            // Key events are forwarded so the inner composer can track Shift, which changes what
            // the resize buttons do.
            composer?.OnKeyDown(args);
        }

        public override void OnKeyUp(KeyEvent args)
        {
            base.OnKeyUp(args);

            composer?.OnKeyUp(args);
        }

        private void ComposeDialog()
        {
            // Any earlier composer is disposed before a new one is assigned, because this method
            // also runs when auto-rotate is toggled while the dialog is open.
            SingleComposer?.Dispose();

            SingleComposer = capi.Gui.CreateCompo(DialogCode, ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle))
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(Lang.Get(DialogCode), () => TryClose())
                .BeginChildElements(ElementStdBounds.DialogBackground());

            // The selection is read once here to set the starting widget values; the control
            // callbacks ask the client for the selection again when they need it.
            ChiselSelection selection = Client.GetChiselSelection()!;

            // Order matters: UpdateRotateButtons reads every axis entry, so it can only run after
            // all three axis rows have been added.
            composer = new GuiElementComposer(SingleComposer, selection)
                .AddLabeledDropDown()
                .AddLabeledSliderAndButtons(EnumAxis.X)
                .AddLabeledSliderAndButtons(EnumAxis.Y)
                .AddLabeledSliderAndButtons(EnumAxis.Z)
                .UpdateRotateButtons()
                .AddLabeledSwitch(BetterChiselSystem.GetLang("autorotate"), autoRotate => {
                    // Axis labels and starting slider values depend on AutoRotate, so the whole
                    // dialog is rebuilt when the client accepts the change.
                    if (Client.SetAutoRotate(autoRotate))
                    {
                        ComposeDialog();
                    }
                }, selection => selection.AutoRotate)
                .AddLabeledSwitch(BetterChiselSystem.GetLang("snaptogrid"), snapToGrid => {
                    Client.SetSnapToGrid(snapToGrid);
                }, selection => selection.SnapToGrid);

            SingleComposer.EndChildElements()
                .Compose();
        }

        /// <summary>
        /// Composer that help add interactive elements to the gui.
        /// </summary>
        private class GuiElementComposer
        {
            /// <summary>
            /// Sizes for the quick resize buttons shown on each axis row, in voxels; a button is
            /// disabled while its axis already has that size.
            /// </summary>
            private static readonly int[] ResizeButtonSizes = new int[] { 1, 2, 4, 8, 16 };

            private class AxisElements
            {
                public EnumAxis Axis { get; }

                public GuiElementSlider? Slider { get; set; }

                public GuiElementTextButton? RotateButton { get; set; }

                public Dictionary<int, GuiElementTextButton> ResizeButtons { get; set; } = new();

                /// <summary>
                /// The resize button that is currently disabled, kept so it can be enabled again
                /// when the value changes.
                /// </summary>
                private GuiElementTextButton? disabledResizeButton;

                public AxisElements(EnumAxis axis) => Axis = axis;

                public void UpdateValue(int newValue)
                {
                    // The slider range is fixed at 1 to 16 voxels with a step of 1.
                    Slider!.SetValues(newValue, 1, 16, 1, " " + BetterChiselSystem.GetLang("voxels", newValue));

                    if (disabledResizeButton != null)
                    {
                        disabledResizeButton.Enabled = true;
                    }

                    // When no button matches the new size, TryGetValue sets the field to null. For
                    // example, after 4 then 3, the "4" button is enabled again and no button stays
                    // disabled.
                    if (ResizeButtons.TryGetValue(newValue, out disabledResizeButton))
                    {
                        disabledResizeButton.Enabled = false;
                    }
                }
            }

            private readonly Dictionary<EnumAxis, AxisElements> axisElements = new();

            private readonly CairoFont font = CairoFont.WhiteSmallishText();

            private readonly GuiComposer composer;

            private readonly ChiselSelection selection;

            /// <summary>
            /// Position of the next row; each Add method builds its row from this value and then
            /// moves it down.
            /// </summary>
            private ElementBounds rowBounds;

            private GuiElementDropDown? presetsDropDown;

            /// <summary>
            /// Set from key events forwarded by the dialog; while true, the resize buttons also
            /// resize matching neighbouring axes.
            /// </summary>
            private bool isShiftDown;

            public GuiElementComposer(GuiComposer composer, ChiselSelection selection)
            {
                this.composer = composer;
                this.selection = selection;

                // The first row starts just below the title bar and is 20 units tall.
                rowBounds = ElementBounds.Fixed(0, GuiStyle.TitleBarHeight, 0, 20);
            }

            public void OnKeyDown(KeyEvent args)
            {
                if (args.ShiftPressed)
                {
                    isShiftDown = true;
                }
            }

            public void OnKeyUp(KeyEvent args)
            {
                // The flag is cleared only on a key-up that arrives without Shift held.
                if (!args.ShiftPressed)
                {
                    isShiftDown = false;
                }
            }

            public GuiElementComposer AddLabeledDropDown()
            {
                ElementBounds labelBounds = rowBounds.FlatCopy()
                    .WithFixedWidth(120);

                ElementBounds buttonBounds = labelBounds.RightCopy(15)
                    .WithFixedWidth(160);

                string[] presetCodes = ChiselSelectionPreset.Codes;

                var presetNames = new List<string>();
                presetNames.AddRange(presetCodes.Select(code => BetterChiselSystem.GetLang("preset-" + code)));

                string[] presetValues = presetNames.ToArray();
                // The starting entry is the preset that matches the selection's current sizes.
                int selectedIndex = ChiselSelectionPreset.FromSelection(selection).Index;

                presetsDropDown = new GuiElementDropDown(composer.Api, presetCodes, presetValues, selectedIndex,
                    (code, selected) => {
                        // Choosing "Custom" changes nothing; the drop-down is reset to whichever
                        // preset matches the current selection.
                        if (code == ChiselSelectionPreset.Custom.Code)
                        {
                            UpdatePresetDropDown();
                            return;
                        }

                        ChiselSelection selection = Client.GetChiselSelection()!;
                        ChiselSelectionPreset preset = ChiselSelectionPreset.FromCode(code);

                        // Without auto-rotate, a selection that is not horizontally aligned takes
                        // the rotated form of the preset.
                        if (!selection.AutoRotate && !selection.IsHorizontallyAligned)
                        {
                            preset = preset.Rotated;
                        }

                        bool changed = false;

                        foreach (var axis in EnumAxisExtensions.Axes)
                        {
                            int value = preset[axis];

                            // Only the axes the client actually resized have their widgets
                            // updated. The rotate buttons are refreshed once, and only if at least
                            // one axis changed.
                            if (Client.ResizeAxis(axis, value))
                            {
                                axisElements[axis].UpdateValue(value);

                                changed = true;
                            }
                        }

                        if (changed)
                        {
                            UpdateRotateButtons();
                        }
                    }, buttonBounds, CairoFont.WhiteSmallText(), false);

                composer.AddStaticText(BetterChiselSystem.GetLang("preset"), font, labelBounds)
                    .AddInteractiveElement(presetsDropDown);

                // Moves the row bounds down for the next row; the two switch rows and the axis
                // rows below do the same.
                rowBounds = rowBounds.BelowCopy(0, 20);

                return this;
            }

            public GuiElementComposer AddLabeledSliderAndButtons(EnumAxis axis)
            {
                AxisElements elements = new(axis);

                axisElements[axis] = elements;

                ElementBounds labelBounds = rowBounds.FlatCopy()
                    .WithFixedWidth(120);

                ElementBounds sliderBounds = labelBounds.RightCopy(15, 1)
                    .WithFixedWidth(160);

                ElementBounds buttonBounds = sliderBounds.RightCopy(15, -4)
                    .WithFixedSize(20, 20)
                    .WithFixedPadding(4, 4);

                // With auto-rotate on, the label uses the axis's dimension code instead of its
                // plain axis code.
                string label = BetterChiselSystem.GetLang(selection.AutoRotate ? axis.GetDimensionCode() : axis.GetCode());

                elements.Slider = new GuiElementSlider(composer.Api,
                    value => {
                        // Returning false leaves the slider's widgets as they are when the client
                        // rejects the size.
                        if (!Client.ResizeAxis(axis, value))
                        {
                            return false;
                        }

                        elements.UpdateValue(value);

                        UpdateRotateButtons();

                        UpdatePresetDropDown();

                        return true;
                    }, sliderBounds);

                // With auto-rotate on and a selection that is not horizontally aligned, the
                // starting value is read from the opposite horizontal axis.
                int currentValue = selection[selection.AutoRotate && !selection.IsHorizontallyAligned ?
                    axis.OppositeHorizontalAxis() : axis];

                // The rotate button is created before the resize buttons, so it is placed first,
                // right after the slider.
                elements.RotateButton = CreateButton(BetterChiselSystem.GetLang("rotateabbrev"), () => {
                    if (!Client.RotateAroundAxis(axis))
                    {
                        return false;
                    }

                    // Rotating about one axis exchanges the sizes of the other two, so their
                    // sliders are swapped to match.
                    SwapAxisValues();

                    UpdateRotateButtons();

                    UpdatePresetDropDown();

                    return true;
                });

                composer.AddStaticText(label, font, labelBounds)
                    .AddInteractiveElement(elements.Slider)
                    .AddInteractiveElement(elements.RotateButton);

                // Add resize buttons with 1, 2, 4 voxel sizes etc.
                foreach (int size in ResizeButtonSizes)
                {
                    // Each button captures its own size. Clicking it goes through
                    // ResizeSelectionAxis, which takes Shift into account.
                    GuiElementTextButton button = CreateButton(size.ToString(),
                        () => ResizeSelectionAxis(axis, size));

                    elements.ResizeButtons[size] = button;

                    composer.AddInteractiveElement(button);
                }

                // This sets the slider's range and label and disables the resize button that
                // matches the starting size.
                elements.UpdateValue(currentValue);

                rowBounds = rowBounds.BelowCopy(0, 20);

                return this;

                // Resizes the selection along an axis.
                bool ResizeSelectionAxis(EnumAxis axis, int newSize)
                {
                    // The size before the change is read first, because the Shift behaviour
                    // compares the other axes against it.
                    int original = axisElements[axis].Slider!.GetValue();

                    if (!ResizeAxis(axisElements[axis], newSize))
                    {
                        return false;
                    }

                    if (isShiftDown)
                    {
                        // Example: X=4, Y=4, Z=2, then Shift-click "8" on X gives X=8 and Y=8,
                        // while Z stays at 2 because it did not match the old size of 4.
                        ResizeIntersectingAxesFrom(axis, original, newSize);
                    }

                    return true;
                }

                // Swaps the slider values of two axes.
                void SwapAxisValues()
                {
                    var axes = EnumAxisExtensions.GetIntersectingAxes(axis);

                    var firstAxis = axisElements[axes[0]];
                    var secondAxis = axisElements[axes[1]];

                    int first = firstAxis.Slider!.GetValue();
                    int second = secondAxis.Slider!.GetValue();

                    firstAxis.UpdateValue(second);
                    secondAxis.UpdateValue(first);
                }

                // Resizes the intersecting axes (the two next to this one) if they have the same size as the axis
                // previously had.
                void ResizeIntersectingAxesFrom(EnumAxis axis, int originalSize, int newSize)
                {
                    // Each axis has exactly two intersecting axes. SwapAxisValues and
                    // UpdateRotateButtons also index them as entries 0 and 1.
                    var axes = axis.GetIntersectingAxes();

                    foreach (var intersectingAxis in axes)
                    {
                        AxisElements elements = axisElements[intersectingAxis];

                        // Neighbouring axes are only compared against the original size, and any
                        // resize the client rejects is silently skipped.
                        if (elements.Slider!.GetValue() == originalSize)
                        {
                            ResizeAxis(elements, newSize);
                        }
                    }
                }

                // Resizes the selection along the axis that the specified axis element represents and updates all
                // resize button and slider values.
                bool ResizeAxis(AxisElements elements, int newSize)
                {
                    if (!Client.ResizeAxis(elements.Axis, newSize))
                    {
                        return false;
                    }

                    elements.UpdateValue(newSize);

                    UpdateRotateButtons();

                    UpdatePresetDropDown();

                    return true;
                }

                // Creates a button that gets positioned next to all previous buttons automatically.
                GuiElementTextButton CreateButton(string text,
                    ActionConsumable onClick, EnumButtonStyle style = EnumButtonStyle.Normal)
                {
                    var normalFont = CairoFont.SmallButtonText(style);

                    var pressedFont = CairoFont.SmallButtonText(style);

                    // The active text colour array is cloned and assigned to the pressed font, so
                    // GuiStyle's own array is not shared with the font.
                    pressedFont.Color = (double[])GuiStyle.ActiveButtonTextColor.Clone();

                    var button = new GuiElementTextButton(composer.Api, text, normalFont, pressedFont,
                        onClick, buttonBounds, EnumButtonStyle.Normal);

                    button.SetOrientation(normalFont.Orientation);

                    // The shared button bounds move 5 units to the right after each button, so one
                    // row's buttons line up without being placed by hand.
                    buttonBounds = buttonBounds.RightCopy(5);

                    return button;
                }
            }

            public GuiElementComposer AddLabeledSwitch(string text, global::System.Action<bool> onToggled, Func<ChiselSelection, bool> getDefaultValue)
            {
                ElementBounds labelBounds = rowBounds.FlatCopy()
                    .WithFixedWidth(120);

                ElementBounds switchBounds = labelBounds.RightCopy(15, -5)
                    .WithFixedSize(30, 30);

                var toggle = new GuiElementSwitch(composer.Api, onToggled, switchBounds, 30, 4);
                // The switch's starting state is read from the selection stored when the dialog
                // was composed.
                toggle.SetValue(getDefaultValue(selection));

                composer.AddStaticText(text, font, labelBounds)
                    .AddInteractiveElement(toggle);

                rowBounds = rowBounds.BelowCopy(0, 20);

                return this;
            }

            public GuiElementComposer UpdateRotateButtons()
            {
                foreach (var pair in axisElements)
                {
                    var axes = pair.Key.GetIntersectingAxes();

                    // A rotate button is enabled only when its two intersecting axes have
                    // different sizes. For example, Y=4 and Z=4 disables the X rotate button.
                    pair.Value.RotateButton!.Enabled = axisElements[axes[0]].Slider!.GetValue() != axisElements[axes[1]].Slider!.GetValue();
                }

                return this;
            }

            /// <summary>
            /// Updates the preset drop down selection to match the current selection.
            /// </summary>
            private void UpdatePresetDropDown()
            {
                // The preset is worked out from the client's current selection, not the one stored
                // at compose time, so it reflects every change since then.
                ChiselSelectionPreset preset = ChiselSelectionPreset.FromSelection(Client.GetChiselSelection()!);

                presetsDropDown!.SetSelectedValue(preset.Code);
            }
        }
    }
}
