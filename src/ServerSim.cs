/*
 * Each frame Update rebuilds the list of ready peers and the zones under their reference
 * positions, and every Harmony hook below reads that shared state. The server's reference position
 * follows the first peer, so vanilla loads around that player, while the hooks widen zone
 * creation, object creation and removal, and active-area tests to the other peers' zones. The
 * ownership hook replaces the server's own release pass and takes or releases objects by a
 * per-prefab category. When no peer is left or the switch goes off, the held objects are released
 * once and the reference position returns to the origin.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    /// <summary>DEDICATED SERVER ONLY: the server loads the world around every player instead of only
    /// its own and takes ownership of creatures, building pieces and other objects near them (each
    /// group behind its own switch), so players' PCs mostly just draw them. Objects are classified by
    /// prefab; players, ships, carts and fish are never taken. When it stops, the server releases what
    /// it holds. Does nothing on a client or a self-hosted game.</summary>
    public class ServerSim : MonoBehaviour
    {
        public static ConfigEntry<bool> On;
        /// <summary>
        /// Switch maps Creature to Creatures, Piece and Machine to Pieces, and every other category
        /// to Others; StripVisuals only gates the stripping hooks.
        /// </summary>
        public static ConfigEntry<bool> Creatures, Pieces, Others, StripVisuals;

        /// <summary>
        /// peers and zones are cleared and refilled together each Update on a dedicated server, so
        /// zones[i] is always the zone of peers[i] and index 0 is the peer the reference position
        /// follows.
        /// </summary>
        private static readonly List<ZNetPeer> peers = new List<ZNetPeer>();
        private static readonly List<Vector2s> zones = new List<Vector2s>();
        /// <summary>
        /// Remembers that an earlier frame was Running, so ReleaseAll runs once on the change to
        /// not running rather than on every idle frame.
        /// </summary>
        private static bool wasActive;
        /// <summary>
        /// Read once in Awake, so it reflects only plug-ins already registered then; it decides
        /// whether Machine objects may be held at all.
        /// </summary>
        private static bool uiOnServer;
        /// <summary>
        /// Accumulates Time.deltaTime in MoreZones so the extra zone creation runs about every 0.1
        /// s rather than every frame.
        /// </summary>
        private static float zoneTimer;
        /// <summary>
        /// Moving average moved 2% towards the current frame rate each frame: at 50 and a 0.04 s
        /// frame (25 fps) it becomes 50 + 0.02 × (25 − 50) = 49.5.
        /// </summary>
        private static float fpsAvg = 50f;
        /// <summary>
        /// Starts at 0, so the first Running frame logs at once; afterwards it is pushed 60 s
        /// ahead.
        /// </summary>
        private static float logAt;
        public static int TakenCreatures, TakenPieces, TakenOther;

        /// <summary>
        /// Category per prefab hash, filled lazily by CatOf and never cleared, so each prefab is
        /// classified once; a hash with no prefab is stored as Never.
        /// </summary>
        private static readonly Dictionary<int, Cat> cats = new Dictionary<int, Cat>();

        /// <summary>
        /// These delegates are bound once to non-public methods, with the instance passed as the
        /// first argument.
        /// </summary>
        private static readonly Func<ZoneSystem, Vector3, bool> CreateLocalZones =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones"), null, true);
        private static readonly Action<ZNetScene, List<ZDO>, List<ZDO>> CreateObjects =
            AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(AccessTools.Method(typeof(ZNetScene), "CreateObjects"), null, true);
        private static readonly Action<ZNetScene, List<ZDO>, List<ZDO>> RemoveObjects =
            AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(AccessTools.Method(typeof(ZNetScene), "RemoveObjects"), null, true);
        /// <summary>
        /// Field reference to the scene's table of instantiated objects; SpreadLoading also uses it
        /// to skip objects that already exist.
        /// </summary>
        public static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// Update and every hook read these entries, so Init has to run before them.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            On = c.Bind("Server simulation", "Enabled", false, "DEDICATED SERVER ONLY (install this mod on the server): the server loads the world around every player and runs creatures, building pieces and other objects there, so players' PCs only draw them. Does nothing on a client or a self-hosted game.");
            Creatures = c.Bind("Server simulation", "Creatures", true, "The server runs creature AI, movement and attacks. At high ping attacks can land a moment late; switch this off to keep creatures on the players' side and still offload the rest.");
            Pieces = c.Bind("Server simulation", "Building pieces", true, "The server runs building support, wear and damage (the structural checks leave the players' PCs).");
            Others = c.Bind("Server simulation", "Everything else", true, "The server runs the rest: trees, rocks, spawners, fires, and anything nobody owns.");
            StripVisuals = c.Bind("Server simulation", "Skip visuals on the server", true, "Particles, cloth and lights are switched off on the server (nothing is drawn there), so its CPU goes to simulation.");
            // Switching on later reaches creatures already loaded; the Character.Awake hook covers
            // only those created afterwards.
            On.SettingChanged += (s, e) => { if (On.Value && Dedicated) ApplyAnimators(); };
        }

        private static bool Dedicated => ZNet.instance != null && ZNet.instance.IsDedicated();
        private static bool Active => On.Value && Dedicated && ZDOMan.instance != null && ZNetScene.instance != null && ZoneSystem.instance != null;
        /// <summary>
        /// Hooks that fan out to other players also require at least two peers, since the first is
        /// served through the reference position.
        /// </summary>
        private static bool Running => Active && peers.Count > 0;

        private void Awake() => uiOnServer = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("welnelix.runeheimui");

        private void Update()
        {
            // Off a dedicated server the lists are left alone; Running is false there through
            // Dedicated anyway.
            if (!Dedicated) return;
            peers.Clear(); zones.Clear();
            // When not Active the lists stay empty, which makes Running false for the rest of the
            // frame.
            if (Active)
                foreach (var p in ZNet.instance.GetPeers())
                    if (p != null && p.IsReady())
                    {
                        peers.Add(p);
                        zones.Add(ZoneSystem.GetZone(p.GetRefPos()));
                    }

            if (Running)
            {
                // Vanilla loads zones and objects around the server's reference position, so
                // pointing it at the first player leaves only peers[1] onwards to the hooks.
                ZNet.instance.SetReferencePosition(peers[0].GetRefPos());
                wasActive = true;
            }
            else if (wasActive)
            {
                ReleaseAll();
                // Set after releasing, so the release sees the objects still loaded around the
                // players.
                ZNet.instance.SetReferencePosition(Vector3.zero);
                wasActive = false;
            }

            // The Max guard keeps a zero delta time from dividing by zero.
            fpsAvg = Mathf.Lerp(fpsAvg, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.02f);
            if (Running && Time.unscaledTime > logAt)
            {
                logAt = Time.unscaledTime + 60f;
                LogStatus();
            }
        }

        private static void LogStatus()
        {
            // Counts every instantiated object, persistent or not, and those whose owner is this
            // session.
            int total = 0, mine = 0;
            long me = ZDOMan.GetSessionID();
            foreach (var kv in Instances.Invoke(ZNetScene.instance))
            {
                total++;
                if (kv.Key != null && kv.Key.GetOwner() == me) mine++;
            }
            Plugin.Log.LogInfo($"Server simulation: {fpsAvg:0} fps, {peers.Count} player(s), {total} objects loaded, server runs {mine} (taken in the last minute: {TakenCreatures} creatures, {TakenPieces} pieces, {TakenOther} other)");
            // Cleared after each log, so each line reports what was taken since the previous one.
            TakenCreatures = TakenPieces = TakenOther = 0;
        }

        /// <summary>Release the objects the server runs when it stops (hosting ended, switched off)
        /// so vanilla picks up from there.</summary>
        private static void ReleaseAll()
        {
            // Only persistent objects the server owns are set to owner 0; others are left as they
            // are.
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;
            long me = ZDOMan.GetSessionID();
            foreach (var kv in Instances.Invoke(ZNetScene.instance))
            {
                var z = kv.Key;
                if (z != null && z.Persistent && z.GetOwner() == me) z.SetOwner(0);
            }
        }

        private static bool InAnyArea(Vector3 p)
        {
            // With an empty zone list nothing is in any area.
            for (int i = 0; i < zones.Count; i++)
                if (ZNetScene.InActiveArea(p, zones[i])) return true;
            return false;
        }

        /// <summary>Are all zones within the simulation radius of this centre in memory? Waiting for this
        /// keeps objects around a player from being created before their zones are loaded.</summary>
        private static bool AreaLoaded(Vector2s centre)
        {
            // The loop walks the square of side 2r + 1 zones around the centre, r = 2 giving 25
            // zones; in classic mode every zone of the square counts, otherwise only those
            // ZonesWithinRadius accepts. The first unloaded zone returns false.
            var sd = ZNet.instance.GetSyncedSimulationDistance();
            var zs = ZoneSystem.instance;
            int r = sd.NearSimulationDistance;
            for (int zy = centre.y - r; zy <= centre.y + r; zy++)
                for (int zx = centre.x - r; zx <= centre.x + r; zx++)
                {
                    var z = new Vector2s(zx, zy);
                    if (sd.IsClassic || zs.ZonesWithinRadius(centre, z, r, false))
                        if (!zs.IsZoneLoaded(z)) return false;
                }
            return true;
        }

        private static bool OwnerNear(Vector3 pos, long owner)
        {
            // An owner id with no peer gives false, so such an object is handled as free.
            var p = ZNet.instance.GetPeer(owner);
            return p != null && ZNetScene.InActiveArea(pos, p.GetRefPos());
        }

        /// <summary>
        /// Example: a Container prefab is FreeOnly, so MayHold allows it while Others or Pieces is
        /// on, but MaySteal never allows taking it from a player near it.
        /// </summary>
        private static bool Switch(Cat c) => c == Cat.Creature ? Creatures.Value : (c == Cat.Piece || c == Cat.Machine) ? Pieces.Value : Others.Value;
        private static bool MayHold(Cat c) => c != Cat.Never && (c != Cat.Machine || uiOnServer) && (c == Cat.FreeOnly ? (Others.Value || Pieces.Value) : Switch(c));
        private static bool MayTakeFree(Cat c) => MayHold(c);
        /// <summary>
        /// Never and FreeOnly are never taken from an owner who is near the object.
        /// </summary>
        private static bool MaySteal(Cat c) => (c == Cat.Creature || c == Cat.Piece || c == Cat.Other || (c == Cat.Machine && uiOnServer)) && Switch(c);

        private static Cat CatOf(int prefab)
        {
            // Cached result first; GetPrefab is called only on the first sight of a hash.
            if (cats.TryGetValue(prefab, out var c)) return c;
            var go = ZNetScene.instance.GetPrefab(prefab);
            c = go == null ? Cat.Never : Classify(go);
            cats[prefab] = c;
            return c;
        }

        /// <summary>
        /// The first matching test wins, so a prefab with both a Container and a WearNTear is
        /// FreeOnly, not Piece. Each search includes inactive children.
        /// </summary>
        private static Cat Classify(GameObject go)
        {
            // players, ships, carts and fish stay with their vanilla owner
            if (go.GetComponentInChildren<Player>(true) != null || go.GetComponentInChildren<Ship>(true) != null
                || go.GetComponentInChildren<Vagon>(true) != null || go.GetComponentInChildren<Fish>(true) != null) return Cat.Never;
            // storage, wards, stands, terrain, drops and saddles: only taken when nobody near holds them
            if (go.GetComponentInChildren<Container>(true) != null || go.GetComponentInChildren<PrivateArea>(true) != null
                || go.GetComponentInChildren<ItemStand>(true) != null || go.GetComponentInChildren<ArmorStand>(true) != null
                || go.GetComponentInChildren<TerrainComp>(true) != null || go.GetComponentInChildren<ItemDrop>(true) != null
                || go.GetComponentInChildren<Sadle>(true) != null) return Cat.FreeOnly;
            // Machines follow the Pieces switch but also need the plug-in checked in Awake.
            if (go.GetComponentInChildren<Smelter>(true) != null || go.GetComponentInChildren<Fermenter>(true) != null
                || go.GetComponentInChildren<CookingStation>(true) != null || go.GetComponentInChildren<Beehive>(true) != null
                || go.GetComponentInChildren<SapCollector>(true) != null) return Cat.Machine;
            // Any remaining prefab with AI is a creature, even if it also has a WearNTear.
            if (go.GetComponentInChildren<BaseAI>(true) != null) return Cat.Creature;
            if (go.GetComponentInChildren<WearNTear>(true) != null) return Cat.Piece;
            return Cat.Other;
        }

        /// <summary>Makes the animators of every loaded creature run whether or not anything sees them.</summary>
        private static void ApplyAnimators()
        {
            foreach (var c in Character.GetAllCharacters()) Animate(c);
        }

        private static void Animate(Character ch)
        {
            if (ch == null) return;
            // Inactive children are included, so animators enabled later are covered too.
            foreach (var a in ch.GetComponentsInChildren<Animator>(true))
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        private static void Strip(GameObject go)
        {
            if (go == null) return;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Emission is turned off and the system stopped with clearing, so both new and
                // already emitted particles go.
                var e = ps.emission;
                e.enabled = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (var cl in go.GetComponentsInChildren<Cloth>(true)) cl.enabled = false;
            foreach (var ll in go.GetComponentsInChildren<LightLod>(true)) ll.enabled = false;
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        /// <summary>Ownership line for the overlay.</summary>
        public static string ClientLine()
        {
            // Returns null on the server or without a server peer, so the overlay shows no line
            // then.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNetScene.instance == null) return null;
            var srv = ZNet.instance.GetServerPeer();
            if (srv == null) return null;
            long me = ZDOMan.GetSessionID();
            long spid = srv.m_uid;
            int fromServer = 0, mine = 0, other = 0, free = 0;
            foreach (var kv in Instances.Invoke(ZNetScene.instance))
            {
                var z = kv.Key;
                // Only persistent objects are counted, the same set the ownership pass handles.
                if (z == null || !z.Persistent) continue;
                long o = z.GetOwner();
                // Tested in this order: server id, own session id, 0 for nobody, then any other
                // player.
                if (o == spid) fromServer++;
                else if (o == me) mine++;
                else if (o == 0) free++;
                else other++;
            }
            int near = fromServer + mine + other + free;
            return $"Simulated by server: {fromServer} of {near} nearby objects   by you {mine}   other players {other}   nobody {free}";
        }

        // --- engine hooks ---

        [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.Update))]
        private static class MoreZones
        {
            private static void Postfix(ZoneSystem __instance)
            {
                // The first peer's zones come from vanilla's ZoneSystem.Update through the
                // reference position; this covers the rest.
                if (!Running || peers.Count < 2) return;
                zoneTimer += Time.deltaTime;
                if (zoneTimer < 0.1f) return;
                zoneTimer = 0;
                try
                {
                    // The loop stops at the first call that returns true, so later peers are
                    // reached only on ticks where the earlier ones return false.
                    for (int i = 1; i < peers.Count; i++)
                        if (CreateLocalZones(__instance, peers[i].GetRefPos())) break;
                }
                catch { /* mid-disconnect states; try again next time */ }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static class MoreObjects
        {
            private static readonly List<ZDO> near = new List<ZDO>(), distant = new List<ZDO>();
            private static readonly List<ZDO> keepNear = new List<ZDO>(), keepDistant = new List<ZDO>();
            private static readonly List<ZDO> tmpNear = new List<ZDO>(), tmpDistant = new List<ZDO>();
            private static readonly HashSet<ZDO> seen = new HashSet<ZDO>();

            private static bool Prefix(ZNetScene __instance)
            {
                // Returning false skips vanilla; with fewer than two peers vanilla's pass around
                // the reference position is enough.
                if (!Running || peers.Count < 2) return true;
                try
                {
                    // The lists are static and reused across calls, so they are cleared first.
                    near.Clear(); distant.Clear(); keepNear.Clear(); keepDistant.Clear(); seen.Clear();
                    var sd = ZNet.instance.GetSyncedSimulationDistance();
                    for (int z = 0; z < zones.Count; z++)
                    {
                        tmpNear.Clear(); tmpDistant.Clear();
                        ZDOMan.instance.FindSectorObjects(zones[z], sd, tmpNear, tmpDistant);
                        // Zone 0 belongs to the first peer and counts as loaded; other zones
                        // create objects only once AreaLoaded holds, yet their objects still go to
                        // the keep lists passed to RemoveObjects.
                        bool area = z == 0 || AreaLoaded(zones[z]);
                        // seen removes duplicates where areas overlap; an object first listed as
                        // near stays near even if a later zone lists it as distant.
                        foreach (var zdo in tmpNear)
                            if (seen.Add(zdo))
                            {
                                keepNear.Add(zdo);
                                if (area) near.Add(zdo);
                            }
                        foreach (var zdo in tmpDistant)
                            if (seen.Add(zdo))
                            {
                                keepDistant.Add(zdo);
                                if (area) distant.Add(zdo);
                            }
                    }
                    CreateObjects(__instance, near, distant);
                    // Creation uses the lists of loaded areas, removal the wider keep lists.
                    RemoveObjects(__instance, keepNear, keepDistant);
                    return false;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Server simulation: {ex.Message}");
                    // After an exception vanilla's pass runs for this frame.
                    return true;
                }
            }
        }

        /// <summary>A point counts as inside the active area when any player's zone has it in range.</summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OutsideActiveArea), new Type[] { typeof(Vector3) })]
        private static class Outside
        {
            private static bool Prefix(Vector3 point, ref bool __result)
            {
                if (!Running) return true;
                // The inverse of InAnyArea: a point is outside only when no player's zone has it
                // in range.
                __result = !InAnyArea(point);
                return false;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.IsInPeerActiveArea))]
        private static class ServerArea
        {
            private static bool Prefix(Vector3 point, long uid, ref bool __result)
            {
                // Only the server's own session id is answered here; other peers keep vanilla's
                // test.
                if (!Running || uid != ZDOMan.GetSessionID()) return true;
                __result = InAnyArea(point);
                return false;
            }
        }

        /// <summary>Replaces the server's own ownership pass: what it holds outside every area, or may no
        /// longer hold, is released; loaded objects near a player are taken where the switches allow.</summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        private static class Ownership
        {
            private static readonly List<ZDO> found = new List<ZDO>();
            private static readonly HashSet<ZDO> seen = new HashSet<ZDO>();

            private static bool Prefix(long uid)
            {
                // Returns false even when Pass throws, so vanilla's release pass never runs for
                // the server while Running.
                if (!Running || uid != ZDOMan.GetSessionID()) return true;
                try { Pass(uid); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Server simulation: {ex.Message}"); }
                return false;
            }

            private static void Pass(long me)
            {
                var sd = ZNet.instance.GetSyncedSimulationDistance();
                // A copy with the near radius and classic flag kept and the second value set to 0;
                // no distant list is passed.
                var far = new SimulationDistance(sd.NearSimulationDistance, 0, sd.IsClassic);
                found.Clear(); seen.Clear();
                foreach (var z in zones)
                    ZDOMan.instance.FindSectorObjects(z, far, found, null);
                foreach (var zdo in found)
                {
                    // Non-persistent objects and duplicates from overlapping zones are skipped.
                    if (zdo == null || !zdo.Persistent || !seen.Add(zdo)) continue;
                    var pos = zdo.GetPosition();
                    bool near = InAnyArea(pos);
                    long owner = zdo.GetOwner();
                    var cat = CatOf(zdo.GetPrefab());
                    if (owner == me)
                    {
                        // Example: after Creatures is switched off, the next pass sets every
                        // creature the server holds back to owner 0.
                        if (!near || !MayHold(cat)) zdo.SetOwner(0);
                        continue;
                    }
                    // only objects the server has instantiated
                    if (!near || ZNetScene.instance.FindInstance(zdo) == null) continue;
                    // The ?: binds last, so the condition is owner == 0 || !OwnerNear: free or
                    // unattended objects use MayTakeFree, objects whose owner is near use
                    // MaySteal.
                    if (owner == 0 || !OwnerNear(pos, owner) ? !MayTakeFree(cat) : !MaySteal(cat))
                        continue;
                    zdo.SetOwner(me);
                    if (cat == Cat.Creature) TakenCreatures++;
                    else if (cat == Cat.Piece || cat == Cat.Machine) TakenPieces++;
                    else TakenOther++;
                }
            }
        }

        /// <summary>Creatures that appear on the server keep animating when nothing sees them.</summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class AnimateOnServer
        {
            private static void Postfix(Character __instance)
            {
                // Gated by On and Dedicated only, not Running, so it applies even with no players
                // connected; exceptions are ignored.
                if (!On.Value || !Dedicated) return;
                try { Animate(__instance); }
                catch { }
            }
        }

        /// <summary>The server renders nothing; particles, cloth and lights only cost it.</summary>
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class StripObjects
        {
            private static void Postfix(ZNetView __instance)
            {
                if (!On.Value || !StripVisuals.Value || !Dedicated) return;
                try { Strip(__instance.gameObject); }
                catch { }
            }
        }

        /// <summary>Effects created on the server are stripped the same way.</summary>
        [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
        private static class StripEffects
        {
            private static void Postfix(GameObject[] __result)
            {
                // Each GameObject the effect list returned is stripped, as objects are in the
                // ZNetView hook.
                if (__result == null || !On.Value || !StripVisuals.Value || !Dedicated) return;
                try { foreach (var go in __result) Strip(go); }
                catch { }
            }
        }

        /// <summary>
        /// Never is never taken, FreeOnly only when free or its owner is away, Machine like Piece
        /// but only with the plug-in checked in Awake.
        /// </summary>
        private enum Cat { Never, FreeOnly, Creature, Piece, Machine, Other }
    }
}
