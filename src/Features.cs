/*
 * Holds several separate optimisations driven by settings, plus the on-screen readout.
 * LightLimiter and MipStreaming are components that poll their settings on a timer, save the
 * game's values before overwriting them, and restore them when switched off. MachineChecks uses
 * Harmony patches to thin out updates of distant plants, smelters and fireplaces. Overlay reads
 * counters published by these and other classes, rebuilds its text once a second while open, draws
 * it in OnGUI and echoes it to the log.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
// ReSharper disable InconsistentNaming

namespace BrileRio;

// Fewer point lights lighting up and casting shadows: the game's own light limits are set from the
// config, and put back when switched off.
public class LightLimiter : MonoBehaviour
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<int> MaxLights = null!, MaxShadows = null!;
    private bool applied;
    /// <summary>
    /// savedX hold the game's own limits; setX hold what this component last wrote, so it can tell
    /// its own value apart from one the game has put there since.
    /// </summary>
    private int savedLights, savedShadows, setLights, setShadows;
    private float next;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Lights", "Limit lights", false,
            "Only the nearest lights light up and cast shadows (fires and torches keep their flame). " +
            "Usually the biggest cost in a base full of torches.");
        MaxLights = c.Bind("Lights", "Max lights", 12,
            new ConfigDescription("How many of the nearest point lights shine.", new AcceptableValueRange<int>(1, 64)));
        MaxShadows = c.Bind("Lights", "Max light shadows", 2,
            new ConfigDescription("How many of the nearest point lights cast shadows.", new AcceptableValueRange<int>(0, 16)));
    }

    private void Update()
    {
        // Runs at most once a second of unscaled time, so it keeps working while the game's time
        // scale is changed.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        if (!On.Value)
        {
            if (!applied) return;
            // Restores only while the limit still holds the value set here; if the game changed it
            // in the meantime, the game's newer value is kept.
            if (LightLod.m_lightLimit == setLights) LightLod.m_lightLimit = savedLights;
            if (LightLod.m_shadowLimit == setShadows) LightLod.m_shadowLimit = savedShadows;
            applied = false;
            return;
        }
        // Save the game's own limits, unless they still hold what was set here.
        if (!applied || LightLod.m_lightLimit != setLights) savedLights = LightLod.m_lightLimit;
        if (!applied || LightLod.m_shadowLimit != setShadows) savedShadows = LightLod.m_shadowLimit;
        applied = true;
        LightLod.m_lightLimit = setLights = MaxLights.Value;
        // Shadows are capped by the light count: Max lights 1 with Max light shadows 2 gives a
        // shadow limit of 1.
        LightLod.m_shadowLimit = setShadows = Mathf.Min(MaxShadows.Value, MaxLights.Value);
    }

    private void OnDestroy()
    {
        // Puts the saved limits back unconditionally, unlike the switched-off path, which first
        // checks that they still hold this component's values.
        if (!applied) return;
        LightLod.m_lightLimit = savedLights;
        LightLod.m_shadowLimit = savedShadows;
    }
}

// Crops, smelters, kilns and fires work out tiny amounts of progress (growth, heat, charcoal) at
// regular turns, including far away. The amounts are worked out from the time between turns, so
// running the turns less often produces exactly the same result, just a moment later, and still
// catches up when you come closer. Distant ones run far fewer turns; near ones are untouched.
public static class MachineChecks
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<float> Distance = null!;
    public static ConfigEntry<int> Every = null!;

    /// <summary>
    /// Skip counters for each object; the weak table lets a destroyed machine's entry be collected
    /// with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Object, Turn> turns = new();
    private class Turn { public int N; }
    /// <summary>
    /// Direct access to the plant's next-update time, which the crop patch pushes later.
    /// </summary>
    private static readonly AccessTools.FieldRef<Plant, float> PlantNext =
        AccessTools.FieldRefAccess<Plant, float>("m_updateTime");

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Crops and machines", "Fewer checks far away", false,
            "Distant crops, smelters, kilns and fires run their routine checks less often. They catch " +
            "up on the time in between, so crops grow and machines produce exactly as before.");
        Distance = c.Bind("Crops and machines", "Distance", 40f,
            new ConfigDescription("Metres from you beyond which crops and machines check less often.",
                new AcceptableValueRange<float>(20f, 150f)));
        Every = c.Bind("Crops and machines", "Check every (times vanilla)", 4,
            new ConfigDescription("Distant ones check once every this many of vanilla's checks.",
                new AcceptableValueRange<int>(2, 10)));
    }

    private static bool Far(Component c)
    {
        var p = Player.m_localPlayer;
        // With the feature off or no local player, nothing counts as far, so every turn runs.
        if (!On.Value || p == null || c == null) return false;
        float d = Distance.Value;
        // Compares squared distances to avoid a square root: at 40 m the threshold is 1600.
        return (c.transform.position - p.transform.position).sqrMagnitude > d * d;
    }

    // True when this machine should skip this turn instead.
    private static bool SkipTurn(Object o)
    {
        // With Every 4 the counter goes 1, 2, 3 (skip), then reaches 4, resets and runs, so one
        // turn in four runs. The count only advances on far turns and carries over if the machine
        // comes near and moves away again.
        var t = turns.GetOrCreateValue(o);
        if (++t.N < Every.Value) return true;
        t.N = 0;
        return false;
    }

    [HarmonyPatch(typeof(Plant), "SUpdate")]
    private static class Crops
    {
        /// <summary>
        /// Records the update time before the game's method so the postfix can tell whether an
        /// update actually ran in this call.
        /// </summary>
        private static void Prefix(Plant __instance, out float __state) => __state = PlantNext(__instance);

        private static void Postfix(Plant __instance, float __state)
        {
            try
            {
                // Acts only when the game moved the update time, meaning it just ran an update,
                // and the plant is far.
                if (__instance == null || PlantNext(__instance) == __state || !Far(__instance)) return;
                // Every 4 adds 30 s on top of the game's 10 s step, so the next update comes about
                // 40 s after this one.
                PlantNext(__instance) += (Every.Value - 1) * 10f; // updates normally run every 10 s
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    private static class Smelters
    {
        private static bool Prefix(Smelter __instance)
        {
            // Returning false skips the game's method for this call; any exception falls back to
            // running it.
            try { return !Far(__instance) || !SkipTurn(__instance); } catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "CheckEnv")]
    private static class Fires
    {
        private static bool Prefix(Fireplace __instance)
        {
            // Same rule as smelters: near fires always run this check, and far ones run one call
            // in every Every calls.
            try { return !Far(__instance) || !SkipTurn(__instance); } catch { return true; }
        }
    }
}

// Turns Unity's texture streaming on: video memory holds only the texture detail needed, for cards
// that run out of video memory. Harmless when memory is ample. Put everything back when switched off.
public class MipStreaming : MonoBehaviour
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<int> BudgetMb = null!;

    private bool applied;
    /// <summary>
    /// The game's streaming settings as they were when this component first applied its own;
    /// restored when switched off.
    /// </summary>
    private bool savedActive, savedAll;
    private float savedBudget;
    private float next;
    private bool reported;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Rendering", "Texture streaming", false,
            "Video memory holds only the texture detail you can see (for graphics cards short on " +
            "memory). Works on the game's textures that support it.");
        BudgetMb = c.Bind("Rendering", "Texture memory budget (MB)", 2048,
            new ConfigDescription("Video memory textures may use while streaming.", new AcceptableValueRange<int>(512, 8192)));
    }

    private void Update()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 2f;
        if (!On.Value)
        {
            if (!applied) return;
            QualitySettings.streamingMipmapsActive = savedActive;
            QualitySettings.streamingMipmapsAddAllCameras = savedAll;
            QualitySettings.streamingMipmapsMemoryBudget = savedBudget;
            applied = false;
            // Clearing reported lets the texture count be logged again the next time streaming is
            // turned on.
            reported = false;
            return;
        }
        // Saves only on the first tick after turning on, so later ticks never record this
        // component's own values as the game's.
        if (!applied)
        {
            savedActive = QualitySettings.streamingMipmapsActive;
            savedAll = QualitySettings.streamingMipmapsAddAllCameras;
            savedBudget = QualitySettings.streamingMipmapsMemoryBudget;
            applied = true;
        }
        // Count every camera's view, not only the game's own, and turn streaming on whatever
        // quality level has set it off.
        QualitySettings.streamingMipmapsAddAllCameras = true;
        if (!QualitySettings.streamingMipmapsActive) QualitySettings.streamingMipmapsActive = true;
        // The approximate comparison avoids rewriting the float budget every tick when it already
        // matches the setting.
        if (!Mathf.Approximately(QualitySettings.streamingMipmapsMemoryBudget, BudgetMb.Value))
            QualitySettings.streamingMipmapsMemoryBudget = BudgetMb.Value;
        // Once a player is in the world, log once how many textures stream.
        if (!reported && Player.m_localPlayer != null)
        {
            reported = true;
            Plugin.Log.LogInfo($"Texture streaming on: {Texture.streamingTextureCount} textures stream " +
                               $"(of those loaded), budget {BudgetMb.Value} MB.");
        }
    }
}

// On-screen live numbers: frame timing, how much is drawn, how strained the smoothing and wear work
// is, what the wear cycle costs, and whether piece shadows are culled. Shown with refreshed counts
// once a second.
public class Overlay : MonoBehaviour
{
    private bool open;
    private string text = "";
    /// <summary>
    /// fpsAvg starts at 60 so the smoothed rate does not begin at zero; countAt is when the text is
    /// next rebuilt.
    /// </summary>
    private float fpsAvg = 60f, countAt;
    private float logAt;
    /// <summary>
    /// Set in Awake so the static ForceOpen can reach the live component; it stays null until one
    /// exists.
    /// </summary>
    private static Overlay? instance;

    // Fed with the wear updater's cost; the worst of each second is shown.
    public static double WearUpdaterMs;
    private static double wearMax, wearShown;
    private static float wearResetAt;
    public static void NoteWear(double ms)
    {
        // Keeps the highest cost reported since the last publish. The first call after each second
        // has passed moves that maximum to wearShown and starts a new second; if no call comes,
        // wearShown keeps its old value.
        if (ms > wearMax) wearMax = ms;
        if (Time.unscaledTime > wearResetAt)
        {
            wearShown = wearMax;
            wearMax = 0;
            wearResetAt = Time.unscaledTime + 1f;
        }
    }

    private readonly FrameTiming[] timings = new FrameTiming[1];
    private GUIStyle? style;

    private void Awake() => instance = this;

    public static void ForceOpen()
    {
        if (instance != null) instance.open = true;
    }

    private void Update()
    {
        if (Keys.Down(Plugin.OverlayKey.Value))
        {
            open = !open;
            logAt = 0f; // first log right away when opened
        }
        if (!open) return;
        // Timings must be captured each frame so that GetLatestTimings in Build returns data.
        FrameTimingManager.CaptureFrameTimings();
        // Exponential average with weight 0.05: at 60 fps, one 30 fps frame brings it to 58.5. The
        // Max guards against a zero frame time.
        fpsAvg = Mathf.Lerp(fpsAvg, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.05f);
        if (Time.unscaledTime >= countAt)
        {
            countAt = Time.unscaledTime + 1f;
            text = Build();
        }
        // Also written to the log about every ten seconds while open, for when the screenshot or
        // recording cannot show it.
        if (Time.unscaledTime >= logAt)
        {
            logAt = Time.unscaledTime + 10f;
            // Strips rich-text tags and turns line breaks into separators, so the readout fits on
            // one log line.
            Plugin.Log.LogInfo("Overlay: " + Regex.Replace(text, "<.*?>", "").Replace("\r", "").Replace("\n", " | "));
        }
    }

    private string Build()
    {
        var s = new System.Text.StringBuilder();
        // Frame time comes from the smoothed rate: 60 fps shows 16.7 ms.
        s.AppendLine($"<b>BrileRio</b>   {fpsAvg:0} fps   {1000f / fpsAvg:0.0} ms");
        // A GPU time of zero is shown as n/a; the whole line is left out when no timing with a CPU
        // time is available.
        if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].cpuFrameTime > 0)
            s.AppendLine($"CPU {timings[0].cpuFrameTime:0.0} ms   GPU {(timings[0].gpuFrameTime > 0 ? timings[0].gpuFrameTime.ToString("0.0") + " ms" : "n/a")}");

        // One pass for renderer counts and one for lights.
        int pieces = WearNTear.GetAllInstances().Count, visible = 0, shaded = 0, allRend = 0;
        // Counts only enabled renderers; visibility is Unity's flag for each renderer, and shadow
        // casters are counted only among the visible ones.
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (!r.enabled) continue;
            allRend++;
            if (!r.isVisible) continue;
            visible++;
            if (r.shadowCastingMode != ShadowCastingMode.Off) shaded++;
        }
        int lights = 0, onShadows = 0;
        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            if (l.enabled && l.isActiveAndEnabled)
            {
                lights++;
                if (l.shadows != LightShadows.None) onShadows++;
            }
        s.AppendLine($"Pieces {pieces}   renderers {allRend} (visible {visible}, casting shadows {shaded})");
        s.AppendLine($"Lights {lights} ({onShadows} with shadows)   piece shadows " +
                     (Plugin.ShadowCullOn.Value ? $"to {Plugin.ShadowDistance.Value:0} m" : "vanilla") +
                     "   wear cycle " + (Plugin.WearCycle.Value > 0 ? $"{Plugin.WearCycle.Value:0} s" : "vanilla"));
        s.AppendLine($"Wear updater {WearUpdaterMs:0.00} ms (worst this second {wearShown:0.00})   smoothing {WearSmoothing.LastFrameMs:0.00} ms (worst {WearSmoothing.ShownMax:0.00})" +
                     (Plugin.SmoothWear.Value ? "" : "   [smoothing off]"));
        if (Plugin.CombineMeshes.Value)
        {
            s.AppendLine($"Combined: {Combiner.CombinedPieces} pieces in {Combiner.Areas} areas, {Combiner.Meshes} meshes replace {Combiner.HiddenRenderers} renderers   rebuilds {Combiner.Rebuilds}");
            if (Combiner.Skipped.Count > 0)
            {
                s.AppendLine("Not combined (most first):");
                int shown = 0;
                // Lists at most the eight entries with the highest counts.
                foreach (var kv in Combiner.Skipped.OrderByDescending(x => x.Value))
                {
                    if (shown++ >= 8) break;
                    s.AppendLine($"   {kv.Value,6}  {kv.Key}");
                }
            }
        }
        else
            s.AppendLine("Combined meshes: off");
        // The other savings, counted plainly when on; off ones are left out of the line.
        var parts = new List<string>();
        if (LightLimiter.On.Value) parts.Add($"lights {LightLimiter.MaxLights.Value}/{LightLimiter.MaxShadows.Value} shadows");
        if (DecorCull.On.Value) parts.Add($"small pieces hidden {DecorCull.HiddenCount}");
        if (FireSmoke.LimitSmoke.Value) parts.Add($"smoke {Smoke.GetTotalSmoke()}/{FireSmoke.MaxSmoke.Value}");
        if (AiThrottle.On.Value) parts.Add($"AI throttled {AiThrottle.Throttled}");
        if (AnimThrottle.On.Value) parts.Add($"animations throttled {AnimThrottle.Throttled}");
        if (IdlePhysics.On.Value) parts.Add($"resting {IdlePhysics.Resting}");
        if (SpreadLoading.On.Value && SpreadLoading.Waiting > 0) parts.Add($"loading {SpreadLoading.Waiting}");
        if (ClothCull.On.Value) parts.Add($"cloth paused {ClothCull.Paused}");
        if (parts.Count > 0) s.AppendLine(string.Join("   ", parts));
        if (ServerSim.ClientLine() is { } srv) s.AppendLine(srv);
        foreach (var h in HitchLog.Recent)
            s.AppendLine("<color=#e8a060>" + h + "</color>");
        if (!string.IsNullOrEmpty(Benchmark.Status)) s.AppendLine(Benchmark.Status);
        s.Append($"<size=11>{Plugin.OverlayKey.Value} closes   {Plugin.BenchmarkKey.Value} benchmark</size>");
        return s.ToString();
    }

    private void OnGUI()
    {
        if (!open || string.IsNullOrEmpty(text)) return;
        // The style is built lazily here because GUI.skin can only be used inside OnGUI.
        style ??= new GUIStyle(GUI.skin.box)
        {
            alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13,
            padding = new RectOffset(10, 10, 8, 8), wordWrap = false,
        };
        // The box is sized to the text, so it grows with the number of lines.
        var size = style.CalcSize(new GUIContent(text));
        GUI.Box(new Rect(12, 12, size.x, size.y), text, style);
    }
}
