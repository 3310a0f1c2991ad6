/*
 * Limits how many creature path searches run in one frame, through a Harmony prefix on
 * BaseAI.FindPath. The prefix keeps one frame stamp and one use counter for all creatures. Recent
 * or near-identical requests pass straight through, the first PerFrame other requests in a frame
 * run, and later ones return the creature's previous path result without searching. Deferred
 * counts those refusals for the overlay.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio;

// Creature pathfinding budget: at most a few new paths worked out in one frame, with the rest keeping
// their current paths one more frame. Smooths the spikes raids and crowds give.
public static class PathBudget
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<int> PerFrame = null!;

    public static int Deferred; // for the overlay: mobs that kept their path this frame instead

    /// <summary>
    /// frame marks which frame used belongs to; starting at -1 ensures a reset on the first call.
    /// </summary>
    private static int frame = -1, used;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Creature AI", "Pathfinding budget", false,
            "Creatures work out at most a few new paths per frame; the rest keep their current path one " +
            "more frame. Smooths the spikes in raids and crowds.");
        PerFrame = c.Bind("Creature AI", "Paths per frame", 4,
            new ConfigDescription("Most new creature paths worked out in one frame.",
                new AcceptableValueRange<int>(1, 20)));
    }

    private static readonly AccessTools.FieldRef<BaseAI, float> LastTime =
        AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
    private static readonly AccessTools.FieldRef<BaseAI, Vector3> LastTarget =
        AccessTools.FieldRefAccess<BaseAI, Vector3>("m_lastFindPathTarget");
    private static readonly AccessTools.FieldRef<BaseAI, bool> LastResult =
        AccessTools.FieldRefAccess<BaseAI, bool>("m_lastFindPathResult");
    private static readonly AccessTools.FieldRef<BaseAI, Character> Owner =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindPath))]
    private static class Budget
    {
        private static bool Prefix(BaseAI __instance, Vector3 target, ref bool __result)
        {
            try
            {
                if (!On.Value) return true;
                float since = Time.time - LastTime(__instance);
                // A path worked out under a second ago, or one to a target that has barely moved,
                // is left to the game.
                if (since < 1f || (Vector3.Distance(target, LastTarget(__instance)) < 1f && since < 5f)) return true;
                // The first budgeted call of each frame resets the counters, so Deferred shows the
                // current frame's refusals.
                if (frame != Time.frameCount)
                {
                    frame = Time.frameCount;
                    used = 0;
                    Deferred = 0;
                }
                // A mob with no path yet (first ever), or a boss, is never put off.
                var ch = Owner(__instance);
                // Exempt calls still count in used. With PerFrame 4, the first four budgeted calls
                // run and the fifth returns the stored result.
                if (LastTime(__instance) <= 0 || (ch != null && ch.IsBoss()) || used < PerFrame.Value)
                {
                    used++;
                    return true;
                }
                Deferred++;
                __result = LastResult(__instance); // keep the current path one more frame
                return false;
            }
            catch { return true; }
        }
    }
}
