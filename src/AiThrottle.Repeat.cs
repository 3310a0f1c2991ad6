using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

/// Creature AI updates almost never change anything you can see once a creature is a few rooms away.
/// Vanilla updates them all at 20 ticks a second; this updates calm, distant creatures at a fraction
/// of that, and catches up on the elapsed time so movement stays smooth. Alerted creatures, bosses
/// and everything within the distance always update at full rate.
public static class AiThrottle
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<float> Distance = null!;
    public static ConfigEntry<int> Every = null!;

    public static int Throttled;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Creature AI", "Throttle distant creature AI", false,
            "Calm creatures far from you (animals, tamed creatures in pens, idle monsters) " +
            "think less often. Alerted creatures and bosses always think at full speed.");
        Distance = c.Bind("Creature AI", "Distance", 40f,
            new ConfigDescription("Metres from you beyond which calm creatures are throttled.",
                new AcceptableValueRange<float>(20f, 150f)));
        Every = c.Bind("Creature AI", "Update every (ticks)", 4,
            new ConfigDescription("Throttled creatures think once every this many AI ticks " +
                "(vanilla: every tick, 20 a second).", new AcceptableValueRange<int>(2, 10)));
    }

    private class Acc { public float Time; public Character? Character; }
    private static readonly ConditionalWeakTable<BaseAI, Acc> accs = new();

    /// Replaces the vanilla AI update loop: calm, distant AIs get UpdateAI only when due,
    /// passing the time they have been left out so movement catches up.
    [HarmonyPatch(typeof(MonoUpdatersExtra), nameof(MonoUpdatersExtra.UpdateAI))]
    private static class Loop
    {
        private static bool Prefix(List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime)
        {
            if (!On.Value || Player.m_localPlayer == null)
                return true;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            float far = Distance.Value * Distance.Value;
            float every = Every.Value * deltaTime;
            int throttled = 0;

            container.AddRange(source);
            foreach (IUpdateAI update in container)
            {
                if (update is not BaseAI ai || ai == null)
                {
                    update.UpdateAI(deltaTime);
                    continue;
                }
                Acc acc = accs.GetValue(ai, a => new Acc { Character = a.GetComponent<Character>() });
                Character? chr = acc.Character;
                bool calm = chr != null && !chr.IsBoss() && !ai.IsAlerted() &&
                            ((ai.transform.position - playerPos).sqrMagnitude > far);
                if (!calm)
                {
                    float dt = deltaTime + acc.Time;
                    acc.Time = 0;
                    update.UpdateAI(dt);
                    continue;
                }
                throttled++;
                acc.Time += deltaTime;
                if (acc.Time + 0.0001f >= every)
                {
                    float dt = acc.Time;
                    acc.Time = 0;
                    update.UpdateAI(dt);
                }
            }
            container.Clear();
            Throttled = throttled;
            return false;
        }
    }
}
