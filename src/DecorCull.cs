using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Stops drawing small pieces beyond a distance they're too small to be seen at.
///
/// Off by default.
/// </summary>
public class DecorCull : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> SmallSize, Distance;

    public static int HiddenCount;

    // What is known about each piece, so switching it off puts back what was hidden.
    class Info
    {
        public float Size;
        public bool Hidden;
        public int Children;
    }
    static readonly Dictionary<WearNTear, Info> infos = new Dictionary<WearNTear, Info>();

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Piece draw distance", "Hide distant small pieces", false,
            "Small pieces (rugs, shelves and the items on them, banners, small decor) stop drawing beyond the distance below.");
        SmallSize = c.Bind("Piece draw distance", "Small piece size", 1.5f,
            new ConfigDescription("Pieces no bigger than this (metres, longest side) count as small.",
                new AcceptableValueRange<float>(0.25f, 4)));
        Distance = c.Bind("Piece draw distance", "Distance", 50f,
            new ConfigDescription("Metres from the camera beyond which small pieces are hidden.",
                new AcceptableValueRange<float>(15, 200)));

        // Which pieces count as small changes what Combiner may combine, so it starts over.
        On.SettingChanged += (s, e) => Combiner.Instance?.RestoreAll();
        SmallSize.SettingChanged += (s, e) => { if (On.Value) Combiner.Instance?.RestoreAll(); };
    }

    /// <summary>Whether this piece counts as small, so Combiner leaves it to the draw distance.</summary>
    public static bool Small(WearNTear w)
    {
        return On.Value && Get(w)?.Size is var s and > 0 && s <= SmallSize.Value;
    }

    static Info Get(WearNTear w)
    {
        if (infos.TryGetValue(w, out Info had)) return had;
        var i = new Info { Size = -1 };
        // Light can be on while hidden, and a lantern's mesh is small. Anything that
        // moves is never hidden. Only the mesh bounds - a projection with its parent
        // scaled down would read small while drawing colour far past it. Inactive state meshes
        // (worn, broken) report empty bounds at the world origin, so only active ones count.
        if (w.GetComponentInChildren<Light>(true) == null
            && w.GetComponentInParent<Rigidbody>() == null)
        {
            Bounds b = default;
            bool any = false;
            foreach (var r in w.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (any) b.Encapsulate(r.bounds);
                else { b = r.bounds; any = true; }
            }
            if (any)
            {
                Vector3 s = b.size;
                i.Size = Mathf.Max(s.x, s.y, s.z);
            }
        }
        infos[w] = i;
        return i;
    }

    void Update()
    {
        Camera cam = Utils.GetMainCamera();
        if (!On.Value || cam == null || Player.m_localPlayer == null)
        {
            if (HiddenCount > 0) ShowAll();
            return;
        }
        var all = WearNTear.GetAllInstances();
        int n = all.Count;
        if (n == 0) return;
        Vector3 camPos = cam.transform.position;
        float far = Distance.Value * Distance.Value;
        float small = SmallSize.Value;

        // Enough pieces a second to meet a change of distance within a fixed time
        // however many there are, instead of the same fixed count as a world grows.
        int checks = Mathf.Min(n, Mathf.Max(50, Mathf.CeilToInt(n * Time.unscaledDeltaTime)));
        for (int i = 0; i < checks; i++)
        {
            if (cursor >= all.Count) cursor = 0;
            var w = all[cursor++];
            if (w == null) continue;

            Info have = Get(w);
            bool hide = have.Size > 0 && have.Size <= small
                        && (w.transform.position - camPos).sqrMagnitude > far;
            if (hide != have.Hidden || (hide && w.transform.childCount != have.Children))
            {
                Set(w, hide);
                if (hide != have.Hidden) HiddenCount += hide ? 1 : -1;
                have.Hidden = hide;
                have.Children = w.transform.childCount;
            }
        }

        if (Time.unscaledTime > cleanAt) { cleanAt = Time.unscaledTime + 10; Clean(); }
    }

    int cursor;
    float cleanAt;

    // Hides everything a piece draws: its meshes and its particles. A mesh
    // combined away by Combiner is already off and stays off.
    static void Set(WearNTear w, bool hide)
    {
        foreach (var r in w.GetComponentsInChildren<Renderer>(true))
        {
            r.forceRenderingOff = hide;
        }
    }

    static void ShowAll()
    {
        foreach (var kv in infos)
        {
            if (!kv.Value.Hidden) continue;
            if (kv.Key != null) Set(kv.Key, false);
            kv.Value.Hidden = false;
        }
        HiddenCount = 0;
    }

    static void Clean()
    {
        List<WearNTear> gone = null;
        foreach (var kv in infos) if (kv.Key == null) (gone ??= new List<WearNTear>()).Add(kv.Key);
        if (gone == null) return;
        foreach (var w in gone)
        {
            if (infos[w].Hidden) HiddenCount--;
            infos.Remove(w);
        }
    }

    void OnDestroy() => ShowAll();
}
