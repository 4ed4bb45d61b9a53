/*
 * Registers a key binding, L by default, whose handler opens or closes the settings dialog and
 * ignores presses that come within one second of the last accepted toggle.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace FlickeringLights;

public class FlickeringLightsInputHandler
{
    private readonly ICoreClientAPI capi;
    private const double ToggleCooldownSeconds = 1;
    private const string HOTKEY = "flickeringlights-config-toggle";
    private const GlKeys HOTKEY_KEY = GlKeys.L;

    /// <summary>
    /// Starting at MinValue lets the first press always pass the cooldown.
    /// </summary>
    private DateTime lastToggleTime = DateTime.MinValue;

    public FlickeringLightsInputHandler(ICoreClientAPI api)
    {
        this.capi = api;
        capi.Input.RegisterHotKey(HOTKEY, "Flickering Lights Settings", HOTKEY_KEY, HotkeyType.GUIOrOtherControls);
        capi.Input.SetHotKeyHandler(HOTKEY, OnHotKey);
    }

    private bool OnHotKey(KeyCombination key)
    {
        DateTime now = DateTime.Now;
        if ((now - lastToggleTime).TotalSeconds < ToggleCooldownSeconds)
        {
            // Presses inside the cooldown still report the key as handled.
            return true;
        }
        lastToggleTime = now;
        FlickeringLightsConfigDialog.ToggleDialog();
        return true;
    }
}
