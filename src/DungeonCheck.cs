using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// The dungeon generator tests each candidate room against every room already placed. With this on,
// the placed rooms are kept in a grid, and a candidate is tested only against the rooms in the cells
// it covers: the same rooms overlap, so the same dungeon comes out, for far fewer tests.
public static class DungeonCheck
{
    public static ConfigEntry<bool> On = null!;
    private const float Cell = 16f;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("World", "Faster dungeon generation", false,
            "Dungeons and other generated interiors are laid out with less work when an area loads. The result is the same.");
    }

    private class Grid
    {
        public int Count;
        public readonly Dictionary<Vector2Int, List<Bounds>> Cells = new();
    }

    private static readonly ConditionalWeakTable<DungeonGenerator, Grid> grids = new();

    private static IEnumerable<Vector2Int> CellsOf(Bounds b)
    {
        for (int x = Mathf.FloorToInt(b.min.x / Cell); x <= Mathf.FloorToInt(b.max.x / Cell); x++)
            for (int z = Mathf.FloorToInt(b.min.z / Cell); z <= Mathf.FloorToInt(b.max.z / Cell); z++)
                yield return new Vector2Int(x, z);
    }

    [HarmonyPatch(typeof(DungeonGenerator), "TestCollision")]
    private static class Collision
    {
        private static bool Prefix(DungeonGenerator __instance, Bounds room, ref bool __result)
        {
            if (!On.Value) return true;
            var rooms = __instance.m_placedRooms;
            var g = grids.GetOrCreateValue(__instance);
            // A new generation starts over with fewer rooms; rooms placed since the last test are added.
            if (g.Count > rooms.Count) { g.Cells.Clear(); g.Count = 0; }
            for (; g.Count < rooms.Count; g.Count++)
                foreach (var k in CellsOf(rooms[g.Count]))
                {
                    if (!g.Cells.TryGetValue(k, out var list)) g.Cells[k] = list = new List<Bounds>();
                    list.Add(rooms[g.Count]);
                }
            __result = false;
            var tested = new HashSet<Bounds>();
            foreach (var k in CellsOf(room))
                if (g.Cells.TryGetValue(k, out var list))
                    foreach (var b in list)
                        if (tested.Add(b) && DungeonGenerator.Overlaps(room, b)) { __result = true; return false; }
            return false;
        }
    }
}
