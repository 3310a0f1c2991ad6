using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

// Caps the sun's shadow distance: fewer shadow casters drawn far away. The game's own value is
// saved before the first change and put back when switched off or destroyed.
public class ShadowBudget : MonoBehaviour
{
    public static ConfigEntry<bool> On = null!;
    public static ConfigEntry<float> Distance = null!;
    private bool applied;
    /// <summary>saved holds the game's own distance; set holds what this component last wrote.</summary>
    private float saved, set;
    private float next;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Shadows", "Cap shadow distance", false,
            "The sun casts shadows only up to the distance below (the game's own setting can reach much further).");
        Distance = c.Bind("Shadows", "Shadow distance cap", 80f,
            new ConfigDescription("Metres up to which the sun casts shadows.", new AcceptableValueRange<float>(30f, 200f)));
    }

    private void Update()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        if (!On.Value) { Restore(); return; }
        // A value that differs from ours is the game's own, whatever it changed to since.
        if (!applied || !Mathf.Approximately(QualitySettings.shadowDistance, set)) saved = QualitySettings.shadowDistance;
        applied = true;
        set = Mathf.Min(saved, Distance.Value);
        QualitySettings.shadowDistance = set;
    }

    private void Restore()
    {
        if (!applied) return;
        if (Mathf.Approximately(QualitySettings.shadowDistance, set)) QualitySettings.shadowDistance = saved;
        applied = false;
    }

    private void OnDestroy() => Restore();
}
