/*
 * Holds the low-spec preset, a toggle that acts like a button: switching it on runs Apply, which
 * writes fixed values into settings bound by the plugin and the feature classes and then turns the
 * toggle off again.
 */
using BepInEx.Configuration;

namespace BrileRio
{
    // One switch: the features most likely to help low-spec machines. Applying it only moves
    // the individual settings, which the pages show and which can be set freely afterwards.
    public static class Preset
    {
        public static ConfigEntry<bool> LowSpec;

        public static void Init(ConfigFile c)
        {
            LowSpec = c.Bind("Presets", "Apply low-spec preset", false,
                "Turns on combined meshes, wear smoothing (8 s cycle), piece shadow cull, the light limiter, small piece draw distance, the smoke limit, AI and animation throttles, drop merging, resting idle ships, spread object loading, the physics catch-up cap, distant cloth pause and fewer distant crop and machine checks, the sun shadow distance cap, adaptive resolution, the pathfinding budget, GPU instancing for world objects and faster dungeon generation. Flips back off by itself; change anything afterwards as you like.");
            // Setting LowSpec back to false inside Apply raises this event again, but the handler
            // acts only on true, so it does not loop.
            LowSpec.SettingChanged += (s, e) => { if (LowSpec.Value) Apply(); };
        }

        /// <summary>
        /// Writes the static entries directly, so Plugin.Awake's bindings and every feature Init
        /// must have run first. Each write raises that entry's own SettingChanged, so combined
        /// meshes, for example, reach the combiner at once. Grass, effect hiding and texture
        /// streaming are not written and keep their values.
        /// </summary>
        public static void Apply()
        {
            Plugin.CombineMeshes.Value = true;
            Plugin.SmoothWear.Value = true;
            Plugin.WearCycle.Value = 8f;
            Plugin.ShadowCullOn.Value = true;
            // 60 equals the bound default, so the preset also resets a changed distance.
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
            ShadowBudget.On.Value = true;
            ShadowBudget.Distance.Value = 80f;
            PathBudget.On.Value = true;
            Instancing.On.Value = true;
            DungeonCheck.On.Value = true;
            AdaptiveRes.On.Value = true;

            // The apply toggle returns to off, so applying twice works too.
            LowSpec.Value = false;
            Plugin.Log.LogInfo("Low-spec preset applied.");
        }
    }
}
