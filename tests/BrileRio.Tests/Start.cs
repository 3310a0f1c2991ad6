/*
 * Shared setup for every test class. Each constructor resets the host, builds a new scene,
 * registers RuneheimCore as present and loads Plugin, and Dispose fails the test if the engine
 * recorded errors. Tests run one at a time, as the assembly attribute requires, because host,
 * engine and config state are reached statically.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BrileRio;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrileRio.Tests;

/// <summary>Each test starts from a new scene and loads the plug-in as the example does.</summary>
public abstract class Started : IDisposable
{
    protected readonly Plugin Plugin;

    /// <summary>
    /// dedicated builds the world as a dedicated server.
    /// </summary>
    protected Started(bool dedicated = false)
    {
        Host.Reset();
        Scene.World(dedicated);
        Host.Present("welnelix.runeheimcore", "RuneheimCore");
        Plugin = (Plugin)Host.Load(typeof(Plugin));
    }

    /// <summary>
    /// Single requires exactly one page with this id.
    /// </summary>
    protected static RhPage Page => RhSettings.Pages.Single(p => p.Id == "rp_performance");
    protected static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));

    public void Dispose()
    {
        // Any engine error raised during the test fails it here.
        Assert.Empty(Engine.Errors);
        Host.Reset();
    }
}

public class StartTests : Started
{
    [Fact]
    public void AwakeBindsPatchesAttachesAndLogs()
    {
        Assert.True(Logged("BrileRio 0.11.0 loaded."));
        Assert.True(Plugin.Config.TryGetEntry<bool>(new ConfigDefinition("World", "Faster dungeon generation"), out _));
        Assert.EndsWith("translations", RhLoc.Folders.Last());
        Assert.Contains(Plugin.Config, RhServer.Watched);
        // Seventeen behaviours sit under the plug-in besides the Plugin component itself, which
        // the -1 removes.
        Assert.Equal(17, Plugin.GetComponentsInChildren<MonoBehaviour>().Length - 1);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        Assert.Contains("Combined building meshes", Page.ToString());
    }

    [Fact]
    public void MissingRuneheimCoreIsRefused()
    {
        // The constructor's load is undone and a world is built without RuneheimCore, so loading
        // throws and the plug-in is not registered.
        Host.Reset();
        Scene.World();
        Assert.Throws<InvalidOperationException>(() => Host.Load(typeof(Plugin)));
        Assert.False(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
    }
}
