/*
 * Builds the performance page of the in-game settings menu from config entries bound elsewhere,
 * looking each one up by its section and key. The local helpers add a toggle or slider only when
 * the entry exists, so a missing entry drops its control instead of failing. Gate makes dependent
 * controls active only while their switch is on. Controls appear in the order they are added,
 * grouped under the sections that Section starts.
 */
using BepInEx.Configuration;
using RuneheimCore;
using System;

namespace BrileRio;

/// <summary>
/// The in-game settings page, registered with RuneheimCore.
/// </summary>
public static class PerfSettings
{
    public static void Register(ConfigFile cfg)
    {
        // Watch for server-pushed values.
        RhServer.Watch(cfg);

        static string M(float v) => $"{v:0} m";
        var p = RhSettings.AddPage("rp_performance", "BrileRio", "Mods", 110);
        p.Info("Every feature starts off. F10 shows the performance overlay, F11 runs a benchmark (in game).");

        // Returns null when the config file holds no entry under that section and key, which every
        // helper below treats as leaving the control out.
        ConfigEntry<T> E<T>(string s, string k)
        { if (!cfg.TryGetEntry(new ConfigDefinition(s, k), out ConfigEntry<T> e)) return null; return e; }
        void Toggle(string s, string k, string title, Func<bool> active = null, bool indent = false)
        { var e = E<bool>(s, k); if (e != null) p.Toggle(e, title, null, active, indent); }
        // Slide and Whole differ only in the entry type, float or int. Both pass the same min, max
        // and formatter, and both default to indented under the switch above them.
        void Slide(string s, string k, string title, float min, float max, Func<float, string> fmt, Func<bool> active, bool indent = true)
        { var e = E<float>(s, k); if (e != null) p.Slider(e, title, null, min, max, fmt, active, indent); }
        void Whole(string s, string k, string title, int min, int max, Func<float, string> fmt, Func<bool> active, bool indent = true)
        { var e = E<int>(s, k); if (e != null) p.Slider(e, title, null, min, max, fmt, active, indent); }
        // The entry is looked up once, and the returned check reads its current value on each
        // call. A missing switch counts as on, so the gated control stays usable.
        Func<bool> Gate(string s, string k) { var e = E<bool>(s, k); return () => e == null || e.Value; }

        p.Section("Presets");
        Toggle("Presets", "Apply low-spec preset", "Apply the low-spec preset");

        p.Section("Buildings");
        Toggle("Combined meshes", "Enabled", "Combined building meshes");
        Toggle("Combined meshes", "Real pieces while building", "Real pieces while building", Gate("Combined meshes", "Enabled"), true);
        Toggle("Wear updates", "Smooth the once-a-second pass", "Smooth the wear pass");
        // Values under 0.5 are labelled vanilla, so the bottom of the 0 to 20 range reads as
        // vanilla rather than 0 s. This slider is neither indented nor gated.
        Slide("Wear updates", "Full cycle (seconds)", "Wear cycle", 0f, 20f, v => v < 0.5f ? "vanilla" : $"{v:0} s", null, false);
        Toggle("Shadows", "Cull distant piece shadows", "Cull distant piece shadows");
        Slide("Shadows", "Piece shadow distance", "Piece shadow distance", 20, 200, M, Gate("Shadows", "Cull distant piece shadows"));
        Toggle("Piece draw distance", "Hide distant small pieces", "Hide distant small pieces");
        Slide("Piece draw distance", "Distance", "Small piece distance", 15, 200, M, Gate("Piece draw distance", "Hide distant small pieces"));
        Toggle("Spread loading", "Spread object loading", "Spread object loading");
        Slide("Spread loading", "Time per go (ms)", "Time per go", 2, 20, v => $"{v:0} ms", Gate("Spread loading", "Spread object loading"));

        p.Section("Lights, fire and smoke");
        Toggle("Lights", "Limit lights", "Limit lights");
        // The ranges here repeat the ones the entries were bound with, for example 1 to 64 lights
        // and 0 to 16 shadows in LightLimiter.
        Whole("Lights", "Max lights", "Max lights", 1, 64, v => $"{v:0}", Gate("Lights", "Limit lights"));
        Whole("Lights", "Max light shadows", "Max light shadows", 0, 16, v => $"{v:0}", Gate("Lights", "Limit lights"));
        Toggle("Fire and smoke", "Limit smoke", "Limit smoke");
        Whole("Fire and smoke", "Max smoke puffs", "Max smoke puffs", 5, 100, v => $"{v:0}", Gate("Fire and smoke", "Limit smoke"));
        Toggle("Fire and smoke", "Smoke puffs ignore each other", "Smoke puffs ignore each other");
        Toggle("Fire and smoke", "Fewer fire particles", "Fewer fire particles");
        Whole("Fire and smoke", "Fire particles (%)", "Fire particles", 10, 100, v => $"{v:0}%", Gate("Fire and smoke", "Fewer fire particles"));

        p.Section("World");
        Toggle("Grass", "Override grass", "Override grass");
        Whole("Grass", "Grass density (%)", "Grass density", 10, 150, v => $"{v:0}%", Gate("Grass", "Override grass"));
        Slide("Grass", "Grass distance", "Grass distance", 10, 80, M, Gate("Grass", "Override grass"));
        Toggle("Item drops", "Merge nearby drops", "Merge nearby item drops");
        Toggle("Crops and machines", "Fewer checks far away", "Fewer distant crop and machine checks");
        // Only the switches are listed for these features; their other settings, such as the
        // physics distance and the catch-up cap, get no control on this page.
        Toggle("Physics", "Rest idle distant ships", "Rest idle distant ships");
        Toggle("Physics", "Cap physics catch-up", "Cap physics catch-up");
        Toggle("Cloth", "Pause distant cloth", "Pause distant cloth");

        p.Section("Creatures");
        Toggle("Creature AI", "Throttle distant creature AI", "Throttle distant creature AI");
        Slide("Creature AI", "Distance", "AI distance", 20, 150, M, Gate("Creature AI", "Throttle distant creature AI"));
        Toggle("Animations", "Throttle distant animations", "Throttle distant animations");
        Slide("Animations", "Distance", "Animation distance", 15, 150, M, Gate("Animations", "Throttle distant animations"));

        p.Section("Effects");
        Toggle("Effects", "Hide smoke", "Hide chimney and fire smoke");
        Toggle("Effects", "Hide building dust", "Hide building dust");
        Toggle("Effects", "Hide tree dust", "Hide tree dust");
        Toggle("Effects", "Hide mining dust", "Hide mining dust");

        p.Section("Tools");
        Toggle("Hitch logger", "Log hitches", "Log hitches");
        // Indented and gated, so it becomes active only while hitch logging is on.
        Toggle("Hitch logger", "Break down by system", "Break hitches down by system", Gate("Hitch logger", "Log hitches"), true);
        p.Info("Server simulation is set in the server's own config file.");
    }
}
