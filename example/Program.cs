// Starts the stand-in host with every mod in the build, ticks a little, prints what each mod started and stops.
using GameStandIn;

string[] mods = { "001_BackpackGroundAccess", "002_BetterChisel", "003_ContainersBundle", "004_FallingTree", "005_VSRoofing", "006_FlickeringLights", "007_workbenchexpansionsrcblockentity" };
var host = new StandInHost(echoLog: true);
host.Start(mods);
host.Tick(1000);
foreach (var mod in host.Mods)
{
    var systems = host.Server.Systems.Concat(host.Client.Systems).Where(s => s.Mod == mod).Select(s => s.GetType().Name).Distinct();
    Console.WriteLine($"{mod.Info.ModID} {mod.Info.Version}: started {string.Join(", ", systems)}");
}
Console.WriteLine($"Blocks: {host.ServerWorld.Blocks.Count}, items: {host.ServerWorld.Items.Count}, hotkeys: {string.Join(", ", host.Client.InputApi.HotKeys.Keys)}");
host.Stop();
