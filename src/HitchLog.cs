using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Writes the frames that are slower than a threshold to the log (BepInEx/LogOutput.log), with what moved around on them (garbage collection, new or vanished objects, rebuilt build piece areas, smoke, objects still arriving), so the cause of a spike can be found without editing files. A second per-system measurement names which of the game's parts took the time.
public class HitchLog : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<int> Threshold;	// milliseconds

    private int gc0, gc2, objects, pieces, rebuilds;
    private bool primed;
    public static readonly List<string> Recent = [];

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Hitch logger", "Log hitches", false,
            "Frames slower than the threshold go into the log (BepInEx/LogOutput.log) with what was happening, to find what causes spikes.");
        Threshold = c.Bind("Hitch logger", "Hitch threshold (ms)", 50, new ConfigDescription("Frames slower than this are logged.", new AcceptableValueRange<int>(20, 500)));
    }

    private void Update()
    {
        HitchSystems.Sync(On.Value && HitchSystems.On.Value);
        if (!On.Value || Player.m_localPlayer == null || ZNetScene.instance == null)
        {
            primed = false;
            HitchSystems.Reset();
            return;
        }
        int gc0 = System.GC.CollectionCount(0);
        int gc2 = System.GC.CollectionCount(2);
        int objects = ZNetScene.instance.NrOfInstances();
        int pieces = WearNTear.GetAllInstances().Count;
        int rebuilds = Combiner.Rebuilds;
        float ms = Time.unscaledDeltaTime * 1000f;
        if (primed && ms > Threshold.Value)
        {
            var what = new List<string>();
            if (gc0 != this.gc0 || gc2 != this.gc2)
            {
                what.Add($"garbage collection x{gc0 - this.gc0}" + (gc2 != this.gc2 ? " (full)" : ""));
            }
            if (objects != this.objects)
            {
                what.Add($"objects {objects - this.objects:+0;-0} (area loading)");
            }
            if (pieces != this.pieces)
            {
                what.Add($"pieces {pieces - this.pieces:+0;-0}");
            }
            if (rebuilds != this.rebuilds)
            {
                what.Add($"combined areas rebuilt {rebuilds - this.rebuilds}");
            }
            what.Add($"wear {Overlay.WearUpdaterMs:0.0} ms");
            what.Add($"smoke {Smoke.GetTotalSmoke()}");
            if (SpreadLoading.On.Value && SpreadLoading.Waiting > 0)
            {
                what.Add($"{SpreadLoading.Waiting} objects still loading");
            }
            string systems = HitchSystems.Summary();
            if (systems.Length > 0)
            {
                what.Insert(0, systems);
            }
            string line = $"Hitch {ms:0} ms: " + string.Join(", ", what);
            Plugin.Log.LogInfo(line);
            Recent.Add($"{System.DateTime.Now:HH:mm:ss} {line}");
            if (Recent.Count > 4)
            {
                Recent.RemoveAt(0);
            }
        }
        HitchSystems.Reset();
        this.gc0 = gc0;
        this.gc2 = gc2;
        this.objects = objects;
        this.pieces = pieces;
        this.rebuilds = rebuilds;
        primed = true;
    }
}

// Per-system measurement for the hitch log. The hitch logger only sees the
// length of the whole frame; timing each of the game's main update methods
// shows which part of the frame was long, and counting the physics steps shows
// when a frame needed more than one. The methods are only patched while the
// hitch logger and this breakdown are both on.
public static class HitchSystems
{
    public static ConfigEntry<bool> On;

    // The timed methods and the name each gets in the hitch line.
    private static readonly (System.Type type, string method, string name)[] Targets =
    [
        (typeof(MonoUpdaters), "Update", "creatures and objects"),
        (typeof(MonoUpdaters), "FixedUpdate", "physics-step code"),
        (typeof(MonoUpdaters), "LateUpdate", "late updates"),
        (typeof(ZNet), "Update", "network"),
        (typeof(ZNet), "LateUpdate", "network send"),
        (typeof(ZNetScene), "Update", "object loading"),
        (typeof(ZoneSystem), "Update", "zone generation"),
        (typeof(Pathfinding), "Update", "navmesh building"),
        (typeof(Heightmap), "Regenerate", "terrain rebuild"),
        (typeof(ClutterSystem), "LateUpdate", "grass"),
        (typeof(Minimap), "Update", "map"),
        (typeof(EnvMan), "Update", "weather"),
        (typeof(WearNTearUpdater), "Update", "building wear"),
        (typeof(Player), "Update", "players"),
        (typeof(GameCamera), "LateUpdate", "camera"),
        (typeof(Hud), "Update", "HUD"),
    ];

    private static readonly Dictionary<MethodBase, int> index = [];
    private static readonly long[] ticks = new long[Targets.Length];
    private static int steps;
    private static readonly int fixedIndex = 1;
    private static Harmony harmony;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Hitch logger", "Break down by system", true,
            "Hitch lines also say which of the game's systems took the time (object loading, terrain, grass, network...).");
    }

    public static void Sync(bool want)
    {
        if (want == (harmony != null))
        {
            return;
        }
        if (want)
        {
            harmony = new Harmony("welnelix.brilerio.hitch");
            var pre = new HarmonyMethod(typeof(HitchSystems), nameof(Pre));
            var post = new HarmonyMethod(typeof(HitchSystems), nameof(Post));
            for (int i = 0; i < Targets.Length; i++)
            {
                var m = AccessTools.Method(Targets[i].type, Targets[i].method);
                if (m == null)
                {
                    Plugin.Log.LogWarning($"Hitch report: {Targets[i].type.Name}.{Targets[i].method} not found");
                    continue;
                }
                index[m] = i;
                try
                {
                    harmony.Patch(m, prefix: pre, postfix: post);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Hitch report: {m.Name}: {e.Message}");
                }
            }
        }
        else
        {
            // Removes only the timing patches; the plugin's other patches stay.
            harmony.UnpatchAll(harmony.Id);
            harmony = null;
            index.Clear();
        }
        Reset();
    }

    private static void Pre(out long __state) => __state = System.Diagnostics.Stopwatch.GetTimestamp();

    private static void Post(MethodBase __originalMethod, long __state)
    {
        if (!index.TryGetValue(__originalMethod, out int i))
        {
            return;
        }
        ticks[i] += System.Diagnostics.Stopwatch.GetTimestamp() - __state;
        // Each call of the fixed update is one physics step.
        if (i == fixedIndex)
        {
            steps++;
        }
    }

    public static void Reset()
    {
        System.Array.Clear(ticks, 0, ticks.Length);
        steps = 0;
    }

    // Up to four systems that took a millisecond or more, biggest first, and the
    // number of physics steps when there was more than one; empty while the
    // breakdown is off.
    public static string Summary()
    {
        if (harmony == null)
        {
            return "";
        }
        double perMs = (double)System.Diagnostics.Stopwatch.Frequency / 1000;
        var parts = Enumerable.Range(0, Targets.Length)
            .Where(i => ticks[i] / perMs >= 1)
            .OrderByDescending(i => ticks[i])
            .Take(4)
            .Select(i => $"{Targets[i].name} {ticks[i] / perMs:0} ms")
            .ToList();
        if (steps > 1)
        {
            parts.Add($"{steps} physics steps");
        }
        return string.Join(", ", parts);
    }
}
