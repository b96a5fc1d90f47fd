// Stand-in for BepInEx: the plugin base class, the attribute that marks a plugin and its loaded entry.
using System;
using UnityEngine;

namespace BepInEx;

public class BaseUnityPlugin : MonoBehaviour { }

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version) { }
}

public class PluginInfo
{
    public BaseUnityPlugin Instance { get; set; }
}
