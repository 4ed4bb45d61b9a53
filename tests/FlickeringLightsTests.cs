using FlickeringLights;
using GameStandIn;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FlickeringLightsTests
{
    static int UpCrossings(StandInHost host, BlockPos pos, int ms, out int min, out int max)
    {
        int crossings = 0, prev = 15;
        min = 15; max = 0;
        for (int t = 0; t < ms; t += 10)
        {
            host.Tick(10);
            int v = host.ClientWorld.GetBlock(pos).GetLightHsv(host.ClientWorld, pos)[2];
            if (prev <= 12 && v > 12) crossings++;
            prev = v; min = Math.Min(min, v); max = Math.Max(max, v);
        }
        return crossings;
    }

    [Fact]
    public void L1_TorchAndLanternLightFlickerOverGameTime()
    {
        using var host = new StandInHost();
        host.Start("006_FlickeringLights");
        BlockPos torch = new(0, 1, 0), lantern = new(2, 1, 0), soil = new(4, 1, 0);
        host.SetBlock("torch-up", torch);
        host.SetBlock("lantern-up", lantern);
        host.SetBlock("soil", soil);

        int torchCycles = UpCrossings(host, torch, 6000, out int tmin, out int tmax);
        Assert.InRange(tmin, (int)(14 * FlickerGetLightHsvPatch.TorchMinFactor), 13);
        Assert.InRange(tmax, 13, (int)(14 * FlickerGetLightHsvPatch.TorchMaxFactor));
        int lanternCycles = UpCrossings(host, lantern, 6000, out int lmin, out int lmax);
        Assert.True(lmin < lmax);
        Assert.True(torchCycles >= 16 && lanternCycles <= 14, $"torch {torchCycles}, lantern {lanternCycles} cycles");
        Assert.Equal(0, host.ClientWorld.GetBlock(soil).GetLightHsv(host.ClientWorld, soil)[2]);
    }

    [Fact]
    public void L2_SettingsDialogTogglesChangesFlickerAndSaves()
    {
        var data = Path.Combine(Path.GetTempPath(), "fl-" + Guid.NewGuid().ToString("N"));
        using (var host = new StandInHost(data))
        {
            host.Start("006_FlickeringLights");
            host.PressKey(GlKeys.L);
            var dialog = Assert.IsAssignableFrom<GuiDialogGeneric>(host.TopDialog);
            Assert.Equal("Flickering Lights Settings", dialog.DialogTitle);
            host.PressKey(GlKeys.L);
            Assert.True(dialog.IsOpened());
            Thread.Sleep(1100);
            host.PressKey(GlKeys.L);
            Assert.False(dialog.IsOpened());

            Thread.Sleep(1100);
            host.PressKey(GlKeys.L);
            host.SetSlider(0, 40);
            Assert.Equal(0.4f, FlickerGetLightHsvPatch.TorchMinFactor);
            host.SetSlider(6, 700);
            Assert.Equal(700, FlickerGetLightHsvPatch.LanternCycleMinMs);
            host.CloseByTitleBar();
            Assert.False(dialog.IsOpened());
        }

        using (var host = new StandInHost(data))
        {
            FlickerGetLightHsvPatch.TorchMinFactor = 0.75f;
            host.Start("006_FlickeringLights");
            Assert.Equal(0.4f, FlickerGetLightHsvPatch.TorchMinFactor);
            host.PressKey(GlKeys.L);
            Assert.Equal(0.4f, FlickerGetLightHsvPatch.TorchMinFactor);
            Assert.Equal(700, FlickerGetLightHsvPatch.LanternCycleMinMs);
            host.ClickButton("Defaults");
            Assert.Equal(0.75f, FlickerGetLightHsvPatch.TorchMinFactor);
            Assert.Equal(500, FlickerGetLightHsvPatch.LanternCycleMinMs);
            host.ClickButton("Close");
            Assert.Null(host.TopDialog);
        }

        using (var host = new StandInHost(data))
        {
            host.Start("006_FlickeringLights");
            host.PressKey(GlKeys.L);
            Assert.Equal(0.75f, FlickerGetLightHsvPatch.TorchMinFactor);
        }
    }
}
