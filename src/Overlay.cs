/*
 * Draws a rich-text panel of frame timings, scene counts and the state of the other performance
 * features in the top-left corner, toggled by the overlay key. While the panel is open, Update
 * smooths the frame rate every frame, rebuilds the text once a second through Build, and writes it
 * to the log every ten seconds with the markup stripped. OnGUI only draws the last built text.
 * NoteWear is fed from outside and keeps a per-second worst value, which Build shows beside
 * WearUpdaterMs. The static instance set in Awake lets ForceOpen open the panel from elsewhere.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio;

/// <summary>The performance overlay panel.</summary>
public class Overlay : MonoBehaviour
{
    private bool open;
    private float countAt;

    /// <summary>Time the wear and destruction updater uses.</summary>
    public static double WearUpdaterMs;
    /// <summary>
    /// wearMax collects the worst time since the last reset; wearShown is the finished second's
    /// worst, which is what the panel shows.
    /// </summary>
    private static double wearMax, wearShown;
    private static float wearResetAt;

    /// <summary>
    /// Takes a measured wear updater time and keeps the worst one seen over each second.
    /// </summary>
    public static void NoteWear(double ms)
    {
        if (ms > wearMax) wearMax = ms;
        // Until a second has passed, a sample only raises wearMax. The first sample after that
        // publishes the worst and starts a new window, so the shown value lags by up to a second
        // and changes only while samples keep arriving.
        if (Time.unscaledTime <= wearResetAt) return;
        wearShown = wearMax;
        wearMax = 0;
        wearResetAt = Time.unscaledTime + 1f;
    }
    private GUIStyle style;
    private static Overlay instance;
    private float logAt;

    private void Awake() => instance = this;

    /// <summary>Opens the overlay, if it exists yet.</summary>
    public static void ForceOpen()
    {
        if (instance != null) instance.open = true;
    }

    private float fpsAvg = 60f;
    private string text = "";
    private readonly FrameTiming[] timings = new FrameTiming[1];

    private void Update()
    {
        // Resetting logAt sends a log line on the first update after the panel opens.
        if (Keys.Down(Plugin.OverlayKey.Value)) { open = !open; logAt = 0; }
        if (!open) return;

        FrameTimingManager.CaptureFrameTimings();
        // Exponential average: each frame moves 5% of the way toward the current rate, so a 30 fps
        // frame pulls an average of 60 to 58.5.
        fpsAvg = Mathf.Lerp(fpsAvg, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.05f);

        if (Time.unscaledTime >= countAt) { countAt = Time.unscaledTime + 1f; text = Build(); }

        // The same lines go to the log every ten seconds.
        if (Time.unscaledTime >= logAt)
        {
            logAt = Time.unscaledTime + 10f;
            // Strips the rich-text tags and joins the lines with bars so each log entry stays on a
            // single line.
            Plugin.Log.LogInfo("Overlay: " + System.Text.RegularExpressions.Regex.Replace(text, "<.*?>", "").Replace("\r", "").Replace("\n", " | "));
        }
    }

    private string Build()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"<b>BrileRio</b>   {fpsAvg:0} fps   {1000f / fpsAvg:0.0} ms");

        // The CPU line appears only when the manager returns a sample with a CPU time; a zero GPU
        // time shows as n/a.
        if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].cpuFrameTime > 0)
            sb.AppendLine($"CPU {timings[0].cpuFrameTime:0.0} ms   GPU {(timings[0].gpuFrameTime > 0 ? timings[0].gpuFrameTime.ToString("0.0") + " ms" : "n/a")}");

        int pieces = WearNTear.GetAllInstances().Count;
        int shown = 0, casting = 0, renderers = 0;
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            // Only enabled renderers are counted. Of those, visible ones count as shown and, if
            // they cast any shadow, also as casting.
            if (!r.enabled) continue; renderers++;
            if (r.isVisible) { shown++; if (r.shadowCastingMode != ShadowCastingMode.Off) casting++; }
        }
        int lights = 0, lit = 0;
        foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (!l.enabled || !l.isActiveAndEnabled) continue;
            lights++;
            if (l.shadows != LightShadows.None) lit++;
        }

        sb.AppendLine($"Pieces {pieces}   renderers {renderers} (visible {shown}, casting shadows {casting})");
        sb.AppendLine($"Lights {lights} ({lit} with shadows)   piece shadows " + (Plugin.ShadowCullOn.Value ? $"to {Plugin.ShadowDistance.Value:0} m" : "vanilla") + "   wear cycle " + (Plugin.WearCycle.Value > 0 ? $"{Plugin.WearCycle.Value:0} s" : "vanilla"));
        sb.AppendLine($"Wear updater {WearUpdaterMs:0.00} ms (worst this second {wearShown:0.00})   smoothing {WearSmoothing.LastFrameMs:0.00} ms (worst {WearSmoothing.ShownMax:0.00})" + (Plugin.SmoothWear.Value ? "" : "   [smoothing off]"));

        if (Plugin.CombineMeshes.Value)
        {
            sb.AppendLine($"Combined: {Combiner.CombinedPieces} pieces in {Combiner.Areas} areas, {Combiner.Meshes} meshes replace {Combiner.HiddenRenderers} renderers   rebuilds {Combiner.Rebuilds}");
            if (Combiner.Skipped.Count > 0)
            {
                sb.AppendLine("Not combined (most first):");
                int n = 0;
                foreach (var kv in Combiner.Skipped.OrderByDescending(x => x.Value))
                {
                    // Lists at most the eight skipped entries with the highest counts.
                    if (n++ >= 8) break;
                    sb.AppendLine($"   {kv.Value,6}  {kv.Key}");
                }
            }
        }
        else sb.AppendLine("Combined meshes: off");

        // Only features that are switched on get an entry, and all entries share one line; loading
        // appears only while something is waiting.
        var active = new List<string>();
        if (LightLimiter.On.Value) active.Add($"lights {LightLimiter.MaxLights.Value}/{LightLimiter.MaxShadows.Value} shadows");
        if (DecorCull.On.Value) active.Add($"small pieces hidden {DecorCull.HiddenCount}");
        if (FireSmoke.LimitSmoke.Value) active.Add($"smoke {Smoke.GetTotalSmoke()}/{FireSmoke.MaxSmoke.Value}");
        if (AiThrottle.On.Value) active.Add($"AI throttled {AiThrottle.Throttled}");
        if (AnimThrottle.On.Value) active.Add($"animations throttled {AnimThrottle.Throttled}");
        if (IdlePhysics.On.Value) active.Add($"resting {IdlePhysics.Resting}");
        if (SpreadLoading.On.Value && SpreadLoading.Waiting > 0) active.Add($"loading {SpreadLoading.Waiting}");
        if (ClothCull.On.Value) active.Add($"cloth paused {ClothCull.Paused}");
        if (active.Count > 0) sb.AppendLine(string.Join("   ", active));

        var sim = ServerSim.ClientLine();
        if (sim != null) sb.AppendLine(sim);

        foreach (var h in HitchLog.Recent) sb.AppendLine($"<color=#e8a060>{h}</color>");
        if (!string.IsNullOrEmpty(Benchmark.Status)) sb.AppendLine(Benchmark.Status);
        sb.Append($"<size=11>{Plugin.OverlayKey.Value} closes   {Plugin.BenchmarkKey.Value} benchmark</size>");
        return sb.ToString();
    }

    private void OnGUI()
    {
        if (!open || string.IsNullOrEmpty(text)) return;
        // The style is built on the first draw because GUI.skin can only be used inside OnGUI. The
        // box is sized to fit the whole text without wrapping.
        style ??= new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, padding = new RectOffset(10, 10, 8, 8), wordWrap = false };
        var size = style.CalcSize(new GUIContent(text));
        GUI.Box(new Rect(12, 12, size.x, size.y), text, style);
    }
}
