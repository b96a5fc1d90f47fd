// Stand-in for BepInEx's loader: the loaded plugins by GUID, filled by the host.
using System.Collections.Generic;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
}
