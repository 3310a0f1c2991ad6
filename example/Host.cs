// The host's part, as BepInEx's chainloader does it inside the game: reads the plug-in's
// [BepInPlugin], refuses it when a hard dependency is missing, fills Chainloader.PluginInfos, gives
// Info.Location, and adds the plug-in to its GameObject so that Awake runs.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>Marks a plug-in as already loaded, as the chainloader does for each one it loads.</summary>
    public static void Present(string guid, string name) =>
        Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0"), Location = "" };

    public static BaseUnityPlugin Load(Type type)
    {
        var meta = type.GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(type + " has no [BepInPlugin]");
        foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            if (dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Chainloader.PluginInfos.ContainsKey(dep.DependencyGUID))
                throw new InvalidOperationException($"{meta.Name} needs {dep.DependencyGUID}, which is not loaded: skipped");
        var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
        Chainloader.PluginInfos[meta.GUID] = info;
        var manager = new GameObject("BepInEx_Manager");
        BaseUnityPlugin.Loading = info;
        try { return (BaseUnityPlugin)manager.AddComponent(type); }
        finally { BaseUnityPlugin.Loading = null; }
    }

    /// <summary>A new scene and host: every object gone, no plug-in loaded.</summary>
    public static void Reset()
    {
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        new HarmonyLib.Harmony("welnelix.brilerio").UnpatchAll("welnelix.brilerio");
    }
}
