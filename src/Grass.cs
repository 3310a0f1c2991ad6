using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

// Grass, stones and flowers. The game's clutter amount is scaled by the density
// below and its draw distance replaced; fewer blades and a shorter reach save
// GPU time. The game's own values are remembered and put back when the
// override is switched off. Checked twice a second.
public class Grass : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<int> Density;	// percent of the game's value
    public static ConfigEntry<float> GrassDistance;	// vanilla: about 40

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Grass", "Override grass", false, "Use the grass density and distance below.");
        Density = c.Bind("Grass", "Grass density (%)", 60, new ConfigDescription("Amount of grass and ground clutter.", new AcceptableValueRange<int>(10, 150)));
        GrassDistance = c.Bind("Grass", "Grass distance", 30f, new ConfigDescription("Metres to which grass is drawn (vanilla about 40).", new AcceptableValueRange<float>(10f, 80f)));
    }

    // The game's values are remembered until the clutter system is gone.
    private ClutterSystem applied;
    private float savedAmount, savedDistance;
    private float next;

    private void Update()
    {
        if (Time.unscaledTime < next)
        {
            return;
        }
        next = Time.unscaledTime + 0.5f;
        var cs = ClutterSystem.instance;
        if (applied != null && applied != cs)
        {
            applied = null;		// a new scene creates its own clutter
        }
        if (cs == null)
        {
            return;
        }
        if (!On.Value)
        {
            if (applied == null)
            {
                return;
            }
            Set(cs, savedAmount, savedDistance);
            applied = null;
            return;
        }
        if (applied == null)
        {
            savedAmount = cs.m_amountScale;
            savedDistance = cs.m_distance;
            applied = cs;
        }
        Set(cs, savedAmount * Density.Value / 100f, GrassDistance.Value);
    }

    private static void Set(ClutterSystem cs, float amount, float distance)
    {
        if (Mathf.Approximately(cs.m_amountScale, amount) && Mathf.Approximately(cs.m_distance, distance))
        {
            return;
        }
        cs.m_amountScale = amount;
        cs.m_distance = distance;
        cs.ClearAll();
    }
}
