/*
 * Drives a four-phase run from the benchmark key: three seconds of warm-up and ten of frame
 * sampling with the current settings, then the same with every boolean setting outside the "Server
 * simulation" section switched off and the wear cycle set to zero. Frame times are kept in
 * milliseconds only during the two measuring phases. The last phase puts the saved settings back,
 * logs a one-line report and leaves a multi-line one in Status, which also carries the countdown
 * while a run is going.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrileRio;

/// Measures frame time with your current settings, then again with every optimization off,
/// and logs and shows a comparison. Start it with the benchmark key, looking at the same place throughout.
public class Benchmark : MonoBehaviour
{
    private enum Phase { Idle, WarmA, MeasureA, WarmB, MeasureB }
    private Phase phase = Phase.Idle;
    private float until;
    private readonly List<float> frames = new();
    /// <summary>
    /// Each boolean entry switched off for the second pass, mapped to the value it had before, so
    /// it can be restored.
    /// </summary>
    private readonly Dictionary<BepInEx.Configuration.ConfigEntry<bool>, bool> had = new();
    private string resultA = null!, resultB = null!;
    private float hadCycle;
    private int combinedA;

    public static string Status = "";

    private void Update()
    {
        if (phase == Phase.Idle)
        {
            if (Keys.Down(Plugin.BenchmarkKey.Value) && Player.m_localPlayer != null)
                Begin();
            return;
        }

        // Unscaled time and delta keep phase lengths and samples independent of the game's time
        // scale.
        float now = Time.unscaledTime;
        if (phase == Phase.MeasureA || phase == Phase.MeasureB)
            frames.Add(Time.unscaledDeltaTime * 1000f);
        Status = phase == Phase.WarmA || phase == Phase.MeasureA
            ? $"Benchmark: with BrileRio... {Mathf.CeilToInt(until - now)} s"
            : $"Benchmark: without (vanilla)... {Mathf.CeilToInt(until - now)} s";

        // A phase only advances once its deadline passes; earlier frames just sample and refresh
        // the countdown.
        if (now < until)
            return;

        switch (phase)
        {
            case Phase.WarmA:
                phase = Phase.MeasureA;
                frames.Clear();
                until = now + 10;
                break;
            case Phase.MeasureA:
                resultA = Summary(frames);
                // Taken while the optimizations are still on, because the report is built only
                // after they have been toggled off and back.
                combinedA = Combiner.CombinedPieces;
                had.Clear();
                foreach (KeyValuePair<BepInEx.Configuration.ConfigDefinition, BepInEx.Configuration.ConfigEntryBase> kv in Plugin.Instance.Config)
                    if (kv.Value is BepInEx.Configuration.ConfigEntry<bool> b && kv.Key.Section != "Server simulation")
                    {
                        had[b] = b.Value;
                        b.Value = false;
                    }
                hadCycle = Plugin.WearCycle.Value;
                Plugin.WearCycle.Value = 0;
                phase = Phase.WarmB;
                until = now + 3;
                break;
            case Phase.WarmB:
                phase = Phase.MeasureB;
                frames.Clear();
                until = now + 10;
                break;
            case Phase.MeasureB:
                resultB = Summary(frames);
                // Every saved entry except Preset.LowSpec gets its earlier value back.
                foreach (KeyValuePair<BepInEx.Configuration.ConfigEntry<bool>, bool> kv in had)
                    if (kv.Key != Preset.LowSpec)
                        kv.Key.Value = kv.Value;
                Plugin.WearCycle.Value = hadCycle;
                phase = Phase.Idle;
                string report = $"Benchmark ({WearNTear.GetAllInstances().Count} pieces, {combinedA} combined)\n" +
                                $"  With:    {resultA}\n  Without: {resultB}";
                Plugin.Log.LogInfo(report.Replace("\n", " | "));
                Status = report + $"\n(combined areas rebuild over the next seconds)";
                break;
        }
    }

    private void Begin()
    {
        phase = Phase.WarmA;
        until = Time.unscaledTime + 3;
        frames.Clear();
        Overlay.ForceOpen();
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
            "Benchmark: stand still and look at your build (23 s)");
    }

    private static string Summary(List<float> ms)
    {
        if (ms.Count == 0) return "no frames";
        List<float> sorted = ms.OrderBy(x => x).ToList();
        float avg = sorted.Average();
        // Index of the 99th-percentile frame in ascending order: 600 samples give ceil(594) − 1 =
        // 593, leaving six slower frames above it; the clamp keeps a single sample at index 0.
        float low = sorted[Mathf.Clamp(Mathf.CeilToInt(sorted.Count * 0.99f) - 1, 0, sorted.Count - 1)];
        // Frame times become rates as 1000 / ms, so an average of 16.7 ms prints 59.9 fps.
        return $"{1000f / avg:0.0} fps avg ({avg:0.0} ms), 1% low {1000f / low:0.0} fps, worst frame {sorted[sorted.Count - 1]:0.0} ms";
    }
}
