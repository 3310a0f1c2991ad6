/*
 * Once a second, writes the configured distance into the sun's per-layer shadow cull distances for
 * the piece and piece_nonsolid layers and remembers that light in applied. When the sun is
 * replaced, the switch goes off or the component is destroyed, those two entries go back to 0 on
 * the light last written.
 */
using UnityEngine;

namespace BrileRio
{
    /// <summary>Sets the sun's per-layer shadow cull distance for building pieces, checked once a
    /// second, and resets it when switched off or when the sun light changes.</summary>
    public class ShadowCull : MonoBehaviour
    {
        private float next;
        /// <summary>
        /// The light last written, or null; only its entries are cleared later.
        /// </summary>
        private Light applied;
        /// <summary>
        /// Resolved once and shared; a missing layer name yields a negative index, which is
        /// skipped.
        /// </summary>
        private static int[] layers;
        private void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            var dir = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (applied != null && applied != dir) Clear(applied);
            if (dir == null) { applied = null; return; }
            if (!Plugin.ShadowCullOn.Value)
            {
                if (applied != null) Clear(applied);
                applied = null;
                return;
            }
            if (layers == null)
                layers = new[] { LayerMask.NameToLayer("piece"), LayerMask.NameToLayer("piece_nonsolid") };
            var arr = dir.layerShadowCullDistances;
            // The property must hold 32 entries, one per layer; otherwise a fresh array of zeros
            // is used.
            if (arr == null || arr.Length != 32) arr = new float[32];
            bool dirty = false;
            foreach (int l in layers)
            {
                // Unchanged entries are skipped, so the light is written only on a change or a new
                // light.
                if (l < 0 || Mathf.Approximately(arr[l], Plugin.ShadowDistance.Value)) continue;
                arr[l] = Plugin.ShadowDistance.Value;
                dirty = true;
            }
            if (dirty || applied != dir)
            {
                dir.layerShadowCullDistances = arr;
                applied = dir;
            }
        }

        private static void Clear(Light l)
        {
            // layers is null when nothing was ever written, so there is nothing to clear.
            if (l == null || layers == null) return;
            var arr = l.layerShadowCullDistances;
            if (arr == null || arr.Length != 32) return;
            foreach (int lay in layers) { if (lay >= 0) arr[lay] = 0f; }
            l.layerShadowCullDistances = arr;
        }

        private void OnDestroy()
        {
            if (applied != null) Clear(applied);
        }
    }
}
