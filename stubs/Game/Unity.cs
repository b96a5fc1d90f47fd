// Stand-in for the Unity engine: only the members the plugin and its host use.
using System;
using System.Diagnostics;

namespace UnityEngine;

public class Object
{
    public static implicit operator bool(Object o) => o is not null;
}

public class Behaviour : Object
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled;
}

public class MonoBehaviour : Behaviour { }

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static float Distance(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    public override string ToString() => $"({x}, {y}, {z})";
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
}

public static class Time
{
    // The engine's clock: real seconds since start, not settable.
    static readonly Stopwatch clock = Stopwatch.StartNew();
    public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void LogWarning(object message) => Console.WriteLine(message);
}
