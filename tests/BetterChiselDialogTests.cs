/*
 * Checks the chisel's resize dialog. R toggles the dialog only while the chisel is held, and
 * opening it switches the chisel to tool mode 4 on the client and on the server. The dialog's
 * dropdown, slider, buttons and switches write the selection size and two flags into the chisel's
 * attributes. Each test asserts those attributes on both players.
 */
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class BetterChiselDialogTests
{
    /// <summary>
    /// Chiseled gives the chisel in hotbar slot 0, so this reads the chisel's own attribute tree.
    /// </summary>
    static ITreeAttribute Chisel(StandInPlayer player) => player.Inventories.Hotbar[0].Itemstack.Attributes;

    [Fact]
    public void C2_RTogglesTheResizeDialogAndSetsResizableMode()
    {
        using var host = BetterChiselTests.Chiseled(EnumGameMode.Creative, 4, 4, 4);
        // Chiseled leaves the chisel in mode 4. Picking mode 0 first shows that R itself sets mode
        // 4.
        host.PickToolMode(0);
        host.PressKey(GlKeys.R);
        host.Tick(0);
        Assert.Equal("Resize chisel selection", host.TopDialog.SingleComposer.Elements.OfType<GuiElementDialogTitleBar>().Single().Text);
        Assert.Equal(4, Chisel(host.ClientPlayer).GetInt("toolMode"));
        Assert.Equal(4, Chisel(host.ServerPlayer).GetInt("toolMode"));
        host.PressKey(GlKeys.R);
        Assert.Null(host.TopDialog);

        // With slot 3 selected, no chisel is held, and R opens nothing.
        host.SelectSlot(3);
        host.PressKey(GlKeys.R);
        Assert.Null(host.TopDialog);
    }

    [Fact]
    public void C3_DialogControlsSetTheSelectionOnBothSides()
    {
        using var host = BetterChiselTests.Chiseled(EnumGameMode.Creative, 16, 16, 2);
        host.PressKey(GlKeys.R);
        // The slab preset turns the starting 16x16x2 selection into 16x8x16.
        host.PickDropDown("slab");
        foreach (var p in new[] { host.ClientPlayer, host.ServerPlayer })
            Assert.Equal((16, 8, 16), (Chisel(p).GetInt("betterchisel:sizeX"), Chisel(p).GetInt("betterchisel:sizeY"), Chisel(p).GetInt("betterchisel:sizeZ")));

        host.SetSlider(1, 4);
        host.KeyDown(GlKeys.ShiftLeft);
        host.ClickButton("2", 0);
        host.KeyUp(GlKeys.ShiftLeft);
        Assert.True(host.ClickButton("R", 0));
        Assert.False(host.ClickButton("R", 2));

        // The player turns a quarter turn before the two switches are flipped. The final selection
        // is 4x2x2, with auto-rotate and snap-to-grid both off on each side.
        host.MovePlayer(-1.5, 1, 0.5, GameMath.PIHALF);
        host.FlipSwitch(0);
        host.FlipSwitch(1);
        foreach (var p in new[] { host.ClientPlayer, host.ServerPlayer })
        {
            var a = Chisel(p);
            Assert.Equal((4, 2, 2), (a.GetInt("betterchisel:sizeX"), a.GetInt("betterchisel:sizeY"), a.GetInt("betterchisel:sizeZ")));
            Assert.False(a.GetAsBool("betterchisel:autoRotate", true));
            Assert.False(a.GetAsBool("betterchisel:snapToGrid", true));
        }
    }
}
