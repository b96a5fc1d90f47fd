// Stand-in for the OCDheim plugin: a small working snap search, loaded at run time only.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace OCDheim;

[BepInPlugin("dymek.dev.OCDheim", "OCDheim", "1.0.0")]
public class OCDheimPlugin : BaseUnityPlugin { }

// NoInlining on each hooked method: an inlined copy in its caller would never run the hook.
public static class SnapTree
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3? FindNearestSnapNodeTo(List<Vector3> nodes, Vector3 point, float reach)
    {
        if (nodes == null) return null;
        nodes.Sort((a, b) => Vector3.Distance(a, point).CompareTo(Vector3.Distance(b, point)));
        return nodes.Count > 0 && Vector3.Distance(nodes[0], point) <= reach ? nodes[0] : null;
    }
}

public static class PrecisePieceSnapper
{
    public static Vector3 aim;
    public static List<Vector3> nodes = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static RaycastHit? SnapBuildPiece() =>
        SnapTree.FindNearestSnapNodeTo(nodes, aim, 1f) is Vector3 node ? new RaycastHit { point = node } : null;
}

public static class RemoveExpensiveUnnecessaryCalls
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ShouldSuppressVanillaValheim() => PrecisePieceSnapper.SnapBuildPiece() != null;
}
