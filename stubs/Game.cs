// Stand-in for the game Runeheim's own classes that the plug-in names: characters, AI, pieces and
// their wear updater, ships, drops, crops and machines, fire and smoke, effects, clutter, lights,
// dungeons. Not the game: each does only the plain vanilla thing the plug-in's comments describe,
// so that its patches and components change something that can be seen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable { }
public interface IUpdateAI { void UpdateAI(float dt); }

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public bool m_boss;
    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsBoss() => m_boss;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_characters.Add(this);
    private void OnDestroy() => s_characters.Remove(this);
}

public class Humanoid : Character { }

public class PieceTable { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public ItemDrop.ItemData m_rightItem;
    public string m_lastMessage;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public void Message(MessageHud.MessageType type, string text) => m_lastMessage = text;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
}

public class BaseAI : MonoBehaviour, IUpdateAI
{
    public static readonly List<IUpdateAI> Instances = new List<IUpdateAI>();
    private Character m_character;
    private float m_lastFindPathTime;
    private Vector3 m_lastFindPathTarget;
    private bool m_lastFindPathResult;
    public bool m_alerted;
    /// <summary>Where the creature wants to go; it works out a path there each think.</summary>
    public bool m_hasGoal;
    public Vector3 m_goal;
    public int m_thinks, m_pathSearches;
    public float m_thoughtTime;

    private void Awake() { m_character = GetComponent<Character>(); Instances.Add(this); }
    private void OnDestroy() => Instances.Remove(this);
    public bool IsAlerted() => m_alerted;

    public void UpdateAI(float dt)
    {
        m_thinks++;
        m_thoughtTime += dt;
        if (m_hasGoal) FindPath(m_goal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindPath(Vector3 target)
    {
        m_pathSearches++;
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = target;
        m_lastFindPathResult = (target - transform.position).magnitude < 200f;
        return m_lastFindPathResult;
    }
}

public static class MonoUpdatersExtra
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAI(List<IUpdateAI> container, List<IUpdateAI> source, float deltaTime)
    {
        container.AddRange(source);
        foreach (var u in container) u.UpdateAI(deltaTime);
        container.Clear();
    }
}

/// <summary>The game's central updater: AI ticks and the fixed updates of ships and floating things.</summary>
public class MonoUpdaters : MonoBehaviour
{
    private readonly List<IUpdateAI> m_container = new List<IUpdateAI>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        MonoUpdatersExtra.UpdateAI(m_container, BaseAI.Instances, dt);
        foreach (var s in FindObjectsByType<Ship>(FindObjectsSortMode.None)) s.CustomFixedUpdate(dt);
        foreach (var f in FindObjectsByType<Floating>(FindObjectsSortMode.None)) f.CustomFixedUpdate(dt);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }
}

public class Ship : MonoBehaviour
{
    private Rigidbody m_body;
    private ZNetView m_nview;
    private List<Player> m_players = new List<Player>();
    public int m_fixedUpdates;
    private void Awake() { m_body = GetComponent<Rigidbody>(); m_nview = GetComponent<ZNetView>(); }
    /// <summary>Floats the hull on the waves: the body is moved, so it is awake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { m_fixedUpdates++; m_body?.WakeUp(); }
}

public class Floating : MonoBehaviour
{
    private Rigidbody m_body;
    public int m_fixedUpdates;
    private void Awake() => m_body = GetComponent<Rigidbody>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime) { m_fixedUpdates++; m_body?.WakeUp(); }
}

public class ItemDrop : MonoBehaviour
{
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public bool m_autoStack = true;
        public PieceTable m_buildPieces;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_piece;
    private ZNetView m_nview;
    private float m_slowAt;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var shared = m_itemData.m_shared;
        m_itemData = new ItemData { m_shared = shared, m_stack = m_itemData.m_stack, m_quality = m_itemData.m_quality };
        if (m_nview != null && m_nview.IsValid()) m_itemData.m_stack = m_nview.GetZDO().GetInt("stack", m_itemData.m_stack);
    }

    public bool IsPiece() => m_piece;
    private void Save() => m_nview.GetZDO().Set("stack", m_itemData.m_stack);

    private void Update()
    {
        if (Time.time < m_slowAt) return;
        m_slowAt = Time.time + 1f;
        SlowUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate() { }
}

public class Piece : MonoBehaviour
{
    public EffectList m_placeEffect = new EffectList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    public GameObject m_new, m_worn, m_broken, m_wet;
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(), m_switchEffect = new EffectList();
    /// <summary>How often this piece's structure and its roof-cover wear were checked.</summary>
    public int m_supportChecks, m_wearChecks;

    public static List<WearNTear> GetAllInstances() => s_allInstances;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => s_allInstances.Add(this);
    private void OnDestroy() => s_allInstances.Remove(this);
    /// <summary>The structural check: is the piece still held up.</summary>
    public void UpdateSupport() => m_supportChecks++;
    /// <summary>The roof-cover and Ashlands wear check.</summary>
    public void UpdateWear() => m_wearChecks++;
}

/// <summary>Vanilla: up to 100 structural checks a frame, and the wear check on every piece in one
/// frame once a second.</summary>
public class WearNTearUpdater : MonoBehaviour
{
    public const int SupportPerFrame = 100;
    public int m_index;
    public float m_wearTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var all = WearNTear.GetAllInstances();
        for (int i = 0; i < SupportPerFrame && i < all.Count; i++)
        {
            if (m_index >= all.Count) m_index = 0;
            all[m_index++].UpdateSupport();
        }
        m_wearTimer += Time.deltaTime;
        if (m_wearTimer < 1f) return;
        m_wearTimer = 0f;
        foreach (var w in all) w.UpdateWear();
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    /// <summary>The far south is the Ashlands, the far north the Deep North, the rest meadows.</summary>
    public static Biome FindBiome(Vector3 p) => p.z < -8000f ? Biome.AshLands : p.z > 8000f ? Biome.DeepNorth : Biome.Meadows;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate() { }
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
            if (e.m_enabled && e.m_prefab != null)
            {
                var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
                if (baseParent != null) go.transform.SetParent(baseParent);
                made.Add(go);
            }
        return made.ToArray();
    }
}

public class ZSFX : MonoBehaviour { }
public class TreeBase : MonoBehaviour { public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(); [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { } }
public class TreeLog : MonoBehaviour { public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(); [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { } }
public class MineRock : MonoBehaviour { public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(); [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { } }
public class MineRock5 : MonoBehaviour { public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(); [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { } }
public class Destructible : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList(), m_hitEffect = new EffectList(), m_hitEffectBig = new EffectList(), m_hitEffectBuildup = new EffectList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class Smoke : MonoBehaviour
{
    private static readonly List<Smoke> s_smoke = new List<Smoke>();
    public const int MaxSmoke = 100;
    public float m_ttl = 10f, m_fadeTime = 3f;
    private float m_time, m_fadeAt = -1f;
    public bool IsFading => m_fadeAt >= 0f;

    private void Awake()
    {
        s_smoke.Add(this);
        if (s_smoke.Count > MaxSmoke) FadeMostDistant();
    }

    private void OnDestroy() => s_smoke.Remove(this);
    public static int GetTotalSmoke() => s_smoke.Count;

    /// <summary>The puff farthest from the camera leaves the count and fades out.</summary>
    public static void FadeMostDistant()
    {
        var cam = Utils.GetMainCamera();
        Vector3 at = cam != null ? cam.transform.position : Vector3.zero;
        var far = s_smoke.OrderByDescending(s => (s.transform.position - at).sqrMagnitude).FirstOrDefault();
        if (far == null) return;
        s_smoke.Remove(far);
        far.m_fadeAt = far.m_time;
    }

    private void Update()
    {
        m_time += Time.deltaTime;
        if (!IsFading && m_time > m_ttl) { s_smoke.Remove(this); m_fadeAt = m_time; }
        if (IsFading && m_time - m_fadeAt > m_fadeTime) Destroy(gameObject);
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    private float m_next;

    private void Update()
    {
        if (Time.time < m_next) return;
        m_next = Time.time + m_interval;
        Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (m_smokePrefab != null) Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}

public class Fireplace : MonoBehaviour
{
    public int m_envChecks;
    private float m_next;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
    private void Update()
    {
        if (Time.time < m_next) return;
        m_next = Time.time + 1f;
        CheckEnv();
    }
    /// <summary>Checks roof cover and rain around the fire.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckEnv() => m_envChecks++;
}

public class Smelter : MonoBehaviour
{
    public int m_updates;
    /// <summary>Processing time worked out so far, from the time between turns.</summary>
    public float m_processed;
    private float m_last = -1f, m_next;
    private void Update()
    {
        if (Time.time < m_next) return;
        m_next = Time.time + 1f;
        UpdateSmelter();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        m_updates++;
        if (m_last >= 0f) m_processed += Time.time - m_last;
        m_last = Time.time;
    }
}

public class Plant : MonoBehaviour
{
    private float m_updateTime;
    private float m_lastGrow = -1f;
    public int m_growUpdates;
    /// <summary>Growth time worked out so far, from the time between updates.</summary>
    public float m_grown;
    private float m_next;
    private void Update()
    {
        if (Time.time < m_next) return;
        m_next = Time.time + 1f;
        SUpdate();
    }
    /// <summary>Grows every 10 s by the time since the last growth.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SUpdate()
    {
        if (Time.time < m_updateTime) return;
        m_updateTime = Time.time + 10f;
        m_growUpdates++;
        if (m_lastGrow >= 0f) m_grown += Time.time - m_lastGrow;
        m_lastGrow = Time.time;
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_amountScale = 1f, m_distance = 40f;
    public int m_rebuilds;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>Drops the grass patches so they are rebuilt with the current amount and distance.</summary>
    public void ClearAll() => m_rebuilds++;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }
}

public class LightLod : MonoBehaviour
{
    public static int m_lightLimit = -1, m_shadowLimit = -1;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class Pathfinding : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }
public class Minimap : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }
public class GameCamera : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void LateUpdate() { } }
public class Hud : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { } }

public static class UpscaledFrameBuffer
{
    public static uint m_targetResolutionVertical = 1080;
}

public class Container : MonoBehaviour, Interactable { }
public class PrivateArea : MonoBehaviour, Interactable { }
public class ItemStand : MonoBehaviour, Interactable { }
public class ArmorStand : MonoBehaviour, Interactable { }
public class Sadle : MonoBehaviour, Interactable { }
public class Fermenter : MonoBehaviour, Interactable { }
public class CookingStation : MonoBehaviour, Interactable { }
public class Beehive : MonoBehaviour, Interactable { }
public class SapCollector : MonoBehaviour, Interactable { }
public class TerrainComp : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class Fish : MonoBehaviour { }

/// <summary>Places rooms one by one beside the rooms already placed, each candidate tested against
/// every placed room; the same seed gives the same dungeon.</summary>
public class DungeonGenerator : MonoBehaviour
{
    public int m_seed = 1, m_maxRooms = 60, m_attempts = 400;
    public readonly List<Bounds> m_placedRooms = new List<Bounds>();
    /// <summary>Room-against-room overlap tests made, the work of generating.</summary>
    public static int s_overlapTests;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate()
    {
        m_placedRooms.Clear();
        var rnd = new System.Random(m_seed);
        m_placedRooms.Add(new Bounds(transform.position, new Vector3(12, 6, 12)));
        for (int i = 0; i < m_attempts && m_placedRooms.Count < m_maxRooms; i++)
        {
            Bounds from = m_placedRooms[rnd.Next(m_placedRooms.Count)];
            var size = new Vector3(4 + rnd.Next(4) * 4, 6, 4 + rnd.Next(4) * 4);
            int side = rnd.Next(4);
            float dx = side == 0 ? 1 : side == 1 ? -1 : 0, dz = side == 2 ? 1 : side == 3 ? -1 : 0;
            var c = from.center + new Vector3(dx * (from.size.x + size.x) / 2, 0, dz * (from.size.z + size.z) / 2);
            var room = new Bounds(c, size);
            if (!TestCollision(room)) m_placedRooms.Add(room);
        }
    }

    /// <summary>Does the candidate overlap a placed room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestCollision(Bounds room)
    {
        foreach (var b in m_placedRooms) if (Overlaps(room, b)) return true;
        return false;
    }

    /// <summary>Boxes that only touch don't overlap.</summary>
    public static bool Overlaps(Bounds a, Bounds b)
    {
        s_overlapTests++;
        const float e = 0.01f;
        return a.min.x < b.max.x - e && b.min.x < a.max.x - e && a.min.y < b.max.y - e && b.min.y < a.max.y - e
            && a.min.z < b.max.z - e && b.min.z < a.max.z - e;
    }
}
