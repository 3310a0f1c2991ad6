/*
 * Takes over the game's AI update loop through a Harmony prefix. When it is on and a player is in
 * the game, it runs every updater itself. Bosses, alerted creatures and those within Distance
 * think every tick. The rest bank their ticks and think once every Every ticks, using the banked
 * time. A weakly keyed table holds each AI's banked time and its Character.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

public static class AiThrottle
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;
    public static ConfigEntry<int> Every;
    public static int Throttled;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Creature AI", "Throttle distant creature AI", false,
            "Calm creatures far from you (animals, tamed creatures in pens, idle monsters) think less often. Alerted creatures and bosses always think at full speed.");
        Distance = c.Bind("Creature AI", "Distance", 40f, new ConfigDescription("Metres from you beyond which calm creatures are throttled.", new AcceptableValueRange<float>(20f, 150f)));
        Every = c.Bind("Creature AI", "Update every (ticks)", 4, new ConfigDescription("Throttled creatures think once every this many AI ticks (vanilla: every tick, 20 a second).", new AcceptableValueRange<int>(2, 10)));
    }

    private class Acc
    {
        public float Time;
        public Character Character;
    }

    /// <summary>
    /// Weak keys mean an entry lasts only as long as its BaseAI object does.
    /// </summary>
    private static readonly ConditionalWeakTable<BaseAI, Acc> accs = new ConditionalWeakTable<BaseAI, Acc>();

    [HarmonyPatch(typeof(MonoUpdatersExtra), "UpdateAI")]
    private static class Loop
    {
        /// <summary>
        /// Returning false skips the original method, so container is filled from source here and
        /// emptied again before returning.
        /// </summary>
        private static bool Prefix(System.Collections.Generic.List<IUpdateAI> container, System.Collections.Generic.List<IUpdateAI> source, float deltaTime)
        {
            if (!On.Value || Player.m_localPlayer == null) return true;   // off / not in the game: the game's own loop
            Vector3 player = Player.m_localPlayer.transform.position;
            // every is measured in seconds: Every 4 with 0.05 s ticks gives 0.2 s.
            float far = Distance.Value * Distance.Value, every = Every.Value * deltaTime;
            int count = 0;
            container.AddRange(source);
            foreach (IUpdateAI u in container)
            {
                if (!(u is BaseAI ai) || ai == null) { u.UpdateAI(deltaTime); continue; }
                Acc a = accs.GetValue(ai, _ => new Acc { Character = ai.GetComponent<Character>() });
                Character ch = a.Character;
                if (ch == null || ch.IsBoss() || ai.IsAlerted() || (ai.transform.position - player).sqrMagnitude <= far)
                {
                    float e = deltaTime + a.Time; a.Time = 0f; u.UpdateAI(e);       // whatever had built up going by the old rules is not lost
                    continue;
                }
                count++;
                // The 0.0001 slack lets four adds of 0.05 still count as reaching 0.2 even if
                // float rounding leaves the sum just under it.
                if ((a.Time += deltaTime) + 0.0001f < every) continue;
                float owed = a.Time; a.Time = 0f;
                u.UpdateAI(owed);                                                   // the time it missed is added back in, once, right now
            }
            container.Clear();
            // Throttled counts the creatures beyond range in this call, whether or not they
            // thought on this tick.
            Throttled = count;
            return false;
        }
    }
}
