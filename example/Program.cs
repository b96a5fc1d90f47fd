// Plays the host's part: BepInEx loads the plugins, Unity sends their messages and the game calls OCDheim.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using OCDheim;
using ValheimBuildCamera;

// OCDheim is registered before Awake, so the first Update can hook it at once instead of retrying
// later.
Chainloader.PluginInfos["dymek.dev.OCDheim"] = new PluginInfo { Instance = new OCDheimPlugin() };
MessageHud.instance = new MessageHud();
var plugin = new BuildCameraPlugin();
void Send(string message) => typeof(BuildCameraPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
Send("Awake");
Send("Update");

// Only the node at 2 lies within reach 1 of the aim at 2.4 (distance 0.4), so the snap is (2, 0,
// 0).
PrecisePieceSnapper.nodes = [new(0, 0, 0), new(5, 0, 0), new(2, 0, 0)];
PrecisePieceSnapper.aim = new(2.4f, 0, 0);
Console.WriteLine("Snap with no batch: " + PrecisePieceSnapper.SnapBuildPiece()?.point);
Console.WriteLine("Nodes after the search: " + string.Join(" ", PrecisePieceSnapper.nodes));
// The thrown error cancels the batch, so the third placement never runs.
plugin.PlaceBatch([
    () => Console.WriteLine($"In the batch: snap {PrecisePieceSnapper.SnapBuildPiece()?.point.ToString() ?? "none"}, suppress {RemoveExpensiveUnnecessaryCalls.ShouldSuppressVanillaValheim()}"),
    () => throw new InvalidOperationException("the piece is blocked"),
    () => Console.WriteLine("Third placement ran"),
]);
Send("OnDestroy");
