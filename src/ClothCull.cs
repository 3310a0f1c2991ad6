/*
 * Pauses Cloth components farther than Distance from the camera by disabling them, and re-enables
 * them once the camera is 5 m closer than that. The cloth list is rebuilt from the scene every 5
 * s, and distances are checked every 0.5 s. paused holds only the cloths this code disabled, so
 * turning the feature off or disabling this component re-enables just those.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

public class ClothCull : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;
    public static int Paused;

    private readonly List<Cloth> cloths = new List<Cloth>();
    private readonly HashSet<Cloth> paused = new HashSet<Cloth>();
    /// <summary>
    /// Holds cloths under an ArmorStand, which are excluded for good once found.
    /// </summary>
    private readonly HashSet<Cloth> skip = new HashSet<Cloth>();
    private float findAt, checkAt;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Cloth", "Pause distant cloth", false,
            "Banners, curtains, sails and capes too far away to see moving stop simulating until you come closer.");
        Distance = c.Bind("Cloth", "Distance", 60f, new ConfigDescription("Metres from the camera beyond which cloth pauses.", new AcceptableValueRange<float>(30f, 200f)));
    }

    private void Update()
    {
        if (!On.Value || Player.m_localPlayer == null) { if (paused.Count > 0) ResumeAll(); return; }     // off again: leave nothing disabled behind
        float now = Time.unscaledTime;
        if (now >= findAt)
        {
            findAt = now + 5f;
            cloths.Clear();
            cloths.AddRange(FindObjectsByType<Cloth>(FindObjectsSortMode.None));
            paused.RemoveWhere(x => x == null);
            skip.RemoveWhere(x => x == null);
            // Paused cloths stay in the checked list so they can still be woken.
            foreach (Cloth c in paused) if (!cloths.Contains(c)) cloths.Add(c);   // still paused but not about to be 'seen' again
        }
        if (now < checkAt) return;
        checkAt = now + 0.5f;

        Camera cam = Camera.main;
        if (cam == null) return;
        Vector3 at = cam.transform.position;
        // With Distance 60, cloth pauses beyond 60 m and wakes inside 55 m. Between the two it
        // stays as it is, so it does not flicker at the edge.
        float far = Distance.Value, waking = far - 5f, farSq = far * far, wakeSq = waking * waking;

        foreach (Cloth c in cloths)
        {
            if (c == null || skip.Contains(c)) continue;
            bool held = paused.Contains(c);
            if (!held && !c.enabled) continue;        // switched off on its own: not ours to touch
            if (!held && c.GetComponentInParent<ArmorStand>() != null) { skip.Add(c); continue; }   // worn: the game drives these
            float d = (c.transform.position - at).sqrMagnitude;
            if (!held && d > farSq) { c.enabled = false; paused.Add(c); }
            else if (held && d < wakeSq) { c.enabled = true; paused.Remove(c); }
            else if (held && c.enabled) c.enabled = false;                     // the game switched it back on (it does this)
        }
        Paused = paused.Count;
    }

    private void ResumeAll()
    {
        foreach (Cloth c in paused) if (c != null) c.enabled = true;
        paused.Clear();
        Paused = 0;
    }

    private void OnDisable() { ResumeAll(); }
}
