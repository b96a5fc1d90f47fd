/*
 * Hooks OCDheim's snapping, vanilla-suppression and nearest-node search through Harmony, found by
 * reflection once that plugin is loaded. Initialize stores the owning plugin and two callbacks.
 * Ensure is meant to be called repeatedly and retries at most every two seconds until installation
 * succeeds. The snap and suppress prefixes consult the ownership callback on every call. The
 * search prefix and finalizer share a small pool of lists. Shutdown removes the patches and clears
 * all shared state, and Recover cancels a batch through the stored callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimBuildCamera;

/// <summary>
/// Optional adapter for OCDheim without taking a compile dependency on it. Its snap search works on a private
/// copy of the list it is given, and its snapping and suppression checks are overridden while a batch owns
/// placement. If the hooks cannot be installed, any that were applied are removed again.
/// </summary>
public static class OcdCompatibility
{
    static BaseUnityPlugin owner;
    static Func<bool> ownsPlacement;
    static Action<string> cancelBatch;
    static Harmony patches;
    static bool installed, warned;
    /// <summary>
    /// Unscaled time before which Ensure does nothing; Initialize resets it to zero so the first
    /// call can try at once.
    /// </summary>
    static float nextCheck;
    /// <summary>
    /// Pool of cleared snapshot lists that the search prefix reuses and the finalizer refills.
    /// </summary>
    static readonly Stack<List<Vector3>> buffers = new Stack<List<Vector3>>();

    public static void Initialize(BaseUnityPlugin plugin, Func<bool> owns, Action<string> cancel)
    {
        owner = plugin; ownsPlacement = owns; cancelBatch = cancel; nextCheck = 0f;
    }

    public static void Ensure()
    {
        if (installed || !owner || Time.unscaledTime < nextCheck) return;
        // Set before the plugin lookup so that a missing or failed install is retried only every
        // two seconds; a failure at 10s allows the next attempt at 12s.
        nextCheck = Time.unscaledTime + 2f;
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("dymek.dev.OCDheim", out var info) || !info.Instance) return;
        try
        {
            var asm = info.Instance.GetType().Assembly;
            var snapper = asm.GetType("OCDheim.PrecisePieceSnapper");
            var filter = asm.GetType("OCDheim.RemoveExpensiveUnnecessaryCalls");
            var tree = asm.GetType("OCDheim.SnapTree");
            if (snapper == null || filter == null || tree == null) throw new MissingMemberException("OCDheim snapping types changed");
            var snap = AccessTools.Method(snapper, "SnapBuildPiece", Type.EmptyTypes);
            var suppress = AccessTools.Method(filter, "ShouldSuppressVanillaValheim", Type.EmptyTypes);
            // SingleOrDefault throws if several overloads match, and that lands in the catch like
            // any other signature mismatch.
            var search = tree.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).SingleOrDefault(
                m => m.Name == "FindNearestSnapNodeTo" && m.GetParameters().Length == 3 && m.GetParameters()[0].ParameterType == typeof(List<Vector3>));
            // Return types are checked because the prefixes write __result as RaycastHit? and
            // bool.
            if (snap == null || snap.ReturnType != typeof(RaycastHit?) || suppress == null ||
                suppress.ReturnType != typeof(bool) || search == null)
                throw new MissingMethodException("OCDheim snapping signatures changed");
            patches = new Harmony("valheim.buildcamera.ocd.compat");
            patches.Patch(snap, prefix: Patch(nameof(SnapPrefix)));
            patches.Patch(suppress, prefix: Patch(nameof(SuppressPrefix)));
            patches.Patch(search, prefix: Patch(nameof(SnapshotPrefix)), finalizer: Patch(nameof(SnapshotFinalizer)));
            installed = true;
            Debug.Log("[Build Camera] OCDheim compatibility enabled: isolated snap search and protected batch placement.");
        }
        catch (Exception e)
        {
            // Removes any hooks applied before the failure so none stay half-installed; warned
            // limits the log to one warning until Shutdown.
            patches?.UnpatchSelf(); patches = null;
            if (!warned) { warned = true; Debug.LogWarning("[Build Camera] OCDheim compatibility unavailable: " + e); }
        }
    }

    /// <summary>
    /// Looks up private static methods by name, so renaming a prefix breaks installation.
    /// </summary>
    static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(OcdCompatibility).GetMethod(name,
        BindingFlags.Static | BindingFlags.NonPublic));
    /// <summary>
    /// The owner check uses Unity's object test, so a destroyed plugin counts as not owning
    /// placement.
    /// </summary>
    static bool BatchOwnsPlacement => owner && owner.isActiveAndEnabled && ownsPlacement != null && ownsPlacement();

    /// <summary>
    /// Returning false skips OCDheim's method and keeps the __result set here.
    /// </summary>
    static bool SnapPrefix(ref RaycastHit? __result)
    {
        if (!BatchOwnsPlacement) return true;
        // While the batch owns placement, OCDheim reports no snap.
        __result = null; return false;
    }

    static bool SuppressPrefix(ref bool __result)
    {
        if (!BatchOwnsPlacement) return true;
        // While the batch owns placement, OCDheim is told to suppress vanilla handling.
        __result = true; return false;
    }

    /// <summary>
    /// __0 binds the first argument by position, so reassigning it makes OCDheim search the copy
    /// instead of the caller's list.
    /// </summary>
    static void SnapshotPrefix(ref List<Vector3> __0, out List<Vector3> __state)
    {
        __state = null;
        if (__0 == null) return;
        var snapshot = buffers.Count == 0 ? new List<Vector3>(__0.Count) : buffers.Pop();
        snapshot.AddRange(__0); __state = snapshot; __0 = snapshot;
    }

    /// <summary>
    /// Harmony runs finalizers even when the search throws, so the buffer still returns to the
    /// pool, and the exception is not swallowed.
    /// </summary>
    static void SnapshotFinalizer(List<Vector3> __state)
    {
        if (__state == null) return;
        __state.Clear();
        // Keeps at most eight lists and drops any grown beyond 4096 entries; a list that grew to
        // 5000 points is left for collection.
        if (buffers.Count < 8 && __state.Capacity <= 4096) buffers.Push(__state);
    }

    /// <summary>
    /// Returns true only when the cancel callback, log and message all ran without throwing.
    /// </summary>
    public static bool Recover(Exception error)
    {
        if (error is OutOfMemoryException || error is StackOverflowException ||
            !owner || cancelBatch == null) return false;
        try
        {
            cancelBatch("Multi-build stopped after a placement error. Camera remains available.");
            Debug.LogWarning("[Build Camera] Multi-build cancelled safely; camera remains usable. " + error);
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                "Multi-build stopped after a placement error. You can keep using the camera.");
            return true;
        }
        catch (Exception cleanupError) { Debug.LogWarning("[Build Camera] Multi-build recovery failed: " + cleanupError); return false; }
    }

    public static void Shutdown()
    {
        // Resetting installed and warned lets a later Initialize and Ensure install and warn
        // again.
        patches?.UnpatchSelf(); patches = null; installed = warned = false; owner = null;
        ownsPlacement = null; cancelBatch = null; buffers.Clear();
    }
}
