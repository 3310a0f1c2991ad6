using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;

namespace BrileRio;

// The objects of a newly loaded area are created over several frames instead of in one go: each
// frame creates objects for at most "Time per go", and the rest wait for the next frames.
public static class SpreadLoading
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<float> Budget = null!;

    public static int Waiting; // objects still waiting to be created, for the overlay and the hitch log

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Spread loading", "Spread object loading", false,
            "Objects of newly loaded areas are created over several frames instead of all in one (a hitch when you arrive somewhere).");
        Budget = c.Bind("Spread loading", "Time per go (ms)", 5f,
            new ConfigDescription("Most time a frame spends creating objects.", new AcceptableValueRange<float>(2f, 20f)));
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    private static class Spread
    {
        private static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            if (!On.Value) { Waiting = 0; return true; }
            var have = ServerSim.Instances(__instance);
            var clock = Stopwatch.StartNew();
            double budget = Budget.Value;
            int waiting = 0;
            // Near objects first; at least one a frame, so loading always moves on.
            foreach (var list in new[] { currentNearObjects, currentDistantObjects })
                foreach (var zdo in list)
                {
                    if (have.ContainsKey(zdo)) continue;
                    if (clock.Elapsed.TotalMilliseconds >= budget) { waiting++; continue; }
                    __instance.CreateObject(zdo);
                }
            Waiting = waiting;
            return false;
        }
    }
}
