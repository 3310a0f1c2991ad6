// The example's scene: the game's managers, a camera, the sun, a local player and building pieces,
// made of the stand-in game's classes.
using UnityEngine;

public static class Scene
{
    public static Player Player;

    /// <summary>The world as a game with a local player has it.</summary>
    public static void World(bool dedicated = false)
    {
        var game = new GameObject("_GameMain");
        var net = game.AddComponent<ZNet>();
        net.m_isDedicated = dedicated;
        game.AddComponent<ZoneSystem>();
        game.AddComponent<ZNetScene>();
        game.AddComponent<MonoUpdaters>();
        game.AddComponent<WearNTearUpdater>();
        game.AddComponent<ClutterSystem>();
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.shadows = LightShadows.Soft;
        game.AddComponent<EnvMan>().m_dirLight = sun;
        if (dedicated) return;
        new GameObject("Main Camera").AddComponent<Camera>();
        var p = new GameObject("Player");
        p.AddComponent<ZNetView>().GetZDO().Persistent = false; // players aren't kept in the world
        Player = p.AddComponent<Player>();
        Player.m_localPlayer = Player;
    }

    /// <summary>A prefab of a building piece: a box mesh of the given size with a renderer.</summary>
    public static GameObject PiecePrefab(string name, float size)
    {
        var go = GameObject.Prefab(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        var mesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, Vector3.one * size) };
        float h = size / 2;
        mesh.vertices = new[] { new Vector3(-h, -h, -h), new Vector3(h, h, h) };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = new Material { name = "wood", shader = new Shader { name = "Custom/Piece" } };
        r.isVisible = true;
        ZNetScene.instance?.m_prefabs.Add(go);
        return go;
    }

    /// <summary>Builds a square wall of pieces around the point, as a player places them.</summary>
    public static void Build(GameObject prefab, Vector3 at, int count, float spacing = 2f)
    {
        int side = Mathf.CeilToInt(Mathf.Max(1f, (float)System.Math.Sqrt(count)));
        for (int i = 0; i < count; i++)
            Object.Instantiate(prefab, at + new Vector3(i % side * spacing, 0, i / side * spacing), Quaternion.identity);
    }
}
