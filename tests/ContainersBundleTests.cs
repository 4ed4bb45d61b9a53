/*
 * Tests a container mod. Start gives each host its own data folder, optionally holding a config
 * file written beforehand, so reading, rewriting and sending the config to the client can be
 * checked. PlaceAndOpen and Place set containers on soil by right clicks. The tests check that the
 * config sizes each kind's dialog and server inventory, that the contents renderer follows how
 * full a box is, and that labels are written with pigments and drawn at each kind's offset but
 * hidden while the container is open or far away. They also check the labeled cupboard's help.
 */
using ContainersBundle;
using GameStandIn;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

public class ContainersBundleTests
{
    static readonly BlockPos Ground = new(0, 0, 0);

    static string ConfigFile(string data) => Path.Combine(data, "ModConfig", "ContainersBundleConfig.json");

    internal static StandInHost Start(string data = null, string configText = null)
    {
        // A fresh GUID in the folder name keeps each host from seeing a config left by another
        // test.
        data ??= Path.Combine(Path.GetTempPath(), "cb-" + Guid.NewGuid().ToString("N"));
        if (configText != null)
        {
            // File.WriteAllText does not create folders, so the ModConfig folder is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(data)));
            File.WriteAllText(ConfigFile(data), configText);
        }
        var host = new StandInHost(data);
        host.Start("003_ContainersBundle");
        host.SetBlock("soil", Ground);
        host.MovePlayer(0.5, 1, -1.5);
        return host;
    }

    /// <summary>Places the block with that code on the ground by a right click and opens it by another.</summary>
    internal static BlockPos PlaceAndOpen(StandInHost host, string code, int x = 0)
    {
        // The container lands one block above the soil. The second right click, on its north face,
        // opens it.
        var ground = new BlockPos(x, 0, 0);
        host.SetBlock("soil", ground);
        host.GiveStack(0, "containersbundle:" + code);
        host.AimAt(ground, BlockFacing.UP);
        host.RightClick();
        var pos = ground.UpCopy();
        host.AimAt(pos, BlockFacing.NORTH);
        host.RightClick();
        return pos;
    }

    /// <summary>
    /// Single throws unless exactly one mod system of this type runs on the chosen side.
    /// </summary>
    static ContainersBundleConfig Config(StandInHost host, bool client) =>
        (client ? host.Client.Systems : host.Server.Systems).OfType<ContainersBundleModSystem>().Single().Config;

    [Fact]
    public void B1_ConfigIsReadOrWrittenAndSentToTheClient()
    {
        using (var host = Start())
        {
            // With no config file, a default file holding 6 wicker basket slots is written. The
            // client's config serializes the same as the server's.
            var written = JsonConvert.DeserializeObject<ContainersBundleConfig>(File.ReadAllText(ConfigFile(host.DataPath)));
            Assert.Equal(6, written.wickerBasketSlots);
            Assert.Equal(JsonConvert.SerializeObject(Config(host, false)), JsonConvert.SerializeObject(Config(host, true)));
        }

        using (var host = Start(configText: "{ \"wickerBasketSlots\": 8, \"wickerBasketColumns\": 2 }"))
        {
            Assert.Equal(8, Config(host, true).wickerBasketSlots);
            Assert.Equal(2, Config(host, true).wickerBasketColumns);
            // The configured 8 is kept in the rewritten file, written with a space after the
            // colon.
            Assert.Contains("\"wickerBasketSlots\": 8", File.ReadAllText(ConfigFile(host.DataPath)));
        }

        using (var host = Start(configText: "{ not json"))
        {
            // Unreadable JSON is replaced by defaults, such as 49 exquisite chest slots, and the
            // client gets the default 6 wicker basket slots.
            Assert.Equal(49, JsonConvert.DeserializeObject<ContainersBundleConfig>(File.ReadAllText(ConfigFile(host.DataPath))).exquisiteChestSlots);
            Assert.Equal(6, Config(host, true).wickerBasketSlots);
        }
    }

    [Fact]
    public void B2_EachContainerKindOpensWithTheConfigsSize()
    {
        using var host = Start(configText: "{ \"wickerBasketSlots\": 8, \"wickerBasketColumns\": 2 }");
        // The config sets only the wicker basket's 8 slots and 2 columns, so the other rows give
        // that config's defaults, for example 49 slots in 7 columns for the exquisite chest.
        var kinds = new[] { ("wickerbasket", 8, 2, "Wicker basket"), ("woodenbox", 10, 4, "Wooden box"), ("longcrate", 12, 4, "Long crate"),
            ("linencrate", 24, 6, "Linen crate"), ("cupboard", 36, 9, "Cupboard"), ("exquisitechest", 49, 7, "Exquisite chest") };
        int x = 0;
        foreach (var (code, slots, columns, title) in kinds)
        {
            // x goes 2, 4, ..., 12, so each container stands on its own soil.
            var pos = PlaceAndOpen(host, code, x += 2);
            Assert.Equal(title, host.TopDialog.SingleComposer.Elements.OfType<GuiElementDialogTitleBar>().Single().Text);
            var grid = host.TopDialog.SingleComposer.Elements.OfType<GuiElementItemSlotGrid>().Single();
            Assert.Equal((slots, columns), (grid.Inventory.Count, grid.Columns));
            var serverInventory = host.ServerWorld.GetBlockEntity<BlockEntityCBContainer>(pos).Inventory;
            Assert.Equal(slots, serverInventory.Count);
            Assert.Contains(serverInventory.InventoryID, host.ServerPlayer.Inventories.Opened.Keys);
            // Each dialog is closed by its title bar, and the server's opened list is empty before
            // the next kind.
            host.CloseByTitleBar();
            Assert.Empty(host.ServerPlayer.Inventories.Opened);
        }
    }

    [Fact]
    public void B5_ContentsLevelFollowsHowFullTheContainerIs()
    {
        using var host = Start();
        PlaceAndOpen(host, "woodenbox");
        // The renderer and its filledLevel field are reached by reflection, by type and field
        // name.
        var renderer = host.Client.EventApi.Renderers.Keys.Single(r => r.GetType().Name == "CBContainerContentsRenderer");
        int Level() => (int)renderer.GetType().GetField("filledLevel").GetValue(renderer);
        Assert.Equal(0, Level());

        host.GiveStack(1, "stick", 64);
        host.ClickSlot(1, hotbar: true);
        host.ClickSlot(0);
        // In the 10-slot wooden box each slot of 64 sticks raises the level by 10: one slot gives
        // 10, two give 20.
        Assert.Equal(10, Level());
        host.GiveStack(1, "stick", 64);
        host.ClickSlot(1, hotbar: true);
        host.ClickSlot(5);
        Assert.Equal(20, Level());
        host.RenderApi.Rendered.Clear();
        host.RenderFrame();
        // Model matrices are relative to the camera. Adding the camera's y to the moved origin
        // gives the world height 1.0625, that is 0.0625 above the box's base at y 1.
        var contents = new Matrixf { Values = host.RenderApi.Rendered.Single().ModelMatrix };
        Assert.Equal(1.0625f, contents.TransformPoint(0, 0, 0).Y + (float)host.ClientPlayer.Entity.CameraPos.Y, 0.001f);
        // A unit along y becomes 0.2 * 0.875 = 0.175, level 20 taken as 0.2 of a 0.875 span.
        Assert.Equal(0.2f * 0.875f, contents.TransformPoint(0, 1, 0).Y - contents.TransformPoint(0, 0, 0).Y, 0.001f);

        // Both stacks go back to hotbar slots 1 and 2. The level falls to 0, and an empty box
        // draws no contents mesh.
        host.ClickSlot(0);
        host.ClickSlot(1, hotbar: true);
        host.ClickSlot(5);
        host.ClickSlot(2, hotbar: true);
        Assert.Equal(0, Level());
        Assert.Equal(64, host.ServerPlayer.Inventories.Hotbar[2].StackSize);
        host.RenderApi.Rendered.Clear();
        host.RenderFrame();
        Assert.Empty(host.RenderApi.Rendered);
    }

    /// <summary>
    /// Like PlaceAndOpen, but it leaves the container closed.
    /// </summary>
    static BlockPos Place(StandInHost host, string code, int x)
    {
        var ground = new BlockPos(x, 0, 0);
        host.SetBlock("soil", ground);
        host.GiveStack(0, "containersbundle:" + code);
        host.AimAt(ground, BlockFacing.UP);
        host.RightClick();
        return ground.UpCopy();
    }

    [Fact]
    public void B3_LabelsAreWrittenAndDrawnWithTheirKindsOffsets()
    {
        using var host = Start();
        var kinds = new[] { ("lblstationarybasket", new Vec3f(0.5f, 0.225f, 0.15375f)), ("labeledtrunk", new Vec3f(0, 0.35f, 0.0925f)), ("cupboardwithlabel", new Vec3f(0.5f, 1.665f, -0.0175f)) };
        var expected = new Dictionary<BlockPos, Vec3f>();
        var colors = new Dictionary<string, int> { ["charcoal"] = ColorUtil.ColorFromRgba(30, 30, 30, 255), ["ochre"] = ColorUtil.ColorFromRgba(170, 100, 40, 255) };
        foreach (var (code, offset) in kinds)
        {
            // The containers stand 3 blocks apart along x, so Drawn matches each label to exactly
            // one of them.
            var pos = Place(host, code, expected.Count * 3);
            var pigment = expected.Count == 1 ? "ochre" : "charcoal";
            host.GiveStack(0, pigment);
            host.AimAt(pos, BlockFacing.NORTH);
            // A shift right click with a pigment held opens the writing dialog. Its text and the
            // pigment's colour reach both sides' block entity.
            host.KeyDown(GlKeys.ShiftLeft);
            host.RightClick();
            host.KeyUp(GlKeys.ShiftLeft);
            host.TypeText("Tools");
            host.ClickButton("Save");
            Assert.Equal("Tools", host.ServerWorld.GetBlockEntity<BlockEntityCBLabeledContainer>(pos).text);
            Assert.Equal("Tools", host.ClientWorld.GetBlockEntity<BlockEntityCBLabeledContainer>(pos).text);
            Assert.Equal(colors[pigment], host.ServerWorld.GetBlockEntity<BlockEntityCBLabeledContainer>(pos).color);
            Assert.Equal(colors[pigment], host.ClientWorld.GetBlockEntity<BlockEntityCBLabeledContainer>(pos).color);
            expected[pos] = offset;
        }
        // The label renderers between them use exactly the two pigment colours.
        Assert.Equal(colors.Values.Order(), host.Client.EventApi.Renderers.Keys.OfType<ChestLabelRenderer>().Select(r => r.Color).Distinct().Order());

        List<BlockPos> Drawn()
        {
            host.RenderApi.Rendered.Clear();
            host.RenderFrame();
            var cam = host.ClientPlayer.Entity.CameraPos;
            var drawn = new List<BlockPos>();
            foreach (var mesh in host.RenderApi.Rendered)
            {
                var o = new Matrixf { Values = mesh.ModelMatrix }.TransformPoint(0, 0, 0);
                // Each drawn mesh's origin, moved back by the camera, is matched to the container
                // whose x centre and z lie within a block of it. Its offset from that block's
                // corner must equal the kind's expected offset.
                var pos = expected.Keys.Single(p => Math.Abs(o.X + cam.X - p.X - 0.5) < 1 && Math.Abs(o.Z + cam.Z - p.Z) < 1);
                Assert.Equal(expected[pos].X, (float)(o.X + cam.X - pos.X), 0.001f);
                Assert.Equal(expected[pos].Y, (float)(o.Y + cam.Y - pos.Y), 0.001f);
                Assert.Equal(expected[pos].Z, (float)(o.Z + cam.Z - pos.Z), 0.001f);
                drawn.Add(pos);
            }
            return drawn;
        }

        Assert.Equal(3, Drawn().Count);
        var cupboard = expected.Keys.Last();
        host.AimAt(cupboard, BlockFacing.NORTH);
        host.RightClick();
        // An open cupboard's label is not drawn; the other 2 still are, and closing the cupboard
        // brings its label back.
        Assert.DoesNotContain(cupboard, Drawn());
        Assert.Equal(2, Drawn().Count);
        host.CloseByTitleBar();
        Assert.Contains(cupboard, Drawn());

        // At z -26 the player is far from all three containers, and no label is drawn.
        host.MovePlayer(0.5, 1, -26);
        Assert.Empty(Drawn());
    }

    [Fact]
    public void B4_LabeledCupboardHelpOffersWritingWithEveryPigment()
    {
        using var host = Start();
        var pos = Place(host, "cupboardwithlabel", 0);
        host.AimAt(pos, BlockFacing.NORTH);
        var help = host.ClientWorld.GetBlock(pos).GetPlacedBlockInteractionHelp(host.ClientWorld, host.ClientPlayer.CurrentBlockSelection, host.ClientPlayer);
        // The first help entry offers writing with shift and right click, listing each pigment
        // collectible in the world's collectible order. The second entry is opening the container.
        Assert.Equal(("blockhelp-sign-write", "shift", EnumMouseButton.Right), (help[0].ActionLangCode, help[0].HotKeyCode, help[0].MouseButton));
        var pigments = host.ClientWorld.Collectibles.Where(c => c.Attributes?["pigment"].Exists == true).Select(c => c.Code);
        Assert.Equal(pigments, help[0].Itemstacks.Select(s => s.Collectible.Code));
        Assert.Equal("blockhelp-chest-open", help[1].ActionLangCode);
    }
}
