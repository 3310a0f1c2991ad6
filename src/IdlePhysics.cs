/*
 * Lets distant idle ships and floating objects skip their physics updates. Two Harmony prefixes on
 * the fixed updates of Ship and Floating share the Idle test; when it passes, the rigidbody is put
 * to sleep, the game's update is skipped, and Note counts the rest for the overlay. A ship must
 * also be owned locally, carry no players, sit upright and lie outside the Ash Lands, whose biome
 * is cached for each ship.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
// ReSharper disable InconsistentNaming

namespace BrileRio;

// Empty, still ships and floating things far from you stop simulating until you come closer.
public static class IdlePhysics
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<float> Distance = null!;

    public static int Resting => noteAt == Time.fixedTime ? resting : 0; // overlay fed

    // An empty ship and a floating log or item far from you: a still one is put to sleep instead of
    // simulating the waves.
    public static void Init(ConfigFile c)
    {
        On = c.Bind("Physics", "Rest idle distant ships", false,
            "Empty, still ships and floating logs or items far from you stop simulating the waves until you come closer.");
        Distance = c.Bind("Physics", "Distance", 60f,
            new ConfigDescription("Metres from you beyond which idle ships and floating things rest.",
                new AcceptableValueRange<float>(30f, 200f)));
    }

    private static readonly AccessTools.FieldRef<Ship, Rigidbody> ShipBody =
        AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");

    private static readonly AccessTools.FieldRef<Ship, ZNetView?> ShipView =
        AccessTools.FieldRefAccess<Ship, ZNetView?>("m_nview");

    private static readonly AccessTools.FieldRef<Ship, List<Player>?> ShipPlayers =
        AccessTools.FieldRefAccess<Ship, List<Player>?>("m_players");

    private static readonly AccessTools.FieldRef<Floating, Rigidbody> FloatBody =
        AccessTools.FieldRefAccess<Floating, Rigidbody>("m_body");

    /// <summary>
    /// Cached biome result for each ship; weak keys let destroyed ships drop out.
    /// </summary>
    private static readonly ConditionalWeakTable<Ship, Biome> biomes = new();

    private class Biome
    {
        public float CheckAt; public bool Ash;
    }

    private static bool Idle(Rigidbody body, Transform t)
    {
        var p = Player.m_localPlayer;
        if (body == null || p == null) return false;
        float d = Distance.Value;
        // Within the distance (squared: 60 m gives 3600), an object is never idle.
        if ((t.position - p.transform.position).sqrMagnitude < d * d) return false;
        // Kinematic bodies are not moved by the physics simulation, so they are left to the game.
        if (body.isKinematic) return false;
        // Slow means under 0.2 m/s and 0.2 rad/s, since both squared values are compared with
        // 0.04.
        return body.IsSleeping() ||
               (body.linearVelocity.sqrMagnitude < 0.04f && body.angularVelocity.sqrMagnitude < 0.04f);
    }

    // Resting rigidbodies, reported for the overlay: counted through a frame and copied out when the
    // next frame's count starts.
    public static void Note()
    {
        // Resting holds the count of the last earlier frame that had any call, and reads 0 once a
        // fixed step has passed with no call. Calls from several fixed steps in one frame all add
        // to the same count.
        if (countFrame != Time.frameCount)
        {
            resting = restingCount;
            restingCount = 0;
            countFrame = Time.frameCount;
        }
        restingCount++;
        noteAt = Time.fixedTime;
    }

    private static int resting, restingCount, countFrame;
    private static float noteAt;

    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    private static class RestShip
    {
        private static bool Prefix(Ship __instance)
        {
            if (!On.Value) return true;
            try
            {
                var view = ShipView(__instance);
                // Only the owner of the network object rests it; anyone else runs the game's
                // update.
                if (view == null || !view.IsValid() || !view.IsOwner()) return true;
                var ps = ShipPlayers(__instance);
                if (ps != null && ps.Count > 0) return true;
                // An up vector with y under 0.8 means the ship is tilted more than about 37
                // degrees.
                if (__instance.transform.up.y < 0.8f) return true; // capsized or sinking stays awake
                var body = ShipBody(__instance);
                if (!Idle(body, __instance.transform)) return true;
                var b = biomes.GetOrCreateValue(__instance);
                if (Time.time >= b.CheckAt) // 5 s is plenty for an ash-lands flag
                {
                    b.CheckAt = Time.time + 5f;
                    b.Ash = Heightmap.FindBiome(__instance.transform.position) == Heightmap.Biome.AshLands;
                }
                // Ships in the Ashlands stay awake.
                if (b.Ash) return true;
                // The game's update is skipped while the body sleeps. The test runs again on every
                // fixed step, so the game's update resumes as soon as any condition fails.
                body.Sleep();
                Note();
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Floating), nameof(Floating.CustomFixedUpdate))]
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
