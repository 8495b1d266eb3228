/*
 * Builds a default test scene, runs a host on it until its far trees are live, and reads the
 * resulting renderer groups back out. A caller can edit the default scene through a callback
 * before it is returned. Start fails the test, reporting the terrain status, if Live never holds.
 * The remaining helpers read profile windows and bands from the groups, and read private plugin
 * fields by reflection.
 */
namespace TreeDistance.Tests;

using System;
using System.Linq;
using System.Reflection;
using GPUInstancerPro;
using TreeDistance.Example;
using UnityEngine;
using Xunit;

// Scenes for the tests and a host started on one.
internal static class World
{
    // Camera in the middle of terrain A (4 km square at the origin), the game's trees to 2.5 km.
    public static Scene Scene(Action<Scene> change = null)
    {
        var scene = new Scene { LodBias = 2f };
        scene.Camera.Position = new[] { 2000f, 100f, 2000f };
        scene.Camera.FarClip = 25000f;
        scene.Trees.Add(new TreeSpec { Name = "Pine", Lods = new[] { 0.5f, 0.1f, 0.001f } });
        scene.Trees.Add(new TreeSpec { Name = "Palm", Kind = "meshLods", Lods = new[] { 0.3f, 0.02f } });
        scene.Trees.Add(new TreeSpec { Name = "Bush", Kind = "noLodGroup" });
        scene.Trees.Add(new TreeSpec { Name = "Rock", Kind = "empty" });
        scene.Terrains.Add(new TerrainSpec
        {
            Name = "A", Size = new[] { 4000f, 300f, 4000f }, Prototypes = new[] { "Pine" }, Trees = new TreeSet { Count = 4000 },
        });
        // The callback runs after every default is added, so it can override or remove any of
        // them; null leaves the scene unchanged.
        change?.Invoke(scene);
        return scene;
    }

    public static Host Start(Scene scene, string terrains = "1 with far trees of 1 loaded")
    {
        var host = new Host(scene);
        // Live needs the Terrains status to match the given text exactly and no Uploading status
        // at all.
        Assert.True(host.RunUntil(() => Live(host, terrains)), "the far trees never went live: " + host.Status("Terrains"));
        return host;
    }

    public static bool Live(Host host, string terrains = "1 with far trees of 1 loaded") =>
        host.Status("Terrains") == terrains && host.Status("Uploading") == null;

    public static GPUIRendererData[] Groups(Host host) => host.Renderers.Values.ToArray();

    public static Vector2 Window(GPUIRendererData group) => group.Prototype.profile.minMaxDistance;

    // Profiles are named "TreeDistance <kind> <hand-off> <band>".
    public static int Band(GPUIRendererData group) => int.Parse(group.Prototype.profile.name.Split(' ').Last());

    /// <summary>
    /// First throws if no group carries that band.
    /// </summary>
    public static Vector2 WindowOf(Host host, int band) => Window(Groups(host).First(g => Band(g) == band));

    public static object Forest(Host host) => Field(host.Plugin, "_forest");

    /// <summary>
    /// Only fields declared on the runtime type itself are found; a missing name gives null, and
    /// GetValue on it throws.
    /// </summary>
    public static object Field(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    /// <summary>
    /// The bound is inclusive: expected 100 and actual 101 passes with the default of 1.
    /// </summary>
    public static void AssertNear(float expected, float actual, float within = 1f) =>
        Assert.True(Math.Abs(expected - actual) <= within, $"expected {expected}, got {actual}");
}
