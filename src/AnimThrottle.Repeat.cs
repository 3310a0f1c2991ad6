/*
 * Each frame, walks every character that is not a player or boss, finds its child Animator once
 * and keeps per-character state in a dictionary. Beyond the distance from the main camera the
 * animator is disabled and stepped by hand with the time gathered since its last step, and coming
 * back within range re-enables it. Turning the option off, losing the camera or destroying the
 * component re-enables the animators it disabled, and entries for destroyed characters are pruned
 * every five seconds.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// Updates the animators of creatures far from the camera only every few frames,
/// catching up on the skipped time. Players and bosses are never throttled.
public class AnimThrottle : MonoBehaviour
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<float> Distance = null!;
    public static ConfigEntry<int> Every = null!;

    public static int Throttled;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Animations", "Throttle distant animations", false,
            "Creatures far away animate at a lower rate (players and bosses never).");
        Distance = c.Bind("Animations", "Distance", 40f,
            new ConfigDescription("Metres from the camera beyond which creatures animate less often.",
                new AcceptableValueRange<float>(15f, 150f)));
        Every = c.Bind("Animations", "Animate every (frames)", 3,
            new ConfigDescription("Distant creatures animate once every this many frames.",
                new AcceptableValueRange<int>(2, 8)));
    }

    /// <summary>
    /// Slow means this component has disabled Anim itself; Time holds the seconds gathered since
    /// the last manual step.
    /// </summary>
    private sealed class State { public Animator Anim = null!; public bool Slow; public float Time; }
    private readonly Dictionary<Character, State> states = new();
    private float cleanAt;

    private void Update()
    {
        Camera cam = Utils.GetMainCamera();
        if (!On.Value || cam == null)
        {
            // Re-enables the animators this component disabled and forgets every entry, so a later
            // run looks up each Animator again.
            if (states.Count > 0) ReleaseAll();
            return;
        }
        Vector3 pos = cam.transform.position;
        // Squared so it compares with sqrMagnitude without a square root; the default 40 m gives
        // 1600.
        float far = Distance.Value * Distance.Value;
        int every = Every.Value;
        int frame = Time.frameCount;
        int slow = 0;
        float dt = Time.deltaTime;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c is Player || c.IsBoss()) continue;
            if (!states.TryGetValue(c, out State s))
                states[c] = s = new State { Anim = c.GetComponentInChildren<Animator>() };
            // A character with no Animator keeps its entry, so the child search is not repeated
            // every frame.
            if (s.Anim == null) continue;
            bool isFar = (c.transform.position - pos).sqrMagnitude > far;
            // Only a change of side touches the animator: crossing outward disables it, crossing
            // inward hands it back to Unity's own update.
            if (isFar != s.Slow)
            {
                if (isFar) Stop(s);
                else Release(s);
            }
            if (!isFar) continue;
            slow++;
            s.Time += dt;
            // Adding the instance ID spreads far characters over different frames. With every = 3
            // at frame 100, ID 2 gives 102 % 3 == 0 and steps now while ID 3 waits; at 60 fps each
            // step advances about three frames, 0.05 s.
            if ((frame + c.GetInstanceID()) % every == 0)
            {
                s.Anim.Update(s.Time);
                s.Time = 0;
            }
        }
        Throttled = slow;
        // Unscaled time keeps the five-second prune running even when the game's time scale is
        // changed or zero.
        if (Time.unscaledTime > cleanAt)
        {
            cleanAt = Time.unscaledTime + 5f;
            Clean();
        }
    }

    private static void Stop(State s)
    {
        // Keep the animator state while disabled; otherwise it resets to its default pose.
        s.Anim.keepAnimatorStateOnDisable = true;
        s.Anim.enabled = false;
        s.Slow = true;
        s.Time = 0;
    }

    private static void Release(State s)
    {
        if (s.Anim != null) s.Anim.enabled = true;
        s.Slow = false;
        s.Time = 0;
    }

    private void ReleaseAll()
    {
        foreach (State s in states.Values)
            if (s.Slow) Release(s);
        states.Clear();
        Throttled = 0;
    }

    /// Drop entries for characters that have been destroyed.
    private void Clean()
    {
        List<Character> gone = null!;
        foreach (KeyValuePair<Character, State> kv in states)
        {
            // Unity's == reports a destroyed Character as null while the dictionary still holds
            // the key, which is how dead entries are found.
            if (kv.Key != null) continue;
            (gone ??= new List<Character>()).Add(kv.Key);
        }
        // Removal waits until enumeration ends, because changing a Dictionary while iterating it
        // throws.
        if (gone != null)
            foreach (Character c in gone)
                states.Remove(c);
    }

    private void OnDestroy() { ReleaseAll(); }
}
