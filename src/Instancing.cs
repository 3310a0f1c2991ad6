/*
 * Turns on GPU instancing for the materials of newly created world objects, and turns it back off
 * when the setting is cleared. A Harmony postfix on the scene's object creation looks at each new
 * object's mesh renderers. Each material passes through the seen set once, and those it switches
 * are kept in changed. The setting's change handler calls Undo, which switches off only the
 * recorded materials and empties both sets, so a later re-enable looks at every material again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
// ReSharper disable InconsistentNaming

namespace BrileRio;

// Switches GPU instancing on for the materials of repeated world objects as they are created, and
// off again when the setting is turned off.
public static class Instancing
{
    public static ConfigEntry<bool> On = null!;

    /// <summary>
    /// Number of materials currently switched on by this code, not counting ones that already had
    /// instancing.
    /// </summary>
    public static int Count => changed.Count;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Rendering", "GPU instancing for world objects", false,
            "Rocks, trees, ore and other repeated world objects may be drawn many at a time on the " +
            "graphics card (fewer draw calls). Building pieces are left to combined meshes.");
        On.SettingChanged += (_, _) => { if (!On.Value) Undo(); };
    }

    private static void Undo()
    {
        foreach (var m in changed)
            if (m != null) m.enableInstancing = false;
        changed.Clear();
        seen.Clear();
    }

    /// <summary>
    /// Holds only materials switched here; ones the game had already set to instancing are marked
    /// seen but never added, so Undo leaves them as they were.
    /// </summary>
    private static readonly HashSet<Material> changed = new();
    private static readonly HashSet<Material> seen = new(); // every material already considered

    // Some effect shaders must keep instancing off, or they look or render wrong.
    private static readonly string[] SkipShaders =
        { "terrain", "water", "particle", "sky", "ui", "lava", "heightmap", "fog", "cloth", "sprite", "text" };

    // Each object as it is made; its materials are switched to instancing once, for world objects
    // only, not pieces, creatures, ships, carts or items.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
    private static class OnCreate
    {
        private static void Postfix(GameObject __result)
        {
            try
            {
                // Nothing is changed when the setting is off, when no object was returned, or when
                // there is no graphics device.
                if (!On.Value || __result == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                    return;
                if (__result.GetComponent<Piece>() || __result.GetComponent<Character>() ||
                    __result.GetComponent<Ship>() || __result.GetComponent<Vagon>() || __result.GetComponent<ItemDrop>())
                    return;
                foreach (var mr in __result.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (var m in mr.sharedMaterials) // materials only, never the shared meshes
                    {
                        // seen.Add returns false for a material handled before, so each material
                        // is looked at once at most until Undo clears the set.
                        if (m == null || !seen.Add(m) || m.enableInstancing || m.shader == null)
                            continue;
                        var name = m.shader.name.ToLowerInvariant(); // always lower case, any shader
                        bool skip = false;
                        // A shader is skipped when any listed word appears anywhere in its
                        // lower-cased name, as a substring.
                        foreach (var s in SkipShaders)
                            if (name.Contains(s)) { skip = true; break; }
                        if (!skip)
                        {
                            m.enableInstancing = true;
                            changed.Add(m); // one material can cover every instance of an object
                        }
                    }
                }
            }
            catch { }
        }
    }
}
