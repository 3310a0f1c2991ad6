/*
 * Starts the mod. Awake binds the building settings shared with other classes, runs each feature's
 * Init to bind its own settings, builds the settings page, applies the Harmony patches and
 * attaches the feature components to the plugin's GameObject. The order matters, because the page,
 * the preset and the components all expect their config entries to be bound already.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RuneheimCore;
using UnityEngine;

namespace BrileRio
{
    /// <summary>
    /// BepInEx knows the plugin by Guid; the hard dependency stops it from loading when the plugin
    /// with the id below is absent.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency("welnelix.runeheimcore", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welnelix.brilerio";
        public const string ModName = "BrileRio";
        public const string Version = "0.11.0";

        /// <summary>
        /// Set first in Awake, before anything can log; Preset.Apply writes through Plugin.Log.
        /// </summary>
        public static Plugin Instance;
        public static ManualLogSource Log;

        /// <summary>
        /// Bound in Awake itself rather than in a feature Init. Preset.Apply writes several of
        /// these fields directly, so they must be bound before the preset toggle can fire.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> OverlayKey, BenchmarkKey;
        public static ConfigEntry<bool> CombineMeshes, SmoothWear, ShowRealWhileBuilding, ShadowCullOn;
        public static ConfigEntry<float> ChunkSize, BuildToolRadius, WearCycle, ShadowDistance;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Translation files come from a translations folder beside the plugin's DLL, whose
            // path Info.Location gives.
            RhLoc.AddFolder(Path.Combine(Path.GetDirectoryName(Info.Location), "translations"));

            OverlayKey = Config.Bind("General", "Overlay key", new KeyboardShortcut(KeyCode.F10),
                "Shows the performance overlay.");
            BenchmarkKey = Config.Bind("General", "Benchmark key", new KeyboardShortcut(KeyCode.F11),
                "A/B benchmark: 10 s with the mod's features, 10 s without, results on screen and in the log.");

            CombineMeshes = Config.Bind("Combined meshes", "Enabled", false,
                "Draw building pieces as a few combined meshes per area (visual only: pieces stay real for building, damage, support and the server). Machines, chests, doors and other interactables are never combined.");
            // AcceptableValueRange keeps the value within 8 to 64; BepInEx clamps anything outside
            // it.
            ChunkSize = Config.Bind("Combined meshes", "Area size", 32f,
                new ConfigDescription("Metres per combined area. Smaller areas rebuild faster after a change; bigger ones draw fewer meshes.", new AcceptableValueRange<float>(8f, 64f)));
            ShowRealWhileBuilding = Config.Bind("Combined meshes", "Real pieces while building", true,
                "With a hammer, hoe or cultivator out, areas near you show the real pieces (highlights, repair and placement look exactly as normal).");
            BuildToolRadius = Config.Bind("Combined meshes", "Building radius", 20f,
                "How far from you the real pieces show while building.");
            SmoothWear = Config.Bind("Wear updates", "Smooth the once-a-second pass", false,
                "Vanilla checks roof cover and Ashlands wear on every piece in one frame once a second (a hitch in big builds). This spreads the same work over the second.");
            // 0 keeps vanilla behaviour, and the settings page labels anything under 0.5 s as
            // vanilla.
            WearCycle = Config.Bind("Wear updates", "Full cycle (seconds)", 0f,
                new ConfigDescription("How long one round of structural checks over the whole build takes. Vanilla checks up to 100 pieces a frame (about 3 s for 15,000 pieces); 8 s or more checks fewer per frame for a fraction of the cost. Rain wear and a collapse after removing support can take this long to happen. 0 = vanilla.", new AcceptableValueRange<float>(0f, 20f)));
            ShadowCullOn = Config.Bind("Shadows", "Cull distant piece shadows", false,
                "Building pieces stop casting sun shadows beyond the distance below (Unity's own per-layer shadow cull: costs nothing). Up close shadows are unchanged.");
            ShadowDistance = Config.Bind("Shadows", "Piece shadow distance", 60f,
                new ConfigDescription("Metres from the camera beyond which pieces cast no sun shadow.", new AcceptableValueRange<float>(20f, 200f)));

            // Switching combined meshes takes effect at once through the combiner; ?. skips the
            // call while Combiner.Instance is null.
            CombineMeshes.SettingChanged += (s, e) => Combiner.Instance?.SetEnabled(CombineMeshes.Value);

            // Each Init binds its feature's settings into the same Config, before the page and the
            // components need them.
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
            ShadowBudget.Init(Config);
            AdaptiveRes.Init(Config);
            PathBudget.Init(Config);
            Instancing.Init(Config);
            MipStreaming.Init(Config);
            DungeonCheck.Init(Config);
            // Comes after every Init whose entries Apply writes, so the preset toggle can't fire
            // before those entries exist.
            Preset.Init(Config);
            ServerSim.Init(Config);

            // Must follow every Init: a row whose entry isn't bound yet is dropped from the page.
            PerfSettings.Register(Config);

            // PatchAll applies every Harmony patch class in this assembly, with the plugin's Guid
            // as the Harmony id.
            new Harmony(Guid).PatchAll();
            // Components go on the plugin's own GameObject, so their Unity callbacks start running
            // from here; the static settings they read were bound above. Several features with an
            // Init, such as AiThrottle and DropMerge, get no component here.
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
            gameObject.AddComponent<ShadowBudget>();
            gameObject.AddComponent<AdaptiveRes>();
            gameObject.AddComponent<MipStreaming>();
            Log.LogInfo("BrileRio " + Version + " loaded.");
        }
    }
}
