/*
 * Hides the particles of dust and debris effects on build pieces, trees and rocks while keeping
 * their sounds. Postfixes on the Awake or Start of the owning components tag those components'
 * EffectList fields with a Kind in a weak table. A postfix on EffectList.Create looks up the tag
 * of the list that just played. If that kind is hidden, it destroys the created objects that have
 * no sound, and silences the visuals of those that do. A list has to be tagged before its Create
 * runs to be filtered, and untagged lists pass through unchanged. Chimney smoke is handled
 * separately by skipping SmokeSpawner.Spawn.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Hides effect objects without silencing the sound.
//
// Most particles come as one-shot effects: EffectList.Create() instantiates the
// prefabs, the particles play, and the object is destroyed later. An effect
// without a sound is destroyed outright; one with a sound has its particles
// stopped and its renderers and lights switched off, so the sound still plays.
//
// Which effect lists are filtered is decided by the component that owns them
// (build pieces, trees, rocks).
public static class EffectFilter
{
    public enum Kind { Building, Trees, Mining }

    public static ConfigEntry<bool> Enabled, HideSmoke, HideBuilding, HideTrees, HideMining;

    public static void Init(ConfigFile c)
    {
        Enabled = c.Bind("Effects", "Enabled", true, "Master switch for the effect switches below.");
        HideSmoke = c.Bind("Effects", "Hide smoke", false, "No smoke from chimneys, fires, smelters and kilns.");
        HideBuilding = c.Bind("Effects", "Hide building dust", false, "No dust or debris when placing, hitting or removing build pieces (sounds stay).");
        HideTrees = c.Bind("Effects", "Hide tree dust", false, "No dust, leaves or wood chips when chopping and felling trees, logs and stumps (sounds stay).");
        HideMining = c.Bind("Effects", "Hide mining dust", false, "No dust or rock chips when mining rocks and ore (sounds stay).");
    }

    /// <summary>
    /// Keyed by EffectList reference, with the Kind boxed as the value. The table does not keep an
    /// EffectList alive once nothing else refers to it.
    /// </summary>
    private static readonly ConditionalWeakTable<EffectList, object> tags = new();

    /// <summary>
    /// The master switch gates all three kinds. Any kind other than Trees or Building falls to the
    /// last arm and reads HideMining.
    /// </summary>
    private static bool Hidden(Kind k) => Enabled.Value && k switch
    {
        Kind.Trees => HideTrees.Value,
        Kind.Building => HideBuilding.Value,
        _ => HideMining.Value,
    };

    private static void Tag(Kind k, params EffectList[] lists)
    {
        foreach (var e in lists)
        {
            if (e == null)
            {
                continue;
            }
            // Add throws on a key that is already present, so the old tag is removed first. When
            // several components share one EffectList instance, the last one to wake decides its
            // kind.
            tags.Remove(e);
            tags.Add(e, k);
        }
    }

    // The prefab's components say what the object is for.

    [HarmonyPatch(typeof(Piece), nameof(Piece.Awake))]
    private static class TagPiece
    {
        private static void Postfix(Piece __instance)
        {
            try
            {
                // A Piece contributes only its place effect. Hit, destroy and switch effects come
                // from WearNTear below.
                Tag(Kind.Building, __instance.m_placeEffect);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
    private static class TagWear
    {
        private static void Postfix(WearNTear __instance)
        {
            try
            {
                Tag(Kind.Building, __instance.m_destroyedEffect, __instance.m_hitEffect, __instance.m_switchEffect);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Awake))]
    private static class TagTree
    {
        private static void Postfix(TreeBase __instance)
        {
            try
            {
                Tag(Kind.Trees, __instance.m_destroyedEffect, __instance.m_hitEffect);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Awake))]
    private static class TagLog
    {
        private static void Postfix(TreeLog __instance)
        {
            try
            {
                Tag(Kind.Trees, __instance.m_destroyedEffect, __instance.m_hitEffect);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.Start))]
    private static class TagRock
    {
        private static void Postfix(MineRock __instance)
        {
            try
            {
                // MineRock is tagged from Start, while the other components are tagged from Awake.
                Tag(Kind.Mining, __instance.m_destroyedEffect, __instance.m_hitEffect);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Awake))]
    private static class TagRock5
    {
        private static void Postfix(MineRock5 __instance)
        {
            try
            {
                Tag(Kind.Mining, __instance.m_destroyedEffect, __instance.m_hitEffect);
            }
            catch
            {
            }
        }
    }

    // Stumps, rocks and such use the Destructible script; the name tells
    // which kind they are.
    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Awake))]
    private static class TagDestructible
    {
        private static void Postfix(Destructible __instance)
        {
            try
            {
                // Matching is by lower-cased substring, and the stump words are checked first.
                // "Rock_4" becomes Mining, a name holding both "stump" and "rock" becomes Trees,
                // and a name with none of the words stays untagged, so its effects play normally.
                string n = __instance.name.ToLowerInvariant();
                Kind? k =
                    n.Contains("stub") || n.Contains("stump") ? Kind.Trees :
                    n.Contains("rock") || n.Contains("ore") || n.Contains("stone") ? Kind.Mining :
                    null;
                if (k != null)
                {
                    Tag(k.Value, __instance.m_destroyedEffect, __instance.m_hitEffect, __instance.m_hitEffectBig, __instance.m_hitEffectBuildup);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    private static class Strip
    {
        private static void Postfix(EffectList __instance, GameObject[] __result)
        {
            try
            {
                // Returns early when nothing was created, the list carries no tag, or its kind is
                // not hidden right now.
                if (__result == null || __result.Length == 0 || !tags.TryGetValue(__instance, out object kind) || !Hidden((Kind)kind))
                {
                    return;
                }
                foreach (var go in __result)
                {
                    // Objects with a ZNetView are left untouched.
                    if (go == null || go.GetComponent<ZNetView>() != null)
                    {
                        continue;	// a networked effect keeps its own lifetime
                    }
                    // Inactive children are searched too, so a disabled sound source still counts
                    // as a sound and keeps the object alive.
                    if (go.GetComponentInChildren<ZSFX>(true) == null)
                    {
                        Object.Destroy(go);	// pure particle effect, nothing wanted from it
                        continue;
                    }
                    foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // The first argument also stops child systems, and StopEmittingAndClear
                        // removes particles that are already alive, not just future emission.
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        r.enabled = false;
                    }
                    foreach (var l in go.GetComponentsInChildren<Light>(true))
                    {
                        l.enabled = false;
                    }
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.Spawn))]
    private static class NoSmoke
    {
        /// <summary>
        /// Returning false skips Spawn. The original runs unless both the master switch and Hide
        /// smoke are on.
        /// </summary>
        private static bool Prefix() => !Enabled.Value || !HideSmoke.Value;
    }
}
