/*
 * Runs a phased state machine from Update. First comes a 3 s warm-up, then 10 s of recorded frame
 * times with the settings as they are. Next, every bool setting outside "Server simulation" is
 * saved and set to false, and WearCycle is set to zero. Another 3 s warm-up and 10 s recording
 * follow. Both recordings are summarised, the saved values are put back, and the comparison is
 * logged and kept in Status.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/** Started by a key: 10 s measured with the switches as they are, then 10 s with all of them off; the
    comparison is written to the log and shown in the overlay. The switches it turns off are put back
    the way they were afterwards. */
public class Benchmark : MonoBehaviour
{
    /// <summary>
    /// Empty until a run starts; afterwards it keeps the last report.
    /// </summary>
    public static string Status = "";
    private Phase phase;
    private float until;
    private readonly List<float> frames = new List<float>();
    private readonly Dictionary<ConfigEntry<bool>, bool> had = new Dictionary<ConfigEntry<bool>, bool>();
    private string resultA, resultB;
    private float hadCycle;
    private int combinedA;
    private enum Phase { Idle, WarmA, MeasureA, WarmB, MeasureB }

    private void Update()
    {
        if (phase == Phase.Idle) { if (Keys.Down(Plugin.BenchmarkKey.Value) && Player.m_localPlayer != null) Begin(); return; }
        float now = Time.unscaledTime;
        // Frame times are unscaled and in milliseconds, so changes to game time scale do not alter
        // them.
        if (phase == Phase.MeasureA || phase == Phase.MeasureB) frames.Add(Time.unscaledDeltaTime * 1000f);
        Status = phase == Phase.WarmA || phase == Phase.MeasureA
            ? "Benchmark: with BrileRio... " + Mathf.CeilToInt(until - now) + " s"
            : "Benchmark: without (vanilla)... " + Mathf.CeilToInt(until - now) + " s";
        // A phase lasts until the until mark, and the frame that reaches the mark is still
        // recorded before the phase switches.
        if (now < until) return;

        switch (phase)
        {
            case Phase.WarmA:
                phase = Phase.MeasureA; frames.Clear(); until = now + 10f;
                break;
            case Phase.MeasureA:
                // The combined count is taken here, while combining is still switched on.
                resultA = Summary(frames); combinedA = Combiner.CombinedPieces;
                had.Clear();
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> p in Plugin.Instance.Config)
                {
                    // Only bool entries are switched off; settings of other types keep their
                    // values.
                    if (!(p.Value is ConfigEntry<bool> e)) continue;
                    if (p.Key.Section == "Server simulation") continue;   // simulation speed, not rendering: leaving them be
                    had[e] = e.Value; e.Value = false;
                }
                hadCycle = Plugin.WearCycle.Value;                        // newly-damaged pieces are what makes live combining cost
                Plugin.WearCycle.Value = 0f;
                phase = Phase.WarmB; until = now + 3f;
                break;
            case Phase.WarmB:
                phase = Phase.MeasureB; frames.Clear(); until = now + 10f;
                break;
            case Phase.MeasureB:
                resultB = Summary(frames);
                // Preset.LowSpec is not put back and keeps the value it has after the run.
                foreach (KeyValuePair<ConfigEntry<bool>, bool> p in had) if (p.Key != Preset.LowSpec) p.Key.Value = p.Value;
                Plugin.WearCycle.Value = hadCycle;
                phase = Phase.Idle;
                string report = "Benchmark (" + WearNTear.GetAllInstances().Count + " pieces, " + combinedA + " combined)\n  With:    " + resultA + "\n  Without: " + resultB;
                Plugin.Log.LogInfo(report.Replace("\n", " | "));
                Status = report + "\n(combined areas rebuild over the next seconds)";
                break;
        }
    }

    // Quitting during the second half puts back what it switched off, as the end of a run does.
    private void OnDestroy()
    {
        if (phase != Phase.WarmB && phase != Phase.MeasureB) return;
        foreach (KeyValuePair<ConfigEntry<bool>, bool> p in had) if (p.Key != Preset.LowSpec) p.Key.Value = p.Value;
        Plugin.WearCycle.Value = hadCycle;
    }

    private void Begin()
    {
        phase = Phase.WarmA; until = Time.unscaledTime + 3f; frames.Clear();
        Overlay.ForceOpen();
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Benchmark: stand still and look at your build (23 s)");
    }

    /** Average, 1% low and worst frame of the recorded frame times. */
    private static string Summary(List<float> ms)
    {
        if (ms.Count == 0) return "no frames";
        List<float> sorted = ms.OrderBy(x => x).ToList();
        float avg = sorted.Average();
        // The index is ceil(n*0.99)-1. For 600 frames it is 593, leaving 6 slower frames above it;
        // a single frame gives index 0.
        float low = sorted[Mathf.Clamp(Mathf.CeilToInt(sorted.Count * 0.99f) - 1, 0, sorted.Count - 1)];
        return (1000f / avg).ToString("0.0") + " fps avg (" + avg.ToString("0.0") + " ms), 1% low " + (1000f / low).ToString("0.0") + " fps, worst frame " + sorted[sorted.Count - 1].ToString("0.0") + " ms";
    }
}
