/*
 * Binds the mod's settings and starts its features when the game loads the plugin. Awake puts the
 * instance and logger in statics, binds the general, combined-mesh, wear and shadow entries, and
 * passes the same ConfigFile to each feature class so it can bind its own. It then applies the
 * assembly's Harmony patches and adds the feature MonoBehaviours to the plugin's GameObject.
 * Preset is a one-shot switch: setting its entry to true overwrites many of those entries with
 * fixed low-cost values and then sets the entry back to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency("welnelix.runeheimcore", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welnelix.brilerio";
        public const string ModName = "BrileRio";
        public const string Version = "0.9.3";
        /// <summary>
        /// Set in Awake, so both stay null until the plugin has loaded.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// Static so other classes can read the live values; none of these are bound before Awake
        /// runs.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> OverlayKey, BenchmarkKey;
        public static ConfigEntry<bool> CombineMeshes, SmoothWear, ShowRealWhileBuilding, ShadowCullOn;
        public static ConfigEntry<float> ChunkSize, BuildToolRadius, WearCycle, ShadowDistance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            OverlayKey = Config.Bind("General", "Overlay key", new KeyboardShortcut(KeyCode.F10), "Shows the performance overlay.");
            BenchmarkKey = Config.Bind("General", "Benchmark key", new KeyboardShortcut(KeyCode.F11), "A/B benchmark: 10 s with the mod's features, 10 s without, results on screen and in the log.");

            CombineMeshes = Config.Bind("Combined meshes", "Enabled", false, "Draw building pieces as a few combined meshes per area (visual only: pieces stay real for building, damage, support and the server). Machines, chests, doors and other interactables are never combined.");
            // The range makes BepInEx clamp stored and assigned values into 8–64 metres.
            ChunkSize = Config.Bind("Combined meshes", "Area size", 32f, new ConfigDescription("Metres per combined area. Smaller areas rebuild faster after a change; bigger ones draw fewer meshes.", new AcceptableValueRange<float>(8f, 64f)));
            ShowRealWhileBuilding = Config.Bind("Combined meshes", "Real pieces while building", true, "With a hammer, hoe or cultivator out, areas near you show the real pieces (highlights, repair and placement look exactly as normal).");
            BuildToolRadius = Config.Bind("Combined meshes", "Building radius", 20f, "How far from you the real pieces show while building.");

            SmoothWear = Config.Bind("Wear updates", "Smooth the once-a-second pass", false, "Vanilla checks roof cover and Ashlands wear on every piece in one frame once a second (a hitch in big builds). This spreads the same work over the second.");
            // At 0, the default, the vanilla cycle is kept; the range allows up to 20 seconds.
            WearCycle = Config.Bind("Wear updates", "Full cycle (seconds)", 0f, new ConfigDescription("How long one round of structural checks over the whole build takes. Vanilla checks up to 100 pieces a frame (about 3 s for 15,000 pieces); 8 s or more checks fewer per frame for a fraction of the cost. Rain wear and a collapse after removing support can take this long to happen. 0 = vanilla.", new AcceptableValueRange<float>(0f, 20f)));

            ShadowCullOn = Config.Bind("Shadows", "Cull distant piece shadows", false, "Building pieces stop casting sun shadows beyond the distance below (Unity's own per-layer shadow cull: costs nothing). Up close shadows are unchanged.");
            ShadowDistance = Config.Bind("Shadows", "Piece shadow distance", 60f, new ConfigDescription("Metres from the camera beyond which pieces cast no sun shadow.", new AcceptableValueRange<float>(20f, 200f)));

            // The null-conditional means a change made before the Combiner component exists is not
            // forwarded anywhere.
            CombineMeshes.SettingChanged += (s, e) => Combiner.Instance?.SetEnabled(CombineMeshes.Value);

            // These run before PatchAll and the AddComponent calls, so every entry below is bound
            // before any patch is applied or any component is added.
            EffectFilter.Init(Config);
            LightLimiter.Init(Config);
            DecorCull.Init(Config);
            FireSmoke.Init(Config);
            AiThrottle.Init(Config);
            AnimThrottle.Init(Config);
            DropMerge.Init(Config);
            Grass.Init(Config);
            IdlePhysics.Init(Config);
            HitchLog.Init(Config);
            HitchSystems.Init(Config);
            SpreadLoading.Init(Config);
            PhysicsCap.Init(Config);
            ClothCull.Init(Config);
            MachineChecks.Init(Config);
            Preset.Init(Config);
            ServerSim.Init(Config);
            PerfSettings.Register(Config);
            // The plugin GUID doubles as the Harmony ID; PatchAll applies every patch class
            // declared in this assembly.
            new Harmony(Guid).PatchAll();

            // Components live on the plugin's own GameObject. Only some of the classes initialised
            // above also get a component here, LightLimiter among them.
            gameObject.AddComponent<Overlay>();
            gameObject.AddComponent<WearSmoothing>();
            gameObject.AddComponent<Combiner>();
            gameObject.AddComponent<Benchmark>();
            gameObject.AddComponent<ShadowCull>();
            gameObject.AddComponent<LightLimiter>();
            gameObject.AddComponent<DecorCull>();
            gameObject.AddComponent<FireSmoke>();
            gameObject.AddComponent<AnimThrottle>();
            gameObject.AddComponent<Grass>();
            gameObject.AddComponent<HitchLog>();
            gameObject.AddComponent<PhysicsCap>();
            gameObject.AddComponent<ClothCull>();
            gameObject.AddComponent<ServerSim>();
            Log.LogInfo($"{ModName} {Version} loaded.");
        }
    }

    /// <summary>One-switch "low spec" preset: turns on the settings that cost the least on weak CPUs and
    /// GPUs, and flips back off by itself.</summary>
    public static class Preset
    {
        public static ConfigEntry<bool> LowSpec;

        public static void Init(ConfigFile c)
        {
            LowSpec = c.Bind("Presets", "Apply low-spec preset", false, "Turns on combined meshes, wear smoothing (8 s cycle), piece shadow cull, the light limiter, small piece draw distance, the smoke limit, AI and animation throttles, drop merging, resting idle ships, spread object loading, the physics catch-up cap, distant cloth pause and fewer distant crop and machine checks. Flips back off by itself; change anything afterwards as you like.");
            // Only a change to true runs Apply; the handler ignores a change back to false.
            LowSpec.SettingChanged += (s, e) => { if (LowSpec.Value) Apply(); };
        }

        /// <summary>
        /// Assigning a value that differs from the current one fires that entry's SettingChanged.
        /// Setting CombineMeshes to true here therefore reaches Combiner.SetEnabled through the
        /// handler in Awake.
        /// </summary>
        public static void Apply()
        {
            Plugin.CombineMeshes.Value = true;
            Plugin.SmoothWear.Value = true;
            Plugin.WearCycle.Value = 8f;
            Plugin.ShadowCullOn.Value = true;
            // Reassigned even if the user has changed it, so after Apply the distance is always 60
            // m.
            Plugin.ShadowDistance.Value = 60f;
            LightLimiter.On.Value = true;
            LightLimiter.MaxLights.Value = 12;
            LightLimiter.MaxShadows.Value = 2;
            DecorCull.On.Value = true;
            FireSmoke.LimitSmoke.Value = true;
            FireSmoke.SmokeIgnoreEachOther.Value = true;
            AiThrottle.On.Value = true;
            AnimThrottle.On.Value = true;
            DropMerge.On.Value = true;
            IdlePhysics.On.Value = true;
            SpreadLoading.On.Value = true;
            PhysicsCap.On.Value = true;
            ClothCull.On.Value = true;
            MachineChecks.On.Value = true;
            // Reset last, so every other entry is already set when the handler runs again. That
            // run sees false and does not call Apply a second time.
            LowSpec.Value = false;
            Plugin.Log.LogInfo("Low-spec preset applied.");
        }
    }
}
