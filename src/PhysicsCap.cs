/*
 * While the toggle is on, Update pushes Cap into Unity's Time.maximumDeltaTime every frame; when
 * the toggle goes off, it restores the value found before the first change.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio
{
    // After a slow frame Unity runs several catch-up physics steps in a row, whose own cost
    // stretches the next frame, and so on. Below about 10 fps this turns one hitch into a
    // sustained slide. The cap shortens the longest catch-up: the game runs slower for a few
    // frames instead of locking up.
    public class PhysicsCap : MonoBehaviour
    {
        public static ConfigEntry<bool> On;
        public static ConfigEntry<float> Cap;
        /// <summary>
        /// -1 means no original value is saved yet.
        /// </summary>
        private float original = -1f;

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Physics", "Cap physics catch-up", false,
                "After a slow frame the game runs fewer catch-up physics steps at once, so one hitch doesn't snowball into several. Only matters below about 10 fps.");
            Cap = c.Bind("Physics", "Longest catch-up (seconds)", 0.1f,
                new ConfigDescription("Most game time one frame may catch up (Unity's default is 0.333 s).", new AcceptableValueRange<float>(0.05f, 0.333f)));
        }

        private void Update()
        {
            if (On.Value)
            {
                // Saved only once, so later frames don't record the capped value as the original.
                if (original < 0f) original = Time.maximumDeltaTime;
                // Comparing first avoids a write every frame, and a slider change to Cap still
                // takes effect on the next frame.
                if (!Mathf.Approximately(Time.maximumDeltaTime, Cap.Value)) Time.maximumDeltaTime = Cap.Value;
            }
            else if (original >= 0f)
            {
                Time.maximumDeltaTime = original;
                // Resetting the marker lets a later re-enable save whatever value is current then.
                original = -1f;
            }
        }
    }
}
