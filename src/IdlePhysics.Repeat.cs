using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Some ships and floating things stop simulating the waves for a while: empty, upright, still
/// ships and floating things far from the player. Ships in the Ashlands keep running.
/// </summary>
public static class IdlePhysics
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;
    // how many rested during the last frame, for the overlay; 0 once a fixed step rests nothing
    public static int Resting => noteAt == Time.fixedTime ? resting : 0;
    private static int resting, restingCount, countFrame;
    private static float noteAt;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Physics", "Rest idle distant ships", false, "Empty, still ships and floating logs or items far from you stop simulating the waves until you come closer.");
        Distance = c.Bind("Physics", "Distance", 60f, new ConfigDescription("Metres from you beyond which idle ships and floating things rest.", new AcceptableValueRange<float>(30f, 200f)));
    }

    private static readonly AccessTools.FieldRef<Ship, Rigidbody> ShipBody = AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView = AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Ship, System.Collections.Generic.List<Player>> ShipPlayers = AccessTools.FieldRefAccess<Ship, System.Collections.Generic.List<Player>>("m_players");
    private static readonly AccessTools.FieldRef<Floating, Rigidbody> FloatBody = AccessTools.FieldRefAccess<Floating, Rigidbody>("m_body");

    private sealed class Biome
    {
        public float CheckAt;
        public bool Ash;
    }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Ship, Biome> biomes = new();

    // Far from the local player, not kinematic, and asleep or nearly still.
    private static bool Idle(Rigidbody body, Transform t)
    {
        var player = Player.m_localPlayer;
        if (body == null || player == null) return false;
        float r = Distance.Value;
        if ((t.position - player.transform.position).sqrMagnitude < r * r) return false;
        if (body.isKinematic) return false;
        if (body.IsSleeping()) return true;
        return body.linearVelocity.sqrMagnitude < 0.04f && body.angularVelocity.sqrMagnitude < 0.04f;
    }

    private static void Note()
    {
        // The stepping runs more than once a frame; show the most recent whole frame.
        if (countFrame != Time.frameCount)
        {
            resting = restingCount;
            restingCount = 0;
            countFrame = Time.frameCount;
        }
        restingCount++;
        noteAt = Time.fixedTime;
    }

    // Only owned, empty, upright ships rest; ships in the Ashlands keep running.
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    private static class RestShip
    {
        private static bool Prefix(Ship __instance)
        {
            if (!On.Value) return true;
            try
            {
                var view = ShipView(__instance);
                if (view == null || !view.IsValid() || !view.IsOwner()) return true;
                var riders = ShipPlayers(__instance);
                if (riders != null && riders.Count > 0) return true;
                if (__instance.transform.up.y < 0.8f) return true;
                var body = ShipBody(__instance);
                if (!Idle(body, __instance.transform)) return true;
                var state = biomes.GetOrCreateValue(__instance);
                if (Time.time >= state.CheckAt)
                {
                    state.CheckAt = Time.time + 5f;
                    state.Ash = Heightmap.FindBiome(__instance.transform.position) == Heightmap.Biome.AshLands;
                }
                if (state.Ash) return true;
                body.Sleep();
                Note();
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Floating), "CustomFixedUpdate")]
    private static class RestFloating
    {
        private static bool Prefix(Floating __instance)
        {
            if (!On.Value) return true;
            try
            {
                var body = FloatBody(__instance);
                if (!Idle(body, __instance.transform)) return true;
                body.Sleep();
                Note();
                return false;
            }
            catch { return true; }
        }
    }

}
