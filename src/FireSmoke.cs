/*
 * Limits smoke and fire particles at runtime. Update fades the most distant smoke puffs while the
 * count is over the cap. It also switches collisions between smoke puffs on or off when that
 * setting changes, and OnDestroy turns them back on. For fire, Apply scales the emission rate and
 * particle cap of every particle system under a Fireplace, working from original values stored the
 * first time each system is scaled. Apply runs for each new Fireplace in Awake while the limit is
 * on, and for all loaded fires whenever either fire setting changes. Scaling at 100% writes the
 * stored originals back, so switching the limit off restores fires that were changed.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

public class FireSmoke : MonoBehaviour
{
    public static ConfigEntry<bool> LimitSmoke, SmokeIgnoreEachOther, LimitFire;
    public static ConfigEntry<int> MaxSmoke, FirePercent;

    // The original numbers of each particle system are taken the first time it
    // is limited, and the override is computed from them.
    private static readonly Dictionary<ParticleSystem, (float rate, int max)> originals = [];
    /// <summary>
    /// The last value passed to IgnoreLayerCollision. It starts false, so nothing is called until
    /// the setting is first turned on.
    /// </summary>
    private static bool ignoring;
    /// <summary>
    /// NameToLayer returns -1 for an unknown layer name; -2 marks that no lookup has been made yet.
    /// </summary>
    private static int smokeLayer = -2;		// -2 unknown, -1 missing

    public static void Init(ConfigFile c)
    {
        LimitSmoke = c.Bind("Fire and smoke", "Limit smoke", false, "Caps the number of smoke puffs (vanilla: 100); the most distant fade out first.");
        MaxSmoke = c.Bind("Fire and smoke", "Max smoke puffs", 40, new ConfigDescription("Most smoke puffs at once.", new AcceptableValueRange<int>(5, 100)));
        SmokeIgnoreEachOther = c.Bind("Fire and smoke", "Smoke puffs ignore each other", false,
            "Smoke puffs stop pushing each other around (a physics cost with many chimneys). They still collide with roofs and walls, so indoor smoke and the Smoked status are unchanged.");
        LimitFire = c.Bind("Fire and smoke", "Fewer fire particles", false, "Fireplaces, torches and braziers emit fewer particles (flames, sparks, embers).");
        FirePercent = c.Bind("Fire and smoke", "Fire particles (%)", 50, new ConfigDescription("Share of fire particles kept.", new AcceptableValueRange<int>(10, 100)));
        // A change to either setting is applied to fires that are already loaded, not only to ones
        // spawned later.
        LimitFire.SettingChanged += (_, _) => ApplyAllFires();
        FirePercent.SettingChanged += (_, _) => ApplyAllFires();
    }

    private void Update()
    {
        if (LimitSmoke.Value)
        {
            // At most 20 fades per frame, with the total re-read each pass. A cap of 40 with 70
            // puffs makes up to 20 calls now and continues on later frames.
            for (int i = 0; i < 20 && Smoke.GetTotalSmoke() > MaxSmoke.Value; i++)
            {
                Smoke.FadeMostDistant();
            }
        }
        if (smokeLayer == -2)
        {
            smokeLayer = LayerMask.NameToLayer("smoke");
        }
        // IgnoreLayerCollision is only called when the setting differs from the state last
        // applied.
        if (smokeLayer >= 0 && ignoring != SmokeIgnoreEachOther.Value)
        {
            ignoring = SmokeIgnoreEachOther.Value;
            Physics.IgnoreLayerCollision(smokeLayer, smokeLayer, ignoring);
        }
    }

    private void OnDestroy()
    {
        // Turns smoke-on-smoke collisions back on if this component goes away while they are
        // ignored.
        if (ignoring && smokeLayer >= 0)
        {
            Physics.IgnoreLayerCollision(smokeLayer, smokeLayer, false);
        }
    }

    private static void Apply(Fireplace f)
    {
        if (f == null)
        {
            return;
        }
        float scale = LimitFire.Value ? FirePercent.Value / 100f : 1f;
        foreach (var ps in f.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (!originals.TryGetValue(ps, out var orig))
            {
                // While scale is 1, a system without stored values is skipped, so fires that were
                // never limited are not recorded.
                if (scale >= 1f)
                {
                    continue;
                }
                // The originals are captured once and reused, so settings do not compound. A rate
                // of 20 and max of 100 become 10 and 50 at 50%, then 6 and 30 at 30%.
                originals[ps] = orig = (ps.emission.rateOverTimeMultiplier, ps.main.maxParticles);
            }
            var em = ps.emission;
            em.rateOverTimeMultiplier = orig.rate * scale;
            var main = ps.main;
            // At least one particle is kept: a max of 3 at 10% rounds to 0 and becomes 1.
            main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(orig.max * scale));
        }
    }

    // Applies the current setting to every loaded fire, then forgets particle
    // systems that no longer exist.
    private static void ApplyAllFires()
    {
        foreach (var f in Object.FindObjectsByType<Fireplace>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Apply(f);
        }
        List<ParticleSystem> gone = null;
        foreach (var ps in originals.Keys)
        {
            // Destroyed Unity objects compare equal to null. They are gathered first because the
            // dictionary cannot be changed while its keys are being enumerated.
            if (ps == null)
            {
                (gone ??= []).Add(ps);
            }
        }
        if (gone != null)
        {
            foreach (var ps in gone)
            {
                originals.Remove(ps);
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    private static class NewFire
    {
        private static void Postfix(Fireplace __instance)
        {
            // With the limit off, new fires are left at their own values and are not recorded.
            if (LimitFire.Value)
            {
                try
                {
                    Apply(__instance);
                }
                catch
                {
                }
            }
        }
    }
}
