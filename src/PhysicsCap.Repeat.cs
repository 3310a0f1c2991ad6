using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// After a frame that takes longer than Unity's physics step, several steps run in a row to
/// catch up, up to the Maximum Allowed Timestep (default a third of a second). This lowers
/// that cap while switched on and restores the earlier value when switched off.
/// </summary>
public class PhysicsCap : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Cap;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Physics", "Cap physics catch-up", false, "After a slow frame the game runs fewer catch-up physics steps at once, so one hitch doesn't snowball into several. Only matters below about 10 fps.");
        Cap = c.Bind("Physics", "Longest catch-up (seconds)", 0.1f, new ConfigDescription("Most game time one frame may catch up (Unity's default is 0.333 s).", new AcceptableValueRange<float>(0.05f, 0.333f)));
    }

    private float original = -1f;

    private void Update()
    {
        if (On.Value)
        {
            if (original < 0f) original = Time.maximumDeltaTime;
            if (!Mathf.Approximately(Time.maximumDeltaTime, Cap.Value)) Time.maximumDeltaTime = Cap.Value;
        }
        else if (original >= 0f)
        {
            Time.maximumDeltaTime = original;
            original = -1f;
        }
    }
}
