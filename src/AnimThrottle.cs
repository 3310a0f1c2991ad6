/*
 * Each frame, disables the Animator of every non-player, non-boss character farther than Distance
 * from the camera. It then advances that Animator by hand with Animator.Update, on one frame in
 * Every, passing the time built up since its last step. A dictionary keyed by Character caches
 * each Animator and whether it is slowed, and entries for destroyed characters are dropped every 5
 * s. Slowed Animators are re-enabled when the feature is off, the camera is missing, or this
 * component is destroyed.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

public class AnimThrottle : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;
    public static ConfigEntry<int> Every;
    public static int Throttled;

    private class State
    {
        public Animator Anim;
        public bool Slow;
        public float Time;
    }

    private readonly Dictionary<Character, State> states = new Dictionary<Character, State>();
    private float cleanAt;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Animations", "Throttle distant animations", false,
            "Creatures far away animate at a lower rate (players and bosses never).");
        Distance = c.Bind("Animations", "Distance", 40f, new ConfigDescription("Metres from the camera beyond which creatures animate less often.", new AcceptableValueRange<float>(15f, 150f)));
        Every = c.Bind("Animations", "Animate every (frames)", 3, new ConfigDescription("Distant creatures animate once every this many frames.", new AcceptableValueRange<int>(2, 8)));
    }

    private void Update()
    {
        Camera cam = Utils.GetMainCamera();
        if (!On.Value || cam == null)
        {
            if (states.Count > 0) ReleaseAll();                 // nothing of ours left running on any of them
            return;
        }
        Vector3 at = cam.transform.position;
        float far = Distance.Value * Distance.Value;
        int every = Every.Value;
        int frame = Time.frameCount, n = 0;
        float dt = Time.deltaTime;

        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c is Player || c.IsBoss()) continue;
            // Each character's Animator is looked up only once; a character without one keeps a
            // null entry and is skipped every frame.
            if (!states.TryGetValue(c, out State s)) states[c] = s = new State { Anim = c.GetComponentInChildren<Animator>() };
            if (s.Anim == null) continue;
            bool slow = (c.transform.position - at).sqrMagnitude > far;
            // enabled flips only when a character crosses the distance, not on every frame.
            if (slow != s.Slow) { if (slow) Stop(s); else Release(s); }
            if (!slow) continue;
            n++;
            s.Time += dt;
            // Adding the instance ID spreads creatures across different frames. With Every 3 at 60
            // FPS, each one steps once every three frames, by about 50 ms.
            if ((frame + c.GetInstanceID()) % every == 0) { s.Anim.Update(s.Time); s.Time = 0f; }
        }
        Throttled = n;
        if (Time.unscaledTime > cleanAt) { cleanAt = Time.unscaledTime + 5f; Clean(); }
    }

    // It stops advancing and holds the pose it was stopped in; it doesn't fade or hop, which is what
    // Animator.enabled=false does outside a culled state, so we set the two bools together.
    private static void Stop(State s)
    {
        s.Anim.keepAnimatorStateOnDisable = true;
        s.Anim.enabled = false;
        s.Slow = true;
        // Starting the banked time at zero makes the first manual step cover only the time since
        // slowing began.
        s.Time = 0f;
    }

    private static void Release(State s)
    {
        if (s.Anim != null) s.Anim.enabled = true;
        s.Slow = false;
        s.Time = 0f;
    }

    private void ReleaseAll()
    {
        foreach (State s in states.Values) if (s.Slow) Release(s);
        states.Clear();
        Throttled = 0;
    }

    private void Clean()
    {
        List<Character> gone = null;
        foreach (KeyValuePair<Character, State> p in states)
            if (p.Key == null) (gone ?? (gone = new List<Character>())).Add(p.Key);
        if (gone != null) foreach (Character c in gone) states.Remove(c);
    }

    private void OnDestroy() { ReleaseAll(); }
}
