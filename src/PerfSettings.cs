/*
 * Builds the mod's in-game settings page out of config entries that are already bound. Each row
 * looks up its entry by section and key, and the row is left out when nothing is bound there, so
 * Register must run after every Init has bound its settings. Rows appear in the order written,
 * under section headings. A child row receives an active check from Is, which reads its parent
 * toggle's current value. The helpers at the end are local functions that share cfg and the page
 * p, which is why the rows above can call them before they are declared.
 */
using System;
using BepInEx.Configuration;
using RuneheimCore;

namespace BrileRio
{
    // Settings page for BrileRio. Call from Plugin.Awake.
    public static class PerfSettings
    {
        /// <summary>
        /// cfg must be the ConfigFile the Init methods bound into; any other file finds no entries,
        /// and the page gets only headings and notes.
        /// </summary>
        public static void Register(ConfigFile cfg)
        {
            RhServer.Watch(cfg);
            var p = RhSettings.AddPage("rp_performance", "BrileRio", "Mods", 110);
            p.Info("Every feature starts off. F10 shows the performance overlay, F11 runs a benchmark (in game).");

            // --- Presets ---
            p.Section("Presets");
            // Bound by Preset.Init; switching it on runs Preset.Apply, which moves many rows on
            // this page and sets this toggle back off.
            T("Presets", "Apply low-spec preset", "Apply the low-spec preset");

            // --- Building pipeline ---
            p.Section("Buildings");
            T("Combined meshes", "Enabled", "Combined building meshes");
            // Indented child row; Is hands over a closure on the parent entry, so each call reads
            // that toggle's value at that moment.
            T("Combined meshes", "Real pieces while building", "Real pieces while building",
                active: Is("Combined meshes", "Enabled"), indent: true);
            T("Wear updates", "Smooth the once-a-second pass", "Smooth the wear pass");
            // This is the only slider with no parent check and no indent. Below 0.5 s the label
            // reads "vanilla", since 0 keeps vanilla behaviour; otherwise it rounds to whole
            // seconds, so 0.3 shows "vanilla" and 7.6 shows "8 s".
            S("Wear updates", "Full cycle (seconds)", "Wear cycle", 0f, 20f,
                v => v < 0.5f ? "vanilla" : string.Format("{0:0} s", v), null, false);
            T("Shadows", "Cull distant piece shadows", "Cull distant piece shadows");
            S("Shadows", "Piece shadow distance", "Piece shadow distance", 20f, 200f,
                M, Is("Shadows", "Cull distant piece shadows"), true);
            T("Shadows", "Cap shadow distance", "Cap the sun's shadow distance");
            S("Shadows", "Shadow distance cap", "Shadow distance cap", 30f, 200f,
                M, Is("Shadows", "Cap shadow distance"), true);
            T("Piece draw distance", "Hide distant small pieces", "Hide distant small pieces");
            S("Piece draw distance", "Distance", "Small piece distance", 15f, 200f,
                M, Is("Piece draw distance", "Hide distant small pieces"), true);
            T("Spread loading", "Spread object loading", "Spread object loading");
            S("Spread loading", "Time per go (ms)", "Time per go", 2f, 20f,
                v => string.Format("{0:0} ms", v), Is("Spread loading", "Spread object loading"), true);

            // --- Rendering and display ---
            p.Section("Rendering");
            T("Adaptive resolution", "Lower resolution when the GPU is slow", "Adaptive resolution");
            // Int rows bind int entries, yet their formatter still takes a float.
            I("Adaptive resolution", "Target FPS", "Target FPS", 30, 144,
                v => string.Format("{0:0}", v),
                Is("Adaptive resolution", "Lower resolution when the GPU is slow"), true);
            I("Adaptive resolution", "Lowest (%)", "Lowest resolution", 50, 95,
                v => string.Format("{0:0}%", v),
                Is("Adaptive resolution", "Lower resolution when the GPU is slow"), true);
            T("Rendering", "GPU instancing for world objects", "GPU instancing for world objects");
            T("Rendering", "Texture streaming", "Texture streaming");
            I("Rendering", "Texture memory budget (MB)", "Texture memory budget", 512, 8192,
                v => string.Format("{0:0} MB", v), Is("Rendering", "Texture streaming"), true);

            // --- Lights, fire, decor ---
            p.Section("Lights, fire and smoke");
            T("Lights", "Limit lights", "Limit lights");
            I("Lights", "Max lights", "Max lights", 1, 64, v => string.Format("{0:0}", v),
                Is("Lights", "Limit lights"), true);
            I("Lights", "Max light shadows", "Max light shadows", 0, 16, v => string.Format("{0:0}", v),
                Is("Lights", "Limit lights"), true);
            T("Fire and smoke", "Limit smoke", "Limit smoke");
            I("Fire and smoke", "Max smoke puffs", "Max smoke puffs", 5, 100, v => string.Format("{0:0}", v),
                Is("Fire and smoke", "Limit smoke"), true);
            T("Fire and smoke", "Smoke puffs ignore each other", "Smoke puffs ignore each other");
            T("Fire and smoke", "Fewer fire particles", "Fewer fire particles");
            I("Fire and smoke", "Fire particles (%)", "Fire particles", 10, 100, v => string.Format("{0:0}%", v),
                Is("Fire and smoke", "Fewer fire particles"), true);

            // --- World ---
            p.Section("World");
            T("Grass", "Override grass", "Override grass");
            // The range reaches 150%, so density can be raised as well as lowered.
            I("Grass", "Grass density (%)", "Grass density", 10, 150, v => string.Format("{0:0}%", v),
                Is("Grass", "Override grass"), true);
            S("Grass", "Grass distance", "Grass distance", 10f, 80f, M, Is("Grass", "Override grass"), true);
            T("Item drops", "Merge nearby drops", "Merge nearby item drops");
            T("Crops and machines", "Fewer checks far away", "Fewer distant crop and machine checks");
            T("Physics", "Rest idle distant ships", "Rest idle distant ships");
            T("Physics", "Cap physics catch-up", "Cap physics catch-up");
            T("Cloth", "Pause distant cloth", "Pause distant cloth");
            T("World", "Faster dungeon generation", "Faster dungeon generation");

            // --- Creatures ---
            p.Section("Creatures");
            T("Creature AI", "Throttle distant creature AI", "Throttle distant creature AI");
            S("Creature AI", "Distance", "AI distance", 20f, 150f, M,
                Is("Creature AI", "Throttle distant creature AI"), true);
            T("Animations", "Throttle distant animations", "Throttle distant animations");
            S("Animations", "Distance", "Animation distance", 15f, 150f, M,
                Is("Animations", "Throttle distant animations"), true);
            T("Creature AI", "Pathfinding budget", "Pathfinding budget");
            I("Creature AI", "Paths per frame", "Paths per frame", 1, 20, v => string.Format("{0:0}", v),
                Is("Creature AI", "Pathfinding budget"), true);

            // --- Effects ---
            p.Section("Effects");
            T("Effects", "Hide smoke", "Hide chimney and fire smoke");
            T("Effects", "Hide building dust", "Hide building dust");
            T("Effects", "Hide tree dust", "Hide tree dust");
            T("Effects", "Hide mining dust", "Hide mining dust");

            // --- Tools ---
            p.Section("Tools");
            T("Hitch logger", "Log hitches", "Log hitches");
            T("Hitch logger", "Break down by system", "Break hitches down by system",
                Is("Hitch logger", "Log hitches"), true);

            p.Info("Server simulation is set in the server's own config file.");

            // Formatter for distance sliders, rounding to whole metres: 59.6 shows "60 m".
            string M(float v) => string.Format("{0:0} m", v);

            // Returns the entry bound under section s and key k, or null when there is none; every
            // row helper and Is go through this lookup.
            ConfigEntry<TValue> En<TValue>(string s, string k) =>
                cfg.TryGetEntry<TValue>(new ConfigDefinition(s, k), out var e) ? e : null;

            // Adds a toggle row only when its entry exists. It has no active check and no indent
            // by default, so a top-level toggle needs just section, key and title.
            void T(string s, string k, string title, Func<bool> active = null, bool indent = false)
            {
                var e = En<bool>(s, k); if (e != null) p.Toggle(e, title, null, active, indent);
            }
            // Float slider row. Unlike T, indent defaults to true, though every S call above
            // passes it explicitly anyway.
            void S(string s, string k, string title, float min, float max,
                Func<float, string> fmt, Func<bool> active, bool indent = true)
            {
                var e = En<float>(s, k); if (e != null) p.Slider(e, title, null, min, max, fmt, active, indent, false);
            }
            // Same as S but for int entries, without the trailing false argument that S passes to
            // Slider.
            void I(string s, string k, string title, int min, int max,
                Func<float, string> fmt, Func<bool> active, bool indent = true)
            {
                var e = En<int>(s, k); if (e != null) p.Slider(e, title, null, min, max, fmt, active, indent);
            }
            // Active check for an indented child: on only while its parent is on.
            Func<bool> Is(string s, string k)
            {
                // Looked up once, when the row is built, not on every check.
                var e = En<bool>(s, k);
                // A missing parent counts as on, so its child stays usable: if "Limit lights" were
                // never bound, the Max lights row would still be active.
                return () => e == null || e.Value;
            }
        }
    }
}
