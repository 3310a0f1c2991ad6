using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Takes over the game's wear updater when "Smooth the once-a-second pass" is on or a full cycle is
// set. Vanilla checks the structure of up to 100 pieces a frame and runs the roof-cover and Ashlands
// wear check on every piece in one frame once a second. Smoothing runs the wear check on a share of
// the pieces each frame, so each piece is still checked once a second; a cycle of N seconds checks
// the structure of only as many pieces a frame as one round over the whole build in N s needs.
// The updater's cost each frame goes to the overlay and the hitch log.
public class WearSmoothing : MonoBehaviour
{
    public static double LastFrameMs, ShownMax; // smoothing's cost in the last frame, worst of the last second
    private static double worst;
    private static float shownAt;
    private static int supportCursor, wearCursor;
    private static float supportOwed, wearOwed, wearTimer;

    [HarmonyPatch(typeof(WearNTearUpdater), "Update")]
    private static class Updater
    {
        private static bool Prefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
            if (!Plugin.SmoothWear.Value && Plugin.WearCycle.Value < 0.5f) { LastFrameMs = 0; return true; }  // vanilla
            Run();
            return false;
        }

        private static void Postfix(long __state)
        {
            double ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
            Overlay.WearUpdaterMs = ms;
            Overlay.NoteWear(ms);
        }
    }

    private static void Run()
    {
        var all = WearNTear.GetAllInstances();
        int n = all.Count;
        if (n == 0) return;
        float dt = Time.deltaTime, cycle = Plugin.WearCycle.Value;

        // Structural checks: vanilla's 100 a frame, or one round over the build per cycle.
        int checks = WearNTearUpdater.SupportPerFrame;
        if (cycle >= 0.5f)
        {
            supportOwed += n * dt / cycle;
            checks = Mathf.Min(checks, (int)supportOwed);
            supportOwed -= checks;
        }
        for (int i = 0; i < checks && i < n; i++)
        {
            if (supportCursor >= n) supportCursor = 0;
            all[supportCursor++].UpdateSupport();
        }

        if (!Plugin.SmoothWear.Value)
        {
            LastFrameMs = 0;
            // The wear pass as vanilla runs it: all pieces in one frame once a second.
            wearTimer += dt;
            if (wearTimer < 1f) return;
            wearTimer = 0f;
            foreach (var w in all) w.UpdateWear();
            return;
        }
        long start = Stopwatch.GetTimestamp();
        wearOwed = Mathf.Min(wearOwed + n * dt, n);
        int share = (int)wearOwed;
        wearOwed -= share;
        for (int i = 0; i < share; i++)
        {
            if (wearCursor >= n) wearCursor = 0;
            all[wearCursor++].UpdateWear();
        }
        LastFrameMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
        if (LastFrameMs > worst) worst = LastFrameMs;
    }

    private void Update()
    {
        if (Time.unscaledTime < shownAt) return;
        shownAt = Time.unscaledTime + 1f;
        ShownMax = worst;
        worst = 0;
    }
}
