// Stand-in for the game's networking and world loading (ZNet, ZNetPeer, ZDO, ZDOMan, ZoneSystem,
// ZNetScene, ZNetView). Not the game: no sockets; peers are records with a reference position. Each
// does the plain vanilla thing: zones load around the reference position, the scene creates and
// removes the objects of the loaded area, and each session takes ownership of what is near it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A 64-unit square grid of zones keyed by Vector2s ties these types together. ZDOMan files each
/// ZDO under the zone of its position when it is created. Each frame ZNetScene asks ZDOMan for the
/// objects within the synced near and far distances of the reference position, then instantiates or
/// destroys GameObjects to match. ZNetView links each instance to its ZDO through the static
/// m_initZDO, which is set only around Instantiate. ZDOMan exists only after ZNet's Awake creates
/// it, and on the server ZNet's Update drives ZDOMan's once-a-second ownership pass.
/// </summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"{x},{y}";
}

public struct SimulationDistance
{
    public int NearSimulationDistance, FarSimulationDistance;
    public bool IsClassic;
    public SimulationDistance(int near, int far, bool classic) { NearSimulationDistance = near; FarSimulationDistance = far; IsClassic = classic; }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public bool m_server, m_ready = true;
    public Vector3 GetRefPos() => m_refPos;
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true, m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public int m_nearDistance = 2, m_farDistance = 4;
    private Vector3 m_referencePosition;

    private void Awake() { instance = this; new ZDOMan(); }
    private void OnDestroy() { if (instance == this) { instance = null; ZDOMan.instance = null; } }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public void SetReferencePosition(Vector3 p) => m_referencePosition = p;
    /// <summary>A game with a local player centres on the player; a dedicated server on what was set.</summary>
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(m_nearDistance, m_farDistance, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => ZDOMan.instance?.Update(Time.deltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { }
}

public class ZDO
{
    private static long s_nextId;
    public readonly long m_id = ++s_nextId;
    public Vector3 m_position;
    public int m_prefab;
    public bool Persistent = true;
    private long m_owner;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
    public void Set(string key, int v) => m_ints[key] = v;
    public int GetInt(string key, int fallback = 0) => m_ints.TryGetValue(key, out var v) ? v : fallback;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = 1;
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private float m_releaseTimer;

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;
    public static void SetSessionID(long id) => s_sessionID = id;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_position = position, m_prefab = prefab };
        zdo.SetOwner(s_sessionID);
        var sector = zdo.GetSector();
        if (!m_objectsBySector.TryGetValue(sector, out var list)) m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsBySector.GetValueOrDefault(zdo.GetSector())?.Remove(zdo);

    /// <summary>Near: the objects in the sectors within the near distance; distant: those in the ring out
    /// to the far distance.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance sd, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int far = Math.Max(sd.NearSimulationDistance, sd.FarSimulationDistance);
        for (int y = sector.y - far; y <= sector.y + far; y++)
            for (int x = sector.x - far; x <= sector.x + far; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(x, y), out var list)) continue;
                bool near = Math.Abs(x - sector.x) <= sd.NearSimulationDistance && Math.Abs(y - sector.y) <= sd.NearSimulationDistance;
                if (near) sectorObjects.AddRange(list);
                else distantSectorObjects?.AddRange(list);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == s_sessionID) return ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
        var peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos());
    }

    /// <summary>Each session owns the persistent objects in its active area that nobody near holds, and
    /// lets go of its own that are outside.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var near = new List<ZDO>();
        FindSectorObjects(ZoneSystem.GetZone(refPosition), ZNet.instance.GetSyncedSimulationDistance(), near, null);
        foreach (var zdo in near)
        {
            if (!zdo.Persistent) continue;
            long owner = zdo.GetOwner();
            if (owner == uid) { if (!IsInPeerActiveArea(zdo.GetPosition(), uid)) zdo.SetOwner(0); }
            else if ((owner == 0 || !IsInPeerActiveArea(zdo.GetPosition(), owner)) && IsInPeerActiveArea(zdo.GetPosition(), uid))
                zdo.SetOwner(uid);
        }
    }

    /// <summary>The server runs the ownership pass for every peer and for itself once a second.</summary>
    public void Update(float dt)
    {
        if (!ZNet.instance.IsServer()) return;
        m_releaseTimer += dt;
        if (m_releaseTimer < 1f) return;
        m_releaseTimer = 0f;
        foreach (var p in ZNet.instance.GetPeers()) ReleaseNearbyZDOS(p.GetRefPos(), p.m_uid);
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    private readonly HashSet<Vector2s> m_zones = new HashSet<Vector2s>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt(p.x / ZoneSize), Mathf.FloorToInt(p.z / ZoneSize));
    public bool IsZoneLoaded(Vector2s zone) => m_zones.Contains(zone);
    public bool ZonesWithinRadius(Vector2s centre, Vector2s zone, int radius, bool square) =>
        square ? Math.Abs(zone.x - centre.x) <= radius && Math.Abs(zone.y - centre.y) <= radius
               : (zone.x - centre.x) * (zone.x - centre.x) + (zone.y - centre.y) * (zone.y - centre.y) <= radius * radius;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZNet.instance != null) CreateLocalZones(ZNet.instance.GetReferencePosition());
    }

    /// <summary>Loads one missing zone around the point; true when it loaded one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2s centre = GetZone(refPoint);
        int r = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        for (int y = centre.y - r; y <= centre.y + r; y++)
            for (int x = centre.x - r; x <= centre.x + r; x++)
                if (m_zones.Add(new Vector2s(x, y))) return true;
        return false;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static int Hash(string name)
    {
        unchecked { int h = 5381; foreach (char c in name) h = h * 33 ^ c; return h; }
    }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => Hash(p.name) == hash);
    public int NrOfInstances() => m_instances.Count;
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var v) && v != null ? v.gameObject : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        var zdo = view?.GetZDO();
        if (zdo != null) { m_instances.Remove(zdo); ZDOMan.instance?.DestroyZDO(zdo); }
        UnityEngine.Object.Destroy(go);
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(point, ZoneSystem.GetZone(refPoint));

    public static bool InActiveArea(Vector3 point, Vector2s zone)
    {
        int r = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        var z = ZoneSystem.GetZone(point);
        return Math.Abs(z.x - zone.x) <= r && Math.Abs(z.y - zone.y) <= r;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(point, ZNet.instance.GetReferencePosition());

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => CreateDestroyObjects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()), ZNet.instance.GetSyncedSimulationDistance(), near, distant);
        CreateObjects(near, distant);
        RemoveObjects(near, distant);
    }

    /// <summary>Creates, in one go, every wanted object that has no instance yet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (var zdo in currentNearObjects.Concat(currentDistantObjects))
            if (!m_instances.ContainsKey(zdo)) CreateObject(zdo);
    }

    /// <summary>Destroys the instances whose objects are no longer wanted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects.Concat(currentDistantObjects));
        foreach (var kv in m_instances.ToList())
            if (!keep.Contains(kv.Key))
            {
                m_instances.Remove(kv.Key);
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        ZNetView.m_initZDO = null;
        return go;
    }
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_persistent = true;
    private ZDO m_zdo;

    /// <summary>Takes the object made for it, or makes a new one for an object placed in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_zdo = m_initZDO;
        if (m_zdo == null && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.Hash(name));
            m_zdo.Persistent = m_persistent;
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}
