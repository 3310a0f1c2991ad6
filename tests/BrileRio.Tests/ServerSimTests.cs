/*
 * Runs the server simulation on a dedicated server with two remote players far apart and checks
 * which world objects the server takes over. Objects are created as ZDOs with a chosen owner, the
 * feature is switched on and time is run. The tests then inspect owners, loaded zones, spawned
 * instances and their visuals. Session ID 1 makes 1 the server's own owner id, so an owner of 1
 * means the server took the object.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BrileRio.Tests;

public class ServerSimTests : Started
{
    /// <summary>
    /// The two players stand roughly 3500 units apart on the ground plane.
    /// </summary>
    private static readonly Vector3 P1 = new(500, 0, 500), P2 = new(3000, 0, 3000);

    public ServerSimTests() : base(dedicated: true)
    {
        ZDOMan.SetSessionID(1);
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 100, m_refPos = P1 });
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 200, m_refPos = P2 });
    }

    private static ZDO Place(GameObject prefab, Vector3 at, long owner)
    {
        // The prefab is registered once so the scene can resolve the hash of its name when it
        // builds an instance.
        if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        var zdo = ZDOMan.instance.CreateNewZDO(at, ZNetScene.Hash(prefab.name));
        zdo.SetOwner(owner);
        return zdo;
    }

    private static GameObject Prefab<T>(string name) where T : Component
    {
        var go = GameObject.Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<T>();
        return go;
    }

    /// <summary>
    /// A creature with AI, an animator and a child light, so the tests can see whether visuals are
    /// stripped and how the animator is culled.
    /// </summary>
    private static GameObject CreaturePrefab()
    {
        var go = Prefab<Character>("wolf");
        go.AddComponent<BaseAI>();
        go.AddComponent<Animator>();
        var torch = new GameObject("glow");
        torch.transform.SetParent(go.transform);
        torch.AddComponent<Light>();
        return go;
    }

    [Fact]
    public void LoadsAroundEveryPlayerTakesWhatTheRulesAllowAndReleases()
    {
        var wolf = Place(CreaturePrefab(), P2 + new Vector3(5, 0, 5), 200);
        var heldChest = Place(Prefab<Container>("chest"), P2 + new Vector3(6, 0, 5), 200);
        // The ship starts unowned (0).
        var ship = Place(Prefab<Ship>("karve"), P2 + new Vector3(7, 0, 5), 0);
        var wall = Place(Scene.PiecePrefab("wall", 2f), P1 + new Vector3(3, 0, 3), 100);
        var smelter = Place(Prefab<Smelter>("smelter"), P1 + new Vector3(4, 0, 3), 100);
        ServerSim.On.Value = true;
        Engine.Run(5f);

        // P2's zone is loaded even though no local player is there, and the wolf in it gets an
        // instance.
        Assert.True(ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(P2)));
        var made = ZNetScene.instance.FindInstance(wolf);
        Assert.NotNull(made);
        Assert.Equal(1, wolf.GetOwner());                 // a creature near its holder is taken
        Assert.Equal(1, wall.GetOwner());                 // so is a piece
        Assert.Equal(200, heldChest.GetOwner());          // storage stays with a holder who is near
        Assert.NotEqual(1, ship.GetOwner());              // ships never
        Assert.Equal(100, smelter.GetOwner());            // machines only with runeheimui on the server
        // With visuals stripped, the child light is disabled and the animator is set to always
        // animate.
        Assert.False(made.GetComponentInChildren<Light>(true).enabled);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, made.GetComponent<Animator>().cullingMode);
        Assert.True(Logged("Server simulation: "));

        // Once switched off, the server gives objects back, and after just over a second the
        // owners are again the nearby players.
        ServerSim.On.Value = false;
        Engine.Run(1.1f);                                 // given back: the players' own passes take them
        Assert.Equal(200, wolf.GetOwner());
        Assert.Equal(100, wall.GetOwner());
    }

    [Fact]
    public void MachinesAreTakenWithRuneheimUiAndVisualsKeptWhenAsked()
    {
        // The first plug-in is destroyed and a new one is loaded with RuneheimUI present, which
        // makes machines eligible.
        Object.Destroy(Plugin.gameObject);
        Host.Present("welnelix.runeheimui", "RuneheimUI");
        var plugin = (Plugin)Host.Load(typeof(Plugin));
        var smelter = Place(Prefab<Smelter>("smelter"), P1 + new Vector3(4, 0, 3), 100);
        var wolf = Place(CreaturePrefab(), P1 + new Vector3(5, 0, 5), 0);
        // Visuals are kept and creatures excluded, so the smelter moves to the server while the
        // unowned wolf goes to nearby player 100 and keeps its light.
        ServerSim.StripVisuals.Value = false;
        ServerSim.Creatures.Value = false;
        ServerSim.On.Value = true;
        Engine.Run(5f);
        Assert.Equal(1, smelter.GetOwner());
        Assert.Equal(100, wolf.GetOwner());               // creatures switched off: the player keeps it
        Assert.True(ZNetScene.instance.FindInstance(wolf).GetComponentInChildren<Light>(true).enabled);
    }

    [Fact]
    public void NothingChangesWhenOff()
    {
        var wolf = Place(CreaturePrefab(), P2 + new Vector3(5, 0, 5), 200);
        Engine.Run(3f);
        // With the feature left off, nothing is spawned, taken or loaded at the far player.
        Assert.Null(ZNetScene.instance.FindInstance(wolf));
        Assert.Equal(200, wolf.GetOwner());
        Assert.False(ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(P2)));
    }
}

public class ServerSimClientTests : Started
{
    [Fact]
    public void OverlayShowsWhatTheServerSimulates()
    {
        // On the client side this peer is not the server, its session ID is 7 and peer 999 is the
        // server. Two of the three walls are handed to 999, so the overlay reports two as
        // server-simulated and one as the player's.
        ZNet.instance.m_isServer = false;
        ZDOMan.SetSessionID(7);
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 999, m_server = true });
        var wall = Scene.PiecePrefab("wall", 2f);
        for (int i = 0; i < 3; i++) Object.Instantiate(wall, new Vector3(i * 2, 0, 5), Quaternion.identity);
        foreach (var w in WearNTear.GetAllInstances().Take(2)) w.GetComponent<ZNetView>().GetZDO().SetOwner(999);
        Engine.Press(KeyCode.F10);
        Engine.Frame();
        Assert.Contains(GUI.Drawn, t => t.Contains("Simulated by server: 2 of 3 nearby objects   by you 1"));
    }
}
