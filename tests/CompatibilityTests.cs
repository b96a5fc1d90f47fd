/*
 * Drives the build-camera plugin as the host would and checks the adapter through the captured
 * console and OCDheim's return values. Each test gets a fresh plugin and log; Dispose sends
 * OnDestroy and empties the loader so no hook or registration carries into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using OCDheim;
using UnityEngine;
using ValheimBuildCamera;
using Xunit;

namespace Tests;

// One class, so its tests run one at a time: the adapter is static and Harmony's hooks are process-wide.
public sealed class CompatibilityTests : IDisposable
{
    readonly BuildCameraPlugin plugin = new();
    readonly StringWriter log = new();

    public CompatibilityTests() { Console.SetOut(log); MessageHud.instance = new MessageHud(); }

    public void Dispose() { Send("OnDestroy"); Chainloader.PluginInfos.Clear(); }

    void Send(string message) => typeof(BuildCameraPlugin).GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

    void Load(BaseUnityPlugin ocd) => Chainloader.PluginInfos["dymek.dev.OCDheim"] = new PluginInfo { Instance = ocd };

    void Start() { Load(new OCDheimPlugin()); Send("Awake"); Send("Update"); }

    (RaycastHit?, bool) Ask() => (PrecisePieceSnapper.SnapBuildPiece(), RemoveExpensiveUnnecessaryCalls.ShouldSuppressVanillaValheim());

    (RaycastHit?, bool) AskInBatch()
    {
        (RaycastHit?, bool) answer = default;
        plugin.PlaceBatch([() => answer = Ask()]);
        return answer;
    }

    [Fact]
    public void LateOcdheimIsHookedTwoSecondsAfterTheLastTry()
    {
        Send("Awake"); Send("Update");
        Load(new OCDheimPlugin());
        Send("Update");
        Assert.DoesNotContain("compatibility enabled", log.ToString());
        // The first Update already missed OCDheim; 2100 ms outlasts the two-second wait before the
        // next try.
        Thread.Sleep(2100);
        Send("Update");
        Assert.Contains("compatibility enabled", log.ToString());
    }

    [Fact]
    public void PluginWithoutOcdheimTypesIsReportedOnce()
    {
        Load(new BaseUnityPlugin());
        Send("Awake"); Send("Update");
        Thread.Sleep(2100);
        Send("Update");
        // Split gives one more piece than there are matches, so 2 means exactly one report across
        // both tries.
        Assert.Equal(2, log.ToString().Split("compatibility unavailable").Length);
    }

    [Fact]
    public void BatchOverridesSnapAndSuppressOnlyWhileItOwnsPlacement()
    {
        Start();
        PrecisePieceSnapper.nodes = [new(0, 0, 0)];
        PrecisePieceSnapper.aim = new(5, 0, 0);
        // Node 0 is 5 away from the aim, past reach 1: no snap of its own, yet inside the batch
        // vanilla is still suppressed.
        Assert.Equal((null, false), Ask());
        Assert.Equal((null, true), AskInBatch());
        PrecisePieceSnapper.aim = new(0.5f, 0, 0);
        var own = (new RaycastHit { point = new(0, 0, 0) }, true);
        Assert.Equal(own, Ask());
        // At 0.5 away OCDheim snaps to the node, but inside the batch the snap is withheld.
        Assert.Equal((null, true), AskInBatch());
        plugin.enabled = false;
        // A disabled plugin no longer owns placement, so OCDheim's own answer comes through.
        Assert.Equal(own, AskInBatch());
    }

    [Fact]
    public void SnapSearchLeavesTheCallersListUntilShutdown()
    {
        Start();
        var nodes = new List<Vector3> { new(5, 0, 0), new(1, 0, 0) };
        Assert.Equal(new Vector3(1, 0, 0), SnapTree.FindNearestSnapNodeTo(nodes, default, 2));
        // The search found (1, 0, 0) yet the list keeps its order, so it ran on a copy.
        Assert.Equal(new Vector3(5, 0, 0), nodes[0]);
        // The pooled copy starts empty, so the last search's nodes are not found again.
        Assert.Null(SnapTree.FindNearestSnapNodeTo([new(9, 0, 0)], default, 2));
        Assert.Null(SnapTree.FindNearestSnapNodeTo(null, default, 2));
        Send("OnDestroy");
        SnapTree.FindNearestSnapNodeTo(nodes, default, 2);
        // After shutdown the original search sorts the caller's list in place again.
        Assert.Equal(new Vector3(1, 0, 0), nodes[0]);
    }

    [Fact]
    public void PlacementErrorCancelsTheBatch()
    {
        Start();
        var ran = false;
        plugin.PlaceBatch([() => throw new InvalidOperationException(), () => ran = true]);
        Assert.False(ran);
        Assert.Contains("[TopLeft] Multi-build stopped", log.ToString());
        // An error Recover passes on still leaves PlaceBatch, and afterwards, outside any batch,
        // OCDheim answers unchanged.
        Assert.Throws<OutOfMemoryException>(() => plugin.PlaceBatch([() => throw new OutOfMemoryException()]));
        PrecisePieceSnapper.nodes = [new(0, 0, 0)];
        PrecisePieceSnapper.aim = new(5, 0, 0);
        Assert.Equal((null, false), Ask());
    }
}
