/*
 * Lowers the game's vertical render-resolution target, which is read and written by reflection on
 * a static field of UpscaledFrameBuffer, while the GPU misses the frame budget, and raises it
 * again when there is headroom. Update runs twice a second and moves Scale by 0.05 based on the
 * latest frame timings, then turns Scale into a pixel height. saved holds the value found before
 * our change and set holds the value we wrote, so Restore can tell our change apart from one made
 * since.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

public class AdaptiveRes : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<int> TargetFps;
    public static ConfigEntry<int> Lowest;
    public static float Scale = 1f;
    private bool applied;
    private uint saved;
    private uint set;
    private float next;
    private readonly FrameTiming[] timings = new FrameTiming[1];

    private static readonly FieldInfo fTarget;
    /// <summary>
    /// When the field is missing or can't be read, Target reads as uint.MaxValue, which Update then
    /// treats as the screen height.
    /// </summary>
    private static uint Target { get { try { return (uint)(fTarget?.GetValue(null) ?? -1); } catch { return uint.MaxValue; } }
                                 set { try { fTarget?.SetValue(null, value); } catch { } } }

    static AdaptiveRes()
    {
        var t = AccessTools.TypeByName("UpscaledFrameBuffer");
        fTarget = t != null ? AccessTools.Field(t, "m_targetResolutionVertical") : null;
    }

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Adaptive resolution", "Lower resolution when the GPU is slow", false,
            "When the graphics card can't keep up, the 3D view renders slightly lower until it can (the interface stays sharp). Only when the graphics card, not the processor, is the bottleneck.");
        TargetFps = c.Bind("Adaptive resolution", "Target FPS", 60, new ConfigDescription("Frame rate it aims for.", new AcceptableValueRange<int>(30, 144)));
        Lowest = c.Bind("Adaptive resolution", "Lowest (%)", 75, new ConfigDescription("Lowest resolution it may use, as a share of the game's own.", new AcceptableValueRange<int>(50, 95)));
    }

    private void Update()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;

        if (!On.Value || Player.m_localPlayer == null || fTarget == null) { Restore(); Scale = 1f; return; }

        FrameTimingManager.CaptureFrameTimings();
        if (!FrameTimingManager.IsFeatureEnabled() || FrameTimingManager.GetLatestTimings(1, timings) < 1 || timings[0].gpuFrameTime <= 0)
        {
            Restore();                                            // not enough data: be safe, don't touch
            // -1 tells readers of Scale that there is no timing data; the next good sample starts
            // again from full scale.
            Scale = -1f;
            return;
        }
        // Only when the GPU, not the CPU, is the bottleneck: lowering the resolution does nothing for the latter.
        double gpu = timings[0].gpuFrameTime, cpu = timings[0].cpuFrameTime, budget = 1000.0 / TargetFps.Value;
        float s = Scale <= 0 ? 1f : Scale, low = Lowest.Value / 100f;
        // At 60 FPS the budget is 16.67 ms. Above 17.5 ms, with GPU time at least 90% of CPU time,
        // the scale drops by 0.05 down to Lowest. Below 13.33 ms it climbs by 0.05 up to 1. In
        // between, it holds.
        if (gpu > budget * 1.05 && gpu >= cpu * 0.9) s = Mathf.Max(low, s - 0.05f);
        else if (gpu < budget * 0.8) s = Mathf.Min(1, s + 0.05f);
        Scale = s;

        // Re-reading whenever Target differs from what we wrote takes the player's own change as
        // the new baseline.
        if (!applied || Target != set) saved = Target;            // whatever the player has chosen to start with
        uint native = saved == uint.MaxValue ? (uint)Screen.height : Math.Min(saved, (uint)Screen.height);
        // For example, with a 1080-pixel screen, saved at 1080 and s at 0.9, want is 972. It is
        // never below 240, and at full scale the original value goes back exactly.
        uint want = s >= 0.999f ? saved : (uint)Mathf.Max(240, Mathf.RoundToInt(native * s));
        applied = true;
        if (Target != want) Target = want;
        set = want;
    }

    private void Restore()
    {
        if (!applied) return;
        if (Target == set) Target = saved;                    // only undo our own change, not a change the player made since
        applied = false;
    }

    private void OnDestroy() { Restore(); }
}
