using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio;

/// <summary>
/// Groups Runeheim's pieces into areas and draws each area as a few big meshes.
///
/// It displays, and nothing else. What a piece is, and what it does when built,
/// damaged or burnt, stays exactly where it is.
///
///   https://docs.unity3d.com/ScriptReference/Mesh.CombineMeshes.html
///   https://docs.unity3d.com/ScriptReference/LODGroup.html
/// </summary>
public class Combiner : MonoBehaviour
{
    public static Combiner Instance;

    private class Chunk
    {
        public Vector2Int Key;
        public readonly HashSet<WearNTear> Pieces = new HashSet<WearNTear>();
        public readonly List<Renderer> Hidden = new List<Renderer>();
        public readonly List<Mesh> Meshes = new List<Mesh>();
        public readonly List<LODGroup> LodGroups = new List<LODGroup>();
        public GameObject Root;
        public bool Dirty = true;
        public bool Real;
        public float DirtyAt;
        public float RetryAt;
    }

    readonly Dictionary<Vector2Int, Chunk> chunks = new Dictionary<Vector2Int, Chunk>();
    readonly Dictionary<WearNTear, Vector2Int> where = new Dictionary<WearNTear, Vector2Int>();
    readonly Dictionary<WearNTear, int> looks = new Dictionary<WearNTear, int>();
    readonly Dictionary<WearNTear, string> skipWhy = new Dictionary<WearNTear, string>();

    static readonly HashSet<string> Cosmetic = new HashSet<string> { "BannerColorizer" };

    public static readonly Dictionary<string, int> Skipped = new Dictionary<string, int>();

    float scanAt, buildCheckAt, size;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        RestoreAll();
    }

    /// <summary>Restores everything the moment the switch is turned off.</summary>
    public void SetEnabled(bool on)
    {
        if (!on) RestoreAll();
    }

    void Update()
    {
        if (!Plugin.CombineMeshes.Value
            || Player.m_localPlayer == null
            || ZNetScene.instance == null)
        {
            if (chunks.Count > 0) RestoreAll();
            return;
        }

        if (!Mathf.Approximately(size, Plugin.ChunkSize.Value))
        {
            RestoreAll();
            size = Plugin.ChunkSize.Value;
        }

        if (Time.time >= scanAt) { scanAt = Time.time + 1f; Scan(); }

        // Which chunks are drawn as what changes when the player builds or picks
        // up, not ten times a second. One chunk is rebuilt a frame when one is due.
        if (Time.time >= buildCheckAt) { buildCheckAt = Time.time + 0.5f; BuildMode(); }
        RebuildOne();
    }

    Vector2Int  KeyOf(Vector3 p) =>
        new Vector2Int(Mathf.FloorToInt(p.x / size), Mathf.FloorToInt(p.z / size));

    // Worn and broken swap models as well as new, so a repaired piece doesn't
    // sit around as two meshes.
    static int Look(WearNTear w)
    {
        return (w.m_new != null && w.m_new.activeSelf ? 1 : 0)
             | (w.m_worn != null && w.m_worn.activeSelf ? 2 : 0)
             | (w.m_broken != null && w.m_broken.activeSelf ? 4 : 0);
    }

    void Dirty(Chunk c)
    {
        c.Dirty = true;
        c.DirtyAt = Time.time + 0.4f;
    }

    /// <summary>Assigns each new piece an area, and forgets ones that are gone.</summary>
    void Scan()
    {
        foreach (var w in WearNTear.GetAllInstances())
        {
            if (w == null) continue;

            if (where.TryGetValue(w, out Vector2Int key))
            {
                int now = Look(w);
                if (looks.TryGetValue(w, out int was) && was != now
                    && chunks.TryGetValue(key, out Chunk shown) && !shown.Real)
                {
                    looks[w] = now;
                    Dirty(shown);
                }
                continue;
            }

            key = KeyOf(w.transform.position);
            where[w] = key;
            looks[w] = Look(w);
            if (!chunks.TryGetValue(key, out Chunk c)) chunks[key] = c = new Chunk { Key = key };
            c.Pieces.Add(w);
            Dirty(c);
        }

        // Pieces that are removed are destroyed, so check what's still there.
        List<WearNTear> gone = null;
        foreach (var kv in where)
            if (kv.Key == null) (gone ??= new List<WearNTear>()).Add(kv.Key);
        if (gone != null)
            foreach (var w in gone)
            {
                Vector2Int key = where[w];
                where.Remove(w);
                looks.Remove(w);
                skipWhy.Remove(w);
                if (chunks.TryGetValue(key, out Chunk c))
                {
                    c.Pieces.Remove(w);
                    if (c.Pieces.Count == 0) { Restore(c); chunks.Remove(key); }
                    else Dirty(c);
                }
            }

        Areas = 0;
        foreach (var c in chunks.Values) if (c.Root != null) Areas++;
    }

    /// <summary>
    /// Around a player with a build tool in hand, areas are drawn piece by piece
    /// instead. It changes once each way, as the player walks into or out of reach.
    /// </summary>
    void BuildMode()
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        bool building = Plugin.ShowRealWhileBuilding.Value && weapon != null
            && weapon.m_shared.m_buildPieces != null;

        // Horizontal distance from the player to each area: another base would
        // otherwise be drawn piece by piece for as long as one was being built.
        Vector3 pos = p.transform.position;
        float reach = Plugin.BuildToolRadius.Value;
        foreach (var c in chunks.Values)
        {
            bool near = false;
            if (building)
            {
                Vector2 lo = new Vector2(c.Key.x * size, c.Key.y * size);
                float dx = Mathf.Max(lo.x - pos.x, 0, pos.x - (lo.x + size));
                float dz = Mathf.Max(lo.y - pos.z, 0, pos.z - (lo.y + size));
                near = dx * dx + dz * dz < reach * reach;
            }

            if (near && !c.Real) { c.Real = true; Restore(c); }
            else if (!near && c.Real) { c.Real = false; Dirty(c); }
        }
    }

    void RebuildOne()
    {
        Chunk pick = null;
        float nearest = float.MaxValue;
        Vector3 pos = Player.m_localPlayer.transform.position;
        foreach (var c in chunks.Values)
        {
            if (c.Dirty && !c.Real && Time.time >= c.DirtyAt && Time.time >= c.RetryAt)
            {
                float d = (new Vector3((c.Key.x + .5f) * size, pos.y, (c.Key.y + .5f) * size) - pos).sqrMagnitude;
                if (d < nearest) { nearest = d; pick = c; }
            }
        }
        if (pick != null) Build(pick);
    }

    /// <summary>Why a piece can't be combined, null if it can.</summary>
    string Why(WearNTear w)
    {
        if (skipWhy.TryGetValue(w, out string have)) return have;
        string why = null;

        ZNetView zn = w.GetComponent<ZNetView>();
        if (zn == null || !zn.IsValid()) why = "not networked";

        else if (Blocking(w) is Component block) why = "interactable: " + block.GetType().Name;

        // Moves: a ship, a cart.
        else if (w.GetComponentInParent<Rigidbody>() != null || w.GetComponentInChildren<Rigidbody>(true) != null)
            why = "moves (ship, cart)";
        else if (w.GetComponentInChildren<Light>(true) != null) why = "light";
        else if (w.GetComponentInChildren<Animator>(true) != null) why = "animated";
        else if (w.GetComponentInChildren<SkinnedMeshRenderer>(true) != null
                 || w.GetComponentInChildren<Cloth>(true) != null) why = "cloth / skinned";

        else if (DecorCull.Small(w)) why = "small piece (draw distance)";

        else
        {
            Heightmap.Biome b = Heightmap.FindBiome(w.transform.position);
            if (b == Heightmap.Biome.AshLands || b == Heightmap.Biome.DeepNorth) why = "Ashlands / Deep North";
        }

        skipWhy[w] = why;
        return why;
    }

    static Component Blocking(WearNTear w)
    {
        foreach (var i in w.GetComponentsInChildren<Interactable>(true))
        {
            if (i is Component c && !Cosmetic.Contains(c.GetType().Name)) return c;
        }
        return null;
    }

    /// <summary>
    /// Puts one renderer's meshes and materials into the area being combined.
    /// </summary>
    static bool Add(Dictionary<Group, List<CombineInstance>> groups,
                    MeshRenderer r, int level, Matrix4x4 toLocal, WearNTear w)
    {
        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) return false;
        if (w.m_wet != null && r.transform.IsChildOf(w.m_wet.transform)) return false;
        Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null || !mesh.isReadable || r.HasPropertyBlock()) return false;
        Material[] mats = r.sharedMaterials;
        if (mats.Length == 0) return false;
        foreach (var m in mats) if (m == null || m.renderQueue >= 2500) return false;

        // Transparent glass needs sorting against other things, so it isn't combined.
        Matrix4x4 local = toLocal * r.transform.localToWorldMatrix;
        for (int i = 0; i < mesh.subMeshCount && i < mats.Length; i++)
        {
            var g = new Group { Level = level, Mat = mats[i], Shadows = r.shadowCastingMode,
                                Receive = r.receiveShadows, Layer = r.gameObject.layer };
            if (!groups.TryGetValue(g, out List<CombineInstance> list)) groups[g] = list = new List<CombineInstance>();
            list.Add(new CombineInstance { mesh = mesh, subMeshIndex = i, transform = local });
        }
        return true;
    }

    void Build(Chunk c)
    {
        Restore(c);
        c.Dirty = false;
        if (c.Real) return;

        var groups = new Dictionary<Group, List<CombineInstance>>();
        var hide = new List<Renderer>();
        var fades = new List<LODGroup>();
        Vector3 origin = new Vector3(c.Key.x * size, 0, c.Key.y * size);
        Matrix4x4 toLocal = Matrix4x4.Translate(-origin);
        try
        {
            var perLevel = new List<List<float>>();
            var highest = new List<(WearNTear w, Renderer[] mr, int from)>();
            int use = 0;
            foreach (var w in c.Pieces)
            {
                if (w == null || Why(w) != null) continue;

                var lg = w.GetComponentInChildren<LODGroup>(true);
                var inLod = new HashSet<Renderer>();
                if (lg != null)
                {
                    bool whole = true;
                    LOD[] lods = lg.GetLODs();
                    float scale = Mathf.Max(.5f, lg.size * Mathf.Max(lg.transform.lossyScale.x, lg.transform.lossyScale.y, lg.transform.lossyScale.z));
                    for (int i = 0; i < lods.Length; i++)
                    {
                        if (lods[i].renderers == null) continue;
                        foreach (var r in lods[i].renderers)
                        {
                            if (r == null) continue;
                            inLod.Add(r);
                            if (r is MeshRenderer mr && Add(groups, mr, i, toLocal, w)) hide.Add(r);
                            else whole = false;
                        }
                        while (perLevel.Count <= i) perLevel.Add(new List<float>());
                        perLevel[i].Add(lods[i].screenRelativeTransitionHeight / scale);
                    }
                    use = Mathf.Max(use, lods.Length);
                    // A group with a renderer left out keeps choosing that renderer's level.
                    if (whole) fades.Add(lg);
                    if (lods.Length > 0) highest.Add((w, lods[lods.Length - 1].renderers, lods.Length));
                }
                // Parts the LODGroup doesn't control are drawn at the finest level.
                foreach (var r in w.GetComponentsInChildren<MeshRenderer>(false))
                    if (!inLod.Contains(r) && Add(groups, r, -1, toLocal, w)) hide.Add(r);
            }
            // A piece with fewer levels than the others draws its last level in the
            // levels it doesn't have.
            foreach (var (w, mrs, from) in highest)
                for (int i = from; i < use; i++)
                    if (mrs != null) foreach (var r in mrs) if (r is MeshRenderer mr) Add(groups, mr, i, toLocal, w);

            if (groups.Count == 0) return;

            c.Root = new GameObject($"RP_Area {c.Key.x},{c.Key.y}");
            c.Root.transform.position = origin;
            var levels = new Transform[use];
            for (int i = 0; i < use; i++)
            {
                var lt = new GameObject("LOD" + i).transform;
                lt.SetParent(c.Root.transform, false);
                levels[i] = lt;
            }
            foreach (var kv in groups)
            {
                var mesh = new Mesh { name = c.Root.name, indexFormat = IndexFormat.UInt32 };
                mesh.CombineMeshes(kv.Value.ToArray(), true, true);
                mesh.UploadMeshData(true);
                c.Meshes.Add(mesh);
                var go = new GameObject(kv.Key.Mat.name) { layer = kv.Key.Layer };
                go.transform.SetParent(kv.Key.Level >= 0 ? levels[kv.Key.Level] : c.Root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = kv.Key.Mat;
                mr.shadowCastingMode = kv.Key.Shadows;
                mr.receiveShadows = kv.Key.Receive;
            }
            if (use > 0)
            {
                var fade = c.Root.AddComponent<LODGroup>();
                var built = new LOD[use];
                for (int i = 0; i < use; i++)
                    built[i] = new LOD(0.5f / (i + 1), levels[i].GetComponentsInChildren<Renderer>());
                fade.SetLODs(built);
                fade.RecalculateBounds();

                // The average screen height each level was drawn at across these pieces,
                // scaled to the size of the whole area.
                float limit = 1;
                for (int i = 0; i < use; i++)
                {
                    float keep = i < perLevel.Count && perLevel[i].Count > 0
                        ? Average(perLevel[i]) * fade.size : limit * 0.5f;
                    keep = Mathf.Clamp(keep, 0.0005f, limit * 0.98f);
                    limit = keep;
                    built[i].screenRelativeTransitionHeight = keep;
                }
                fade.SetLODs(built);
            }

            // The originals are kept exactly as they are, so a piece taken into
            // hand, built on or half ruined is drawn as before.
            foreach (var lg in fades) if (lg != null) lg.enabled = false;
            c.LodGroups.AddRange(fades);
            foreach (var r in hide) r.enabled = false;
            c.Hidden.AddRange(hide);
            Rebuilds++;
        }
        catch (Exception e)
        {
            // Nothing on disk depends on this succeeding: what was left half made is taken
            // down, the pieces stay drawn as before, and the area isn't tried again for 30 s.
            Plugin.Log.LogWarning($"Combined area {c.Key}: {e.Message}; drawing it normally for 30 s");
            Restore(c);
            c.Dirty = true;
            c.RetryAt = Time.time + 30;
        }
        finally
        {
            Count();
        }
    }

    static float Average(List<float> l)
    {
        float sum = 0;
        foreach (float f in l) sum += f;
        return sum / l.Count;
    }

    static void Restore(Chunk c)
    {
        foreach (var r in c.Hidden)
            if (r != null) r.enabled = true;
        c.Hidden.Clear();
        foreach (var lg in c.LodGroups)
            if (lg != null) lg.enabled = true;
        c.LodGroups.Clear();
        foreach (var m in c.Meshes)
            if (m != null) UnityEngine.Object.Destroy(m);
        c.Meshes.Clear();
        if (c.Root != null) UnityEngine.Object.Destroy(c.Root);
        c.Root = null;
    }

    /// <summary>Puts every piece back the way the game drew it.</summary>
    public void RestoreAll()
    {
        foreach (var c in chunks.Values) Restore(c);
        chunks.Clear();
        where.Clear();
        looks.Clear();
        skipWhy.Clear();
        Count();
    }

    // For display and for an honest check that it is being used.
    public static int Areas, CombinedPieces, HiddenRenderers, Meshes, Unreadable, Rebuilds;

    void Count()
    {
        Areas = Meshes = HiddenRenderers = CombinedPieces = Unreadable = 0;
        Skipped.Clear();
        var kept = new HashSet<WearNTear>();
        foreach (var c in chunks.Values)
        {
            if (c.Root != null) Areas++;
            Meshes += c.Meshes.Count;
            HiddenRenderers += c.Hidden.Count;
            // Counted from the draws the piece still has, so pieces that are gone
            // aren't counted and nothing is counted twice.
            foreach (var r in c.Hidden)
                if (r != null)
                {
                    var w = r.GetComponentInParent<WearNTear>();
                    if (w != null) kept.Add(w);
                }
        }
        CombinedPieces = kept.Count;
        foreach (var kv in skipWhy)
            if (kv.Value != null && kv.Key != null) Skipped[kv.Value] = Skipped.TryGetValue(kv.Value, out int n) ? n + 1 : 1;
    }

    // What can be drawn together as one mesh.
    struct Group
    {
        public int Level;
        public Material Mat;
        public ShadowCastingMode Shadows;
        public bool Receive;
        public int Layer;
    }
}
