/*
 * Keeps a list of scene Cloth components, rebuilt every five seconds, and twice a second disables
 * those beyond the distance from the main camera, recording them in a paused set. Paused cloth is
 * re-enabled once it is five metres inside the distance, and turning the option off, having no
 * local player or disabling this component enables all paused cloth again. Cloth under an armor
 * stand, and cloth already disabled by something else, is not touched.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// Pauses the simulation of cloth too far away to see moving (banners, curtains, sails, capes).
/// When you come back it simulates again, so nothing stays frozen; vanilla never pauses them.
public class ClothCull : MonoBehaviour
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<float> Distance = null!;

    public static int Paused;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Cloth", "Pause distant cloth", false,
            "Banners, curtains, sails and capes too far away to see moving stop simulating until you come closer.");
        Distance = c.Bind("Cloth", "Distance", 60f,
            new ConfigDescription("Metres from the camera beyond which cloth pauses.",
                new AcceptableValueRange<float>(30f, 200f)));
    }

    private readonly List<Cloth> cloths = new();
    private readonly HashSet<Cloth> paused = new();
    /// <summary>
    /// Cloth found under an ArmorStand once and never checked again while it exists.
    /// </summary>
    private readonly HashSet<Cloth> skip = new();
    private float findAt, checkAt;

    private void Update()
    {
        if (!On.Value || Player.m_localPlayer == null)
        {
            if (paused.Count > 0) ResumeAll();
            return;
        }
        float now = Time.unscaledTime;
        if (now >= findAt)
        {
            findAt = now + 5;
            cloths.Clear();
            cloths.AddRange(Object.FindObjectsByType<Cloth>(FindObjectsSortMode.None));
            paused.RemoveWhere(x => x == null);
            skip.RemoveWhere(x => x == null);
            // Paused cloth stays in the list even if the fresh search did not return it, so it can
            // still be resumed.
            foreach (Cloth c in paused)
                if (!cloths.Contains(c))
                    cloths.Add(c);
        }
        if (now < checkAt)
            return;
        checkAt = now + 0.5f;
        Camera cam = Camera.main;
        if (cam == null)
            return;
        Vector3 cp = cam.transform.position;
        float maxDist = Distance.Value;
        float maxDist2 = maxDist * maxDist;
        // The five-metre gap stops flicker at the edge: with 60 m, cloth pauses beyond 60 and
        // resumes below 55, and between them keeps its current state.
        float minDist = maxDist - 5f;
        float minDist2 = minDist * minDist;
        foreach (Cloth c in cloths)
        {
            if (c == null || skip.Contains(c))
                continue;
            bool inNow = paused.Contains(c);
            // Cloth disabled by other code and not paused here is left as it is.
            if (!inNow && !c.enabled)
                continue;
            if (!inNow && c.GetComponentInParent<ArmorStand>() != null)
            {
                // Cloth on armor stands is left alone.
                skip.Add(c);
                continue;
            }
            float dist2 = (c.transform.position - cp).sqrMagnitude;
            if (!inNow && dist2 > maxDist2)
            {
                c.enabled = false;
                paused.Add(c);
            }
            else if (inNow && dist2 < minDist2)
            {
                c.enabled = true;
                paused.Remove(c);
            }
            else if (inNow && c.enabled)
            {
                // Something re-enabled it while paused.
                c.enabled = false;
            }
        }
        // Counts only cloth paused here, after destroyed entries were dropped at the last
        // five-second search.
        Paused = paused.Count;
    }

    private void ResumeAll()
    {
        foreach (Cloth c in paused)
            if (c != null) c.enabled = true;
        paused.Clear();
        Paused = 0;
    }

    private void OnDisable() { ResumeAll(); }
}
