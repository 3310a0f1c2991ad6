/*
 * Drives each optional performance feature through small scenes built on the stubbed engine and
 * checks the counters and settings it changes. Most tests build a few objects with the helpers
 * below, turn on one feature's settings, and advance time with Engine.Run or Engine.Frame. They
 * then assert on counters kept by the game components or on the feature's own statics. Many tests
 * then turn the feature off and assert that the game's values return, some without running a frame
 * in between, so switching such a setting must undo its effect at once.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BrileRio.Tests;

public class FeatureTests : Started
{
    private static GameObject At(Vector3 at, string name = "thing")
    {
        var go = new GameObject(name);
        go.transform.position = at;
        return go;
    }

    /// <summary>
    /// Builds an AI creature at a position. Its Character carries the boss flag that the AI
    /// throttle test uses for its exempt case, and its Animator serves the animation throttle test.
    /// Returns the BaseAI so tests can read its counters.
    /// </summary>
    private static BaseAI Creature(Vector3 at, bool boss = false)
    {
        var go = At(at, "creature");
        go.AddComponent<Character>().m_boss = boss;
        go.AddComponent<Animator>();
        return go.AddComponent<BaseAI>();
    }

    [Fact]
    public void FireAndSmokeCapSmokeIgnoreEachOtherAndScaleFire()
    {
        var puff = GameObject.Prefab("smoke");
        puff.AddComponent<Smoke>();
        var fire = At(Vector3.zero, "fire");
        // The flames sit in a child object, so the fire limit must reach particle systems below
        // the fireplace for the halving assert to hold.
        var ps = new GameObject("flames");
        ps.transform.SetParent(fire.transform);
        var particles = ps.AddComponent<ParticleSystem>();
        fire.AddComponent<Fireplace>();
        fire.AddComponent<SmokeSpawner>().m_smokePrefab = puff;
        FireSmoke.LimitSmoke.Value = true;
        FireSmoke.MaxSmoke.Value = 5;
        FireSmoke.SmokeIgnoreEachOther.Value = true;
        FireSmoke.LimitFire.Value = true;
        // After five seconds the test expects exactly MaxSmoke puffs and the smoke layer ignoring
        // collisions with itself. It also expects the flames halved from the stub's defaults of
        // rate 10 and 1000 particles to 5 and 500.
        Engine.Run(5f);
        Assert.Equal(5, Smoke.GetTotalSmoke());
        int smoke = LayerMask.NameToLayer("smoke");
        Assert.True(Physics.GetIgnoreLayerCollision(smoke, smoke));
        Assert.Equal((5f, 500), (particles.emission.rateOverTimeMultiplier, particles.main.maxParticles));
        // No frame runs between switching LimitFire off and the assert, so the defaults must come
        // back as soon as the setting changes.
        FireSmoke.LimitFire.Value = false;
        Assert.Equal((10f, 1000), (particles.emission.rateOverTimeMultiplier, particles.main.maxParticles));
    }

    [Fact]
    public void EffectHidingStopsSmokeAndStripsEffects()
    {
        var dust = GameObject.Prefab("dust");
        dust.AddComponent<ParticleSystem>();
        var thud = GameObject.Prefab("thud");
        thud.AddComponent<ParticleSystem>();
        thud.AddComponent<ZSFX>();
        var piece = Scene.PiecePrefab("wall", 2f);
        // Two place effects: dust has only particles, while thud also carries a ZSFX sound
        // component, which the asserts below tell apart.
        piece.GetComponent<Piece>().m_placeEffect.m_effectPrefabs = [new() { m_prefab = dust }, new() { m_prefab = thud }];
        var puff = GameObject.Prefab("smoke");
        puff.AddComponent<Smoke>();
        At(Vector3.zero, "chimney").AddComponent<SmokeSpawner>().m_smokePrefab = puff;
        EffectFilter.HideBuilding.Value = true;
        EffectFilter.HideSmoke.Value = true;
        var made = Object.Instantiate(piece, Vector3.zero, Quaternion.identity).GetComponent<Piece>()
            .m_placeEffect.Create(Vector3.zero, Quaternion.identity);
        Engine.Run(2f);
        // With HideBuilding on, the particle-only effect is not created at all. The effect with
        // sound is created, but its particles are stopped.
        Assert.True(made[0] == null);
        Assert.False(made[1] == null);
        Assert.False(made[1].GetComponent<ParticleSystem>().isPlaying);
        // HideSmoke keeps the chimney's spawner from leaving any smoke after two seconds.
        Assert.Equal(0, Smoke.GetTotalSmoke());
    }

    [Fact]
    public void AiThrottleThinksLessFarAwayAndHandsTheTimeBack()
    {
        // Near stands at 10 m, far and boss at 100 m. Only far is expected to be throttled, so
        // Throttled counts 1 and the boss keeps the full rate.
        var near = Creature(new Vector3(10, 0, 0));
        var far = Creature(new Vector3(100, 0, 0));
        var boss = Creature(new Vector3(100, 0, 0), boss: true);
        AiThrottle.On.Value = true;
        Engine.Run(1f);
        Assert.Equal(50, near.m_thinks);
        Assert.Equal(50, boss.m_thinks);
        // Near and boss think 50 times in the second, while far thinks 12 or 13 times, about one
        // step in four.
        Assert.InRange(far.m_thinks, 12, 13);
        Assert.Equal(1, AiThrottle.Throttled);
        Engine.Run(0.06f); // the rest of a round of four
        // Alerting far and running one more short step expects its summed thought time to match
        // near's to three decimals. So the time skipped while far was throttled must be handed
        // back, not lost.
        far.m_alerted = true;
        Engine.Run(0.02f);
        Assert.Equal(near.m_thoughtTime, far.m_thoughtTime, 3);
    }

    [Fact]
    public void AnimationThrottleStepsDistantAnimatorsByHand()
    {
        var near = Creature(new Vector3(10, 0, 0)).GetComponent<Animator>();
        var far = Creature(new Vector3(100, 0, 0)).GetComponent<Animator>();
        AnimThrottle.On.Value = true;
        Engine.Run(1f);
        // The distant animator is disabled, yet its playedTime still reaches 0.9 to 1.01 s over
        // the one-second run, so it is stepped by hand at roughly real speed.
        Assert.False(far.enabled);
        Assert.True(near.enabled);
        Assert.Equal(1, AnimThrottle.Throttled);
        Assert.InRange(far.playedTime, 0.9f, 1.01f);
        // One frame after the feature is turned off, the animator must be enabled again.
        AnimThrottle.On.Value = false;
        Engine.Frame();
        Assert.True(far.enabled);
    }

    [Fact]
    public void PathBudgetLetsFewNewPathsAFrame()
    {
        var ais = Enumerable.Range(0, 10).Select(i => Creature(new Vector3(i, 0, 5))).ToArray();
        // Warm-up with the budget off: each creature searches toward a goal, then idles for two
        // seconds. before is read after the warm-up, so only the ten calls below are counted.
        foreach (var a in ais) { a.m_hasGoal = true; a.m_goal = new Vector3(20, 0, 20); }
        Engine.Run(0.1f);
        foreach (var a in ais) a.m_hasGoal = false;
        Engine.Run(2f);
        PathBudget.On.Value = true;
        PathBudget.PerFrame.Value = 4;
        int before = ais.Sum(a => a.m_pathSearches);
        // All ten FindPath calls come within one frame with PerFrame at 4. So 4 searches run and
        // the other 10 - 4 = 6 are deferred.
        foreach (var a in ais) a.FindPath(new Vector3(50, 0, 50));
        Assert.Equal(4, ais.Sum(a => a.m_pathSearches) - before);
        Assert.Equal(6, PathBudget.Deferred);
    }

    [Fact]
    public void DropMergeJoinsOwnedStacksOfOneItem()
    {
        var wood = GameObject.Prefab("Wood");
        // The drops go on the item layer because the stub's OverlapSphere skips colliders whose
        // layer bit is not in the mask passed to it.
        wood.layer = LayerMask.NameToLayer("item");
        wood.AddComponent<ZNetView>();
        wood.AddComponent<Rigidbody>();
        wood.AddComponent<Collider>();
        var drop = wood.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "Wood";
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        // Each copy starts as a stack of 10 Wood, out of a maximum of 50.
        drop.m_itemData.m_stack = 10;
        var a = Object.Instantiate(wood, new Vector3(1, 0, 0), Quaternion.identity).GetComponent<ItemDrop>();
        var b = Object.Instantiate(wood, new Vector3(2, 0, 0), Quaternion.identity).GetComponent<ItemDrop>();
        Object.Instantiate(wood, new Vector3(30, 0, 0), Quaternion.identity);
        DropMerge.On.Value = true;
        Engine.Run(1.5f);
        var left = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
        // Of the three drops, the two that are 1 m apart are expected to become one stack of 20,
        // both in the item and in its ZDO's stack value. The drop at 30 m is left alone, so two
        // drops remain.
        Assert.Equal(2, left.Length);
        Assert.Contains(left, d => d.m_itemData.m_stack == 20 && d.GetComponent<ZNetView>().GetZDO().GetInt("stack") == 20);
    }

    [Fact]
    public void GrassOverrideSetsAndPutsBackTheClutter()
    {
        var cs = ClutterSystem.instance;
        Grass.On.Value = true;
        Engine.Run(0.6f);
        // Each switch gets 0.6 s before the check. Turning the override off must put back the
        // clutter's starting amount of 1 and distance of 40.
        Assert.Equal((0.6f, 30f), (cs.m_amountScale, cs.m_distance));
        Grass.On.Value = false;
        Engine.Run(0.6f);
        Assert.Equal((1f, 40f), (cs.m_amountScale, cs.m_distance));
    }

    [Fact]
    public void IdlePhysicsRestsDistantStillShipsAndFloaters()
    {
        var shipGo = At(new Vector3(100, 0, 0), "ship");
        shipGo.AddComponent<ZNetView>();
        var body = shipGo.AddComponent<Rigidbody>();
        var ship = shipGo.AddComponent<Ship>();
        var logGo = At(new Vector3(0, 0, 100), "log");
        logGo.AddComponent<Rigidbody>();
        var log = logGo.AddComponent<Floating>();
        var nearLog = At(new Vector3(0, 0, 10), "log").AddComponent<Floating>();
        IdlePhysics.On.Value = true;
        Engine.Run(1f);
        // After one second, neither the ship nor the far log at 100 m has run a FixedUpdate, while
        // the near log at 10 m has run all 50. The ship's body is asleep, and Resting counts those
        // two objects.
        Assert.Equal(0, ship.m_fixedUpdates);
        Assert.Equal(0, log.m_fixedUpdates);
        Assert.Equal(50, nearLog.m_fixedUpdates);
        Assert.True(body.IsSleeping());
        Assert.Equal(2, IdlePhysics.Resting);
        shipGo.transform.position = new Vector3(100, 0, -9000); // the Ashlands
        // After the move, the ship must run FixedUpdates again within six seconds, even though it
        // is now further from the origin.
        Engine.Run(6f);
        Assert.True(ship.m_fixedUpdates > 0);
    }

    [Fact]
    public void HitchLoggerLogsSlowFramesWithTheSystems()
    {
        HitchLog.On.Value = true;
        Engine.Run(0.1f);
        // A single 200 ms frame after 0.1 s of normal frames is expected to be logged with its
        // length in ms and a physics steps entry, and to be kept in HitchLog.Recent.
        Engine.Frame(0.2f);
        Assert.True(Logged("Hitch 200 ms: "));
        Assert.True(Logged("physics steps"));
        Assert.Contains(HitchLog.Recent, l => l.Contains("Hitch 200 ms"));
        HitchLog.On.Value = false;
        Engine.Frame();
    }

    [Fact]
    public void SpreadLoadingCreatesObjectsOverSeveralFrames()
    {
        var prefab = Scene.PiecePrefab("stone", 1f);
        int before = ZNetScene.instance.NrOfInstances();
        for (int i = 0; i < 4000; i++)
            ZDOMan.instance.CreateNewZDO(new Vector3(i % 60, 0, i / 60), ZNetScene.Hash("stone"));
        SpreadLoading.On.Value = true;
        SpreadLoading.Budget.Value = 2f;
        // With a Budget of 2, the first frame must create some objects and leave others waiting.
        Engine.Frame();
        Assert.True(SpreadLoading.Waiting > 0);
        Assert.True(ZNetScene.instance.NrOfInstances() > 0);
        // Runs at most 2000 more frames. Once Waiting reaches 0, each of the 4000 ZDOs must have
        // exactly one new instance, no more and no fewer.
        for (int i = 0; i < 2000 && SpreadLoading.Waiting > 0; i++) Engine.Frame();
        Assert.Equal(0, SpreadLoading.Waiting);
        Assert.Equal(before + 4000, ZNetScene.instance.NrOfInstances());
    }

    [Fact]
    public void PhysicsCapCapsAndRestoresTheCatchUp()
    {
        PhysicsCap.On.Value = true;
        Engine.Frame();
        // Turning the cap on sets Time.maximumDeltaTime to 0.1. Turning it off puts back 1/3,
        // which the test takes as the game's value.
        Assert.Equal(0.1f, Time.maximumDeltaTime);
        PhysicsCap.On.Value = false;
        Engine.Frame();
        Assert.Equal(1f / 3f, Time.maximumDeltaTime);
    }

    [Fact]
    public void ClothCullPausesDistantClothButNotArmourStands()
    {
        var far = At(new Vector3(100, 0, 0), "banner").AddComponent<Cloth>();
        var stand = At(new Vector3(100, 0, 5), "stand");
        stand.AddComponent<ArmorStand>();
        var worn = stand.AddComponent<Cloth>();
        ClothCull.On.Value = true;
        Engine.Run(0.6f);
        // The banner at 100 m is paused, while the cloth on the armor stand at about the same
        // distance keeps running. Moving the camera to x = 50 must re-enable the banner.
        Assert.False(far.enabled);
        Assert.True(worn.enabled);
        Camera.main.transform.position = new Vector3(50, 0, 0);
        Engine.Run(0.6f);
        Assert.True(far.enabled);
    }

    [Fact]
    public void MachineChecksThinOutDistantCropsAndMachines()
    {
        var far = At(new Vector3(100, 0, 0));
        var plant = far.AddComponent<Plant>();
        var smelter = far.AddComponent<Smelter>();
        var fire = far.AddComponent<Fireplace>();
        var nearSmelter = At(new Vector3(5, 0, 0)).AddComponent<Smelter>();
        MachineChecks.On.Value = true;
        Engine.Run(80.5f);
        // Over 80.5 s the near smelter updates 81 times, which matches one update a second from
        // the start. The far smelter and fireplace run about a quarter as often, 20 or 21 times.
        Assert.Equal(81, nearSmelter.m_updates);
        Assert.InRange(smelter.m_updates, 20, 21);
        Assert.InRange(fire.m_envChecks, 20, 21);
        Assert.Equal(3, plant.m_growUpdates);
        // Despite its sparse updates, the far smelter is still expected to process 76 to 80, close
        // to the 80.5 s of the run.
        Assert.InRange(smelter.m_processed, 76f, 80f);
    }

    [Fact]
    public void AdaptiveResolutionFollowsTheGpuAndRestores()
    {
        UpscaledFrameBuffer.m_targetResolutionVertical = 1080;
        AdaptiveRes.On.Value = true;
        FrameTimingManager.GpuFrameTime = 25;
        // A GPU time of 25 held for 2.1 s must lower the vertical resolution. A GPU time of 10
        // must then raise it, first within 0.6 s and further over the next 1.1 s.
        Engine.Run(2.1f);
        Assert.True(UpscaledFrameBuffer.m_targetResolutionVertical < 1080);
        FrameTimingManager.GpuFrameTime = 10;
        Engine.Run(0.6f);
        uint raised = UpscaledFrameBuffer.m_targetResolutionVertical;
        Engine.Run(1.1f);
        Assert.True(UpscaledFrameBuffer.m_targetResolutionVertical > raised);
        AdaptiveRes.On.Value = false;
        Engine.Run(0.6f);
        // Turning the feature off restores the 1080 it found when it started.
        Assert.Equal(1080u, UpscaledFrameBuffer.m_targetResolutionVertical);
        AdaptiveRes.On.Value = true;
        FrameTimingManager.GpuFrameTime = 25;
        Engine.Run(0.6f);
        UpscaledFrameBuffer.m_targetResolutionVertical = 900; // the player's own choice since
        AdaptiveRes.On.Value = false;
        // The player's change to 900 while the feature is on must survive switching it off, so the
        // restore must not overwrite a resolution the player set.
        Engine.Run(0.6f);
        Assert.Equal(900u, UpscaledFrameBuffer.m_targetResolutionVertical);
        // GpuFrameTime is static, and 0 stands for no GPU timing in the stub, so it is put back
        // here for later tests.
        FrameTimingManager.GpuFrameTime = 0;
    }

    [Fact]
    public void InstancingSwitchesWorldObjectMaterialsOnlyAndUndoes()
    {
        var rock = GameObject.Prefab("rock");
        rock.AddComponent<ZNetView>();
        var mat = new Material { shader = new Shader { name = "Custom/Rock" } };
        rock.AddComponent<MeshRenderer>().sharedMaterial = mat;
        var lava = GameObject.Prefab("lavarock");
        lava.AddComponent<ZNetView>();
        var lavaMat = new Material { shader = new Shader { name = "Custom/Lava" } };
        lava.AddComponent<MeshRenderer>().sharedMaterial = lavaMat;
        var piece = Scene.PiecePrefab("wall", 2f);
        // Rock and lavarock are both networked prefabs with one renderer each, and they differ
        // only in name and shader. The wall comes from Scene.PiecePrefab.
        ZNetScene.instance.m_prefabs.AddRange([rock, lava]);
        Instancing.On.Value = true;
        foreach (var name in new[] { "rock", "lavarock", "wall" })
            ZDOMan.instance.CreateNewZDO(new Vector3(5, 0, 5), ZNetScene.Hash(name));
        // One frame after their ZDOs appear, only the rock's material is expected to be instanced,
        // not the lava's and not the wall's.
        Engine.Frame();
        Assert.True(mat.enableInstancing);
        Assert.False(lavaMat.enableInstancing);
        Assert.False(piece.GetComponent<MeshRenderer>().sharedMaterial.enableInstancing);
        // Turning the feature off must clear the flag at once, with no frame in between.
        Instancing.On.Value = false;
        Assert.False(mat.enableInstancing);
    }

    [Fact]
    public void TextureStreamingPutsBackTheGamesValues()
    {
        QualitySettings.streamingMipmapsActive = false;
        QualitySettings.streamingMipmapsMemoryBudget = 512f;
        MipStreaming.On.Value = true;
        Engine.Frame();
        Assert.True(QualitySettings.streamingMipmapsActive);
        // Turning streaming on sets it active with a 2048 budget. Turning it off must, within 2.1
        // s, restore the false and 512 that the test set as the game's values.
        Assert.Equal(2048f, QualitySettings.streamingMipmapsMemoryBudget);
        MipStreaming.On.Value = false;
        Engine.Run(2.1f);
        Assert.False(QualitySettings.streamingMipmapsActive);
        Assert.Equal(512f, QualitySettings.streamingMipmapsMemoryBudget);
    }

    [Fact]
    public void FasterDungeonGenerationGivesTheSameDungeonWithLessWork()
    {
        var gen = At(Vector3.zero, "dungeon").AddComponent<DungeonGenerator>();
        // s_overlapTests is static and is reset before each generation, so each count covers a
        // single run.
        DungeonGenerator.s_overlapTests = 0;
        gen.Generate();
        var vanilla = gen.m_placedRooms.ToList();
        int vanillaTests = DungeonGenerator.s_overlapTests;
        DungeonCheck.On.Value = true;
        DungeonGenerator.s_overlapTests = 0;
        gen.Generate();
        Assert.Equal(vanilla, gen.m_placedRooms);
        // Expects the same rooms in the same order with fewer than half the overlap tests. For
        // example, 100 vanilla tests would allow at most 49.
        Assert.True(DungeonGenerator.s_overlapTests * 2 < vanillaTests);
    }
}
