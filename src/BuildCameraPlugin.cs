using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ValheimBuildCamera;

[BepInPlugin("valheim.buildcamera", "Build Camera", "1.0.0")]
public class BuildCameraPlugin : BaseUnityPlugin
{
    bool placing;

    void Awake() => OcdCompatibility.Initialize(this, () => placing, reason =>
    {
        placing = false; Debug.Log("[Build Camera] " + reason);
    });

    // Ensure throttles itself, so it can be called every frame.
    void Update() => OcdCompatibility.Ensure();

    void OnDestroy() => OcdCompatibility.Shutdown();

    /// <summary>
    /// The multi-build batch owns placement while it runs. A placement error cancels it only when
    /// Recover takes it; what Recover passes on still propagates.
    /// </summary>
    public void PlaceBatch(IEnumerable<Action> placements)
    {
        placing = true;
        try
        {
            foreach (var place in placements)
            {
                if (!placing) break;
                try { place(); }
                catch (Exception e) when (OcdCompatibility.Recover(e)) { }
            }
        }
        finally { placing = false; }
    }
}
