/*
 * Exercises the plug-in's features inside a freshly built scene: the settings page, the low-spec
 * preset, the F10 overlay, the F11 benchmark, the building mesh combiner, wear smoothing, shadow
 * and light limits, and small-piece culling. Every test inherits Started, so it begins with a
 * reset host and a newly loaded Plugin. It then drives the game through Engine key presses, single
 * frames or timed runs. Results are read back from config entries, static counters on the feature
 * classes, renderer flags and log lines.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace BrileRio.Tests;

public class JobTests : Started
{
    private static T Make<T>(Vector3 at, string name = "thing") where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = at;
        return go.AddComponent<T>();
    }

    [Fact]
    public void SettingsPageRowsFollowTheirParentAndSwitchTheirEntry()
    {
        var page = Page;
        Assert.Equal(("BrileRio", "Mods", 110), (page.Title, page.Group, page.Order));
        // The shadow cap row starts inactive while its parent toggle is off, and setting the
        // toggle through the page writes straight into ShadowBudget.On.
        Assert.False(page.Row("Shadow distance cap").IsActive);
        page.Set("Cap the sun's shadow distance", true);
        Assert.True(ShadowBudget.On.Value);
        page.Set("Shadow distance cap", 120f);
        Assert.Equal(120f, ShadowBudget.Distance.Value);
        // The wear-cycle row formats its value: 7.6 is shown rounded as "8 s", while 0.3 is shown
        // as "vanilla".
        page.Set("Wear cycle", 7.6f);
        Assert.Equal("8 s", page.Row("Wear cycle").ValueText());
        page.Set("Wear cycle", 0.3f);
        Assert.Equal("vanilla", page.Row("Wear cycle").ValueText());
    }

    [Fact]
    public void PresetSetsItsValuesAndFlipsBackOff()
    {
        // The preset entry acts as a one-shot switch: turning it on writes the bundled values and
        // logs once, and afterwards the entry reads false again.
        Page.Set("Apply the low-spec preset", true);
        Assert.True(Plugin.CombineMeshes.Value && SpreadLoading.On.Value && DungeonCheck.On.Value && ShadowBudget.On.Value);
        Assert.Equal(80f, ShadowBudget.Distance.Value);
        Assert.Equal(8f, Plugin.WearCycle.Value);
        Assert.False(Preset.LowSpec.Value);
        Assert.True(Logged("Low-spec preset applied."));
        // Grass is not part of the preset, so it stays off.
        Assert.False(Grass.On.Value);
    }

    [Fact]
    public void OverlayOpensDrawsLogsAndCloses()
    {
        // Nine walls give the overlay a known piece count. The first F10 press plus a frame shows
        // the overlay and logs a line, and the second press hides it so nothing is drawn.
        Scene.Build(Scene.PiecePrefab("wall", 2f), new Vector3(5, 0, 5), 9);
        Engine.Press(KeyCode.F10);
        Engine.Frame();
        Assert.Contains(GUI.Drawn, t => t.Contains("Pieces 9"));
        Assert.True(Logged("Overlay: "));
        Engine.Press(KeyCode.F10);
        Engine.Frame();
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void BenchmarkComparesAndPutsEverySwitchBackButThePreset()
    {
        // Both wear settings get non-default values so the benchmark's swapping is visible. Within
        // 0.1 s the status reports the run with BrileRio, and after 14 s both read their off
        // values (false, 0) for the comparison half. After another 14 s the user's values are
        // back.
        Plugin.SmoothWear.Value = true;
        Plugin.WearCycle.Value = 6f;
        Engine.Press(KeyCode.F11);
        Engine.Run(0.1f);
        Assert.Contains("with BrileRio", Benchmark.Status);
        Engine.Run(14f);
        Assert.False(Plugin.SmoothWear.Value);
        Assert.Equal(0f, Plugin.WearCycle.Value);
        Engine.Run(14f);
        Assert.True(Plugin.SmoothWear.Value);
        Assert.Equal(6f, Plugin.WearCycle.Value);
        Assert.True(Logged("Benchmark ("));
        Assert.StartsWith("Benchmark (", Benchmark.Status);
    }

    [Fact]
    public void BenchmarkNeedsALocalPlayer()
    {
        // Status is cleared first so any later write would be seen; with the player object
        // destroyed, the F11 press leaves it empty.
        Benchmark.Status = "";
        Object.Destroy(Scene.Player.gameObject);
        Engine.Press(KeyCode.F11);
        Engine.Run(1f);
        Assert.Equal("", Benchmark.Status);
    }

    [Fact]
    public void CombinerDrawsAreasLeavesSmallPiecesAndRestores()
    {
        // Sixteen 2-unit walls are combined. Four 0.5-unit cups are skipped under the
        // draw-distance reason while DecorCull is on, and the single chest is skipped because it
        // carries a Container.
        Scene.Build(Scene.PiecePrefab("wall", 2f), new Vector3(40, 0, 40), 16);
        Scene.Build(Scene.PiecePrefab("cup", 0.5f), new Vector3(40, 0, 40), 4);
        var chest = Scene.PiecePrefab("chest", 2f);
        chest.AddComponent<Container>();
        Scene.Build(chest, new Vector3(48, 0, 48), 1);
        DecorCull.On.Value = true;
        Plugin.CombineMeshes.Value = true;
        Engine.Run(3f);
        Assert.Equal(16, Combiner.CombinedPieces);
        Assert.True(Combiner.Meshes > 0);
        Assert.Equal(4, Combiner.Skipped["small piece (draw distance)"]);
        Assert.Equal(1, Combiner.Skipped["interactable: Container"]);
        // Exactly the 16 combined walls have their own renderers disabled, while the cups and the
        // chest keep theirs.
        Assert.Equal(16, Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Count(r => !r.enabled));
        // Switching the combiner off re-enables every piece renderer at once, before any frame
        // runs; the area count reaches zero only after the next frame.
        Plugin.CombineMeshes.Value = false;
        Assert.All(WearNTear.GetAllInstances(), w => Assert.True(w.GetComponent<MeshRenderer>().enabled));
        Engine.Frame();
        Assert.Equal(0, Combiner.Areas);
    }

    [Fact]
    public void CombinerTurnsOffOnlyLodGroupsItDrawsWhole()
    {
        // Builds a piece whose LODGroup holds its own renderer as the near level and a child
        // renderer with the given material as the far level.
        LODGroup Tower(Vector3 at, Material glass)
        {
            var tower = Object.Instantiate(Scene.PiecePrefab("tower", 2f), at, Quaternion.identity);
            var top = new GameObject("top");
            top.transform.SetParent(tower.transform, false);
            top.AddComponent<MeshFilter>().sharedMesh = tower.GetComponent<MeshFilter>().sharedMesh;
            var far = top.AddComponent<MeshRenderer>();
            far.sharedMaterial = glass;
            var lg = tower.AddComponent<LODGroup>();
            lg.SetLODs([new LOD(0.5f, [tower.GetComponent<MeshRenderer>()]), new LOD(0.1f, [far])]);
            return lg;
        }
        var plain = Tower(new Vector3(40, 0, 40), new Material { name = "stone" });
        // A render queue of 3000 is Unity's transparent queue. Both towers still count as
        // combined, but only the opaque tower's LODGroup is switched off.
        var glassy = Tower(new Vector3(44, 0, 40), new Material { name = "glass", renderQueue = 3000 });
        Plugin.CombineMeshes.Value = true;
        Engine.Run(3f);
        Assert.Equal(2, Combiner.CombinedPieces);
        Assert.Equal((false, true), (plain.enabled, glassy.enabled));
    }

    [Fact]
    public void CombinerShowsRealPiecesNearABuildingPlayer()
    {
        Scene.Build(Scene.PiecePrefab("wall", 2f), new Vector3(4, 0, 4), 9);
        Plugin.CombineMeshes.Value = true;
        Engine.Run(3f);
        Assert.Equal(9, Combiner.CombinedPieces);
        // A right-hand item carrying a build piece table makes the local player a building player,
        // and within a second the real renderers of the nearby walls are shown again.
        Scene.Player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_buildPieces = new PieceTable() } };
        Engine.Run(1f);
        Assert.All(WearNTear.GetAllInstances(), w => Assert.True(w.GetComponent<MeshRenderer>().enabled));
    }

    [Fact]
    public void WearSmoothingSpreadsThePassAndTheCycle()
    {
        // 600 walls stand at the origin. Worst reports the largest single-frame increase of a
        // summed per-piece counter over 120 frames.
        Scene.Build(Scene.PiecePrefab("wall", 2f), Vector3.zero, 600);
        var all = WearNTear.GetAllInstances();
        int Worst(System.Func<WearNTear, int> count)
        {
            int worst = 0, before = all.Sum(count);
            for (int i = 0; i < 120; i++) { Engine.Frame(); int now = all.Sum(count); worst = System.Math.Max(worst, now - before); before = now; }
            return worst;
        }
        // Without smoothing, all 600 wear checks fall on one frame and 100 support checks on one
        // frame.
        Assert.Equal(600, Worst(w => w.m_wearChecks));
        Assert.Equal(100, Worst(w => w.m_supportChecks));
        Plugin.SmoothWear.Value = true;
        Plugin.WearCycle.Value = 10f;
        // With smoothing and a 10 s cycle the work is spread, so no frame does more than 11 wear
        // checks or 2 support checks. Over 2 s each piece is still checked between one and three
        // times.
        Assert.InRange(Worst(w => w.m_wearChecks), 1, 11);
        Assert.InRange(Worst(w => w.m_supportChecks), 1, 2);
        int[] before = all.Select(w => w.m_wearChecks).ToArray();
        Engine.Run(2f);
        Assert.All(all.Select((w, i) => w.m_wearChecks - before[i]), n => Assert.InRange(n, 1, 3));
        // The overlay's timing for the wear updater is filled in while smoothing runs.
        Assert.True(Overlay.WearUpdaterMs > 0);
    }

    [Fact]
    public void ShadowCullAndShadowBudgetSetAndPutBack()
    {
        var sun = EnvMan.instance.m_dirLight;
        int piece = LayerMask.NameToLayer("piece");
        // Seeding the shadow distance at 150 lets the test see it put back after the budget's 80
        // was applied.
        QualitySettings.shadowDistance = 150f;
        Plugin.ShadowCullOn.Value = true;
        ShadowBudget.On.Value = true;
        Engine.Run(1.1f);
        // After 1.1 s with both on, the piece layer's shadow cull distance is 60 and the shadow
        // distance is capped at 80; with both off they return to 0 and 150.
        Assert.Equal(60f, sun.layerShadowCullDistances[piece]);
        Assert.Equal(80f, QualitySettings.shadowDistance);
        Plugin.ShadowCullOn.Value = false;
        ShadowBudget.On.Value = false;
        Engine.Run(1.1f);
        Assert.Equal(0f, sun.layerShadowCullDistances[piece]);
        Assert.Equal(150f, QualitySettings.shadowDistance);
    }

    [Fact]
    public void LightLimiterPutsBackOnlyItsOwnValues()
    {
        // Both limits start at -1, and the limiter allowing one light sets both to 1.
        LightLod.m_lightLimit = LightLod.m_shadowLimit = -1;
        LightLimiter.On.Value = true;
        LightLimiter.MaxLights.Value = 1;
        Engine.Run(1.1f);
        Assert.Equal((1, 1), (LightLod.m_lightLimit, LightLod.m_shadowLimit));
        LightLod.m_shadowLimit = 5; // the game changes it meanwhile
        // Because the shadow limit was moved to 5 by someone else, turning the limiter off
        // restores only the light limit to -1 and leaves the 5.
        LightLimiter.On.Value = false;
        Engine.Run(1.1f);
        Assert.Equal((-1, 5), (LightLod.m_lightLimit, LightLod.m_shadowLimit));
    }

    [Fact]
    public void DecorCullHidesDistantSmallPieces()
    {
        var cupPrefab = Scene.PiecePrefab("cup", 0.5f);
        var worn = new GameObject("worn"); // the worn look, shown once damaged
        worn.transform.SetParent(cupPrefab.transform, false);
        worn.AddComponent<MeshFilter>().sharedMesh = cupPrefab.GetComponent<MeshFilter>().sharedMesh;
        worn.AddComponent<MeshRenderer>();
        worn.SetActive(false);
        // The cup is built first, so it is instance 0. It and a 3-unit wall stand 100 units from a
        // camera at the origin.
        Scene.Build(cupPrefab, new Vector3(100, 0, 0), 1);
        Scene.Build(Scene.PiecePrefab("wall", 3f), new Vector3(100, 0, 0), 1);
        DecorCull.On.Value = true;
        Engine.Frame();
        var cup = WearNTear.GetAllInstances()[0].GetComponent<MeshRenderer>();
        // At that distance only the small cup is hidden, and moving the camera to 10 units away
        // shows it again.
        Assert.True(cup.forceRenderingOff);
        Assert.False(WearNTear.GetAllInstances()[1].GetComponent<MeshRenderer>().forceRenderingOff);
        Camera.main.transform.position = new Vector3(90, 0, 0);
        Engine.Frame();
        Assert.False(cup.forceRenderingOff);
        // The camera returns so the cup is far again before the feature is switched off; turning
        // it off must show the cup and leave no hidden pieces counted.
        Camera.main.transform.position = Vector3.zero;
        Engine.Frame();
        DecorCull.On.Value = false;
        Engine.Frame();
        Assert.False(cup.forceRenderingOff);
        Assert.Equal(0, DecorCull.HiddenCount);
    }
}
