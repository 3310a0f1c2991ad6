using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Crops, smelters and fires far from the player check themselves less often: smelters and
/// fires skip all but one in every few of their checks, and crops push their next check
/// further out.
/// </summary>
public static class MachineChecks
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;
    public static ConfigEntry<int> Every;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Crops and machines", "Fewer checks far away", false, "Distant crops, smelters, kilns and fires run their routine checks less often. They catch up on the time in between, so crops grow and machines produce exactly as before.");
        Distance = c.Bind("Crops and machines", "Distance", 40f, new ConfigDescription("Metres from you beyond which crops and machines check less often.", new AcceptableValueRange<float>(20f, 150f)));
        Every = c.Bind("Crops and machines", "Check every (times vanilla)", 4, new ConfigDescription("Distant ones check once every this many of vanilla's checks.", new AcceptableValueRange<int>(2, 10)));
    }

    private static bool Far(Component c)
    {
        var player = Player.m_localPlayer;
        if (!On.Value || player == null || c == null) return false;
        float r = Distance.Value;
        return (c.transform.position - player.transform.position).sqrMagnitude > r * r;
    }

    // Each one counts how many checks in a row it has let pass.
    private static bool SkipTurn(Object o)
    {
        var t = turns.GetOrCreateValue(o);
        if (++t.N < Every.Value) return true;
        t.N = 0;
        return false;
    }
    private static readonly ConditionalWeakTable<Object, Turn> turns = new();
    private class Turn { public int N; }

    private static readonly AccessTools.FieldRef<Plant, float> PlantNext = AccessTools.FieldRefAccess<Plant, float>("m_updateTime");

    [HarmonyPatch(typeof(Plant), "SUpdate")]
    private static class Crops
    {
        private static void Prefix(Plant __instance, out float __state) => __state = PlantNext(__instance);
        private static void Postfix(Plant __instance, float __state)
        {
            try
            {
                if (__instance == null || PlantNext(__instance) == __state) return;
                if (!Far(__instance)) return;
                // A distant crop that just checked waits longer before its next check.
                PlantNext(__instance) += (Every.Value - 1) * 10f;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    private static class Smelters
    {
        private static bool Prefix(Smelter __instance)
        {
            try { return !Far(__instance) || !SkipTurn(__instance); } catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "CheckEnv")]
    private static class Fires
    {
        private static bool Prefix(Fireplace __instance)
        {
            try { return !Far(__instance) || !SkipTurn(__instance); } catch { return true; }
        }
    }
}
