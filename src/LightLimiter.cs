/*
 * Once a second while switched on, writes the configured light and shadow limits into the game's
 * static LightLod limits and saves whatever values were there before. When switched off, or when
 * the component is destroyed, it puts the saved values back.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Lowers the game's limits on how many nearby lights shine and cast shadows, checked once a
/// second, and restores them when switched off.
/// </summary>
public class LightLimiter : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<int> MaxLights, MaxShadows;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Lights", "Limit lights", false, "Only the nearest lights light up and cast shadows (fires and torches keep their flame). Usually the biggest cost in a base full of torches.");
        MaxLights = c.Bind("Lights", "Max lights", 12, new ConfigDescription("How many of the nearest point lights shine.", new AcceptableValueRange<int>(1, 64)));
        MaxShadows = c.Bind("Lights", "Max light shadows", 2, new ConfigDescription("How many of the nearest point lights cast shadows.", new AcceptableValueRange<int>(0, 16)));
    }

    private bool applied;
    /// <summary>
    /// setLights and setShadows hold what this component last wrote, so it can tell its own values
    /// from ones something else has changed since.
    /// </summary>
    private int savedLights, savedShadows, setLights, setShadows;
    private float next;

    private void Update()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        if (!On.Value)
        {
            if (!applied) return;
            // Restores a limit only while it still holds the value written here; a limit changed
            // by other code in the meantime is left alone.
            if (LightLod.m_lightLimit == setLights) LightLod.m_lightLimit = savedLights;
            if (LightLod.m_shadowLimit == setShadows) LightLod.m_shadowLimit = savedShadows;
            applied = false;
            return;
        }
        // A limit that no longer matches the last written value was changed elsewhere, so that new
        // value becomes the one to restore later.
        if (!applied || LightLod.m_lightLimit != setLights) savedLights = LightLod.m_lightLimit;
        if (!applied || LightLod.m_shadowLimit != setShadows) savedShadows = LightLod.m_shadowLimit;
        applied = true;
        LightLod.m_lightLimit = setLights = MaxLights.Value;
        // Shadows never exceed lights: with 4 lights and 6 shadows configured, the shadow limit
        // becomes 4.
        LightLod.m_shadowLimit = setShadows = Mathf.Min(MaxShadows.Value, MaxLights.Value);
    }

    private void OnDestroy()
    {
        if (!applied) return;
        LightLod.m_lightLimit = savedLights;
        LightLod.m_shadowLimit = savedShadows;
    }
}
