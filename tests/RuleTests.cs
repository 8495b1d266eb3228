/*
 * Tests the rules that the plug-in's jobs rest on. These are TreeBuild's sorting of trees into
 * rank bands, cells and simple sets on a worker, with cancel and failure, and the Rank hash. They
 * also cover draw-window culling and start distances, the simple renderer's thinning and cap, and
 * the Later queue. The rest handle failed builds, refused renderers, faulty prefabs,
 * TreeKind.Analyze and the upload budget. Some tests build TreeBuild or SimpleRenderer by hand and
 * advance Time themselves; others go through a Host.
 */
namespace TreeDistance.Tests;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GPUInstancerPro;
using GPUInstancerPro.TerrainModule;
using TreeDistance.Example;
using Unity.Collections;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The rules that the jobs rest on.
// The stand-ins keep global state (Time, live objects, GPU Instancer), so tests run one at a time.
[Collection("World")]
public class RuleTests
{
    /// <summary>
    /// Spreads count trees over the unit square with two fractional sequences, at height 0.1 and
    /// unit scale; a build scales these positions by its Size.
    /// </summary>
    private static TreeInstance[] Trees(int count, Func<int, int> prototype) =>
        Enumerable.Range(0, count).Select(i => new TreeInstance
        {
            position = new Vector3((i * 0.618034f) % 1f, 0.1f, (i * 0.381966f + i / (float)count) % 1f),
            widthScale = 1f, heightScale = 1f, prototypeIndex = prototype(i),
        }).ToArray();

    [Fact]
    public void Run_SortsTreesIntoBandsCellsSimpleSetsAndUnused()
    {
        // One kind per mode, by index: 0 GPU, 1 simple, 2 unused.
        var kinds = new[]
        {
            new KindInfo { Mode = KindMode.Gpu, ApplyRotation = true, PrefabScale = Vector3.one },
            new KindInfo { Mode = KindMode.Simple, PrefabScale = Vector3.one },
            new KindInfo { Mode = KindMode.Unused },
        };
        // Prototypes -1 and 4 lie outside the table; 3 maps to no kind.
        var trees = Trees(6000, i => i % 6 - 1);
        var build = new TreeBuild { Size = new Vector3(1000f, 100f, 1000f) };
        // The int array maps prototype to kind: 0→0, 1→1, 2→2 and 3→−1.
        build.Run(trees, new[] { 0, 1, 2, -1 }, kinds, kinds.Select((k, i) => new TreeKind { Index = i, Mode = k.Mode }).ToArray());
        Assert.Null(build.Error);
        // Only prototypes 0 and 1 reach a drawn kind; prototypes 2, 3, −1 and 4 make up the 4000
        // unused.
        Assert.Equal((6000, 1000, 1000, 4000), (build.Trees, build.GpuTrees, build.SimpleTrees, build.Unused));
        Assert.Equal(1000, build.Simple.Single().Count);
        // The band is floor(rank × 8) at the scaled position, clamped to 7; for example, rank 0.3
        // falls in band 2.
        var expected = trees.Where(t => t.prototypeIndex == 0)
                            .GroupBy(t => Math.Min(7, (int)(TreeBuild.Rank(Vector3.Scale(t.position, build.Size)) * 8)))
                            .ToDictionary(g => g.Key, g => g.Count());
        // There is one source per non-empty band, in band order.
        Assert.Equal(expected.OrderBy(p => p.Key), build.Sources.Select(s => new KeyValuePair<int, int>(s.Band, s.Count)));
        foreach (var src in build.Sources)
            Assert.Equal(src.Count, build.CellCounts.Skip(src.Band * 256).Take(256).Sum());
        // This build belongs to no plug-in, so its native arrays are freed by hand.
        build.FreeData();
    }

    [Fact]
    public async Task Run_KeepsNoArraysWhenCancelledOrFailing()
    {
        int live = NativeArray<Matrix4x4>.Live;
        var gpu = new KindInfo { Mode = KindMode.Gpu, PrefabScale = Vector3.one };
        // Two million trees keep the run busy long enough to cancel it midway.
        var trees = Trees(2_000_000, i => i % 2);
        var cancelled = new TreeBuild { Size = new Vector3(1000f, 100f, 1000f) };
        var task = Task.Run(() => cancelled.Run(trees, new[] { 0, 0 }, new[] { gpu }, new[] { new TreeKind() }));
        // Waits until the run has allocated an array, or has finished.
        SpinWait.SpinUntil(() => NativeArray<Matrix4x4>.Live > live || cancelled.Ready);
        // The running worker reads Cancelled and drops everything it has made.
        cancelled.Cancelled = true;
        await task;
        Assert.Empty(cancelled.Sources);
        Assert.Equal(live, NativeArray<Matrix4x4>.Live);

        // The second kind has no TreeKind, so the run fails after the first kind's arrays exist.
        var failed = new TreeBuild { Size = new Vector3(1000f, 100f, 1000f) };
        // Two GPU kinds but one TreeKind: the second lookup throws after the first kind's arrays
        // exist.
        failed.Run(trees.Take(1000).ToArray(), new[] { 0, 1 }, new[] { gpu, gpu }, new[] { new TreeKind() });
        // The exception stays inside Run; its message goes to Error and the build is still marked
        // Ready.
        Assert.Contains("IndexOutOfRange", failed.Error);
        Assert.True(failed.Ready);
        Assert.Empty(failed.Sources);
        Assert.Empty(failed.Simple);
        Assert.Equal(live, NativeArray<Matrix4x4>.Live);
    }

    [Fact]
    public void Rank_DependsOnlyOnXAndZAndSpreadsEvenly()
    {
        float rank = TreeBuild.Rank(new Vector3(12.5f, 0f, 40.25f));
        // The same x and z give the same rank at any height, but swapping x and z does not.
        Assert.Equal(rank, TreeBuild.Rank(new Vector3(12.5f, 300f, 40.25f)));
        Assert.NotEqual(rank, TreeBuild.Rank(new Vector3(40.25f, 0f, 12.5f)));
        var ranks = Enumerable.Range(0, 10000).Select(i => TreeBuild.Rank(new Vector3(i * 0.37f, 0f, i % 97))).ToArray();
        // 0.99999994 is the largest float below 1, so ranks lie in [0, 1).
        Assert.All(ranks, r => Assert.InRange(r, 0f, 0.99999994f));
        // About half of the 10000 points rank under 0.5, within ±3 %.
        Assert.InRange(ranks.Count(r => r < 0.5f), 4700, 5300);
    }

    [Fact]
    public void Window_CullsBandsWhereTheGameTreesAreOffOrStartPastTheFarDistance()
    {
        var scene = World.Scene(s =>
        {
            s.Managers.Add(new ManagerSpec { Name = "M", Distance = 2500f, Prototypes = new[] { "Pine" } });
            s.Terrains[0].Manager = "M";
        });
        using var host = World.Start(scene);
        host.Manager("M").enabled = false;
        host.Frames(31);
        // A window of (1e8, 1e8) starts and ends beyond any view, so the group draws nothing but
        // keeps its data.
        Assert.All(World.Groups(host), g => Assert.Equal(new Vector2(1e8f, 1e8f), World.Window(g)));
        Assert.Equal("- (game trees off)", host.Status("Hand-off"));
        host.Manager("M").enabled = true;
        // With the far distance at 4 km and the game's trees at 5 km, the bands would start past
        // their end, so they are culled too.
        host.Set("FarDistanceKm", "4");
        host.SetGameTreeDistance(5000f);
        host.Frames(1);
        Assert.All(World.Groups(host), g => Assert.Equal(new Vector2(1e8f, 1e8f), World.Window(g)));
    }

    [Fact]
    public void Start_IsTheNearestOfTheGamesDistanceTheKindsOwnLodsAndTheSetHandOff()
    {
        // Pine's own LODs end at 10 m × bias 2 / (2 tan 30° × 0.01) = 1732 m. The manager's
        // profile doubles its LOD bias for GPU Instancer's trees only.
        var scene = World.Scene(s =>
        {
            s.Trees[0].Lods = new[] { 0.5f, 0.01f };
            s.Managers.Add(new ManagerSpec { Name = "M", Distance = 5000f, LodBiasAdjust = 2f, Prototypes = new[] { "Pine" } });
            s.Terrains.Add(new TerrainSpec
            {
                Name = "B", Position = new[] { 4000f, 0f, 0f }, Manager = "M", Prototypes = new[] { "Pine" }, Trees = new TreeSet { Count = 500 },
            });
        });
        using var host = World.Start(scene, "2 with far trees of 2 loaded");
        // Returns the start of the first group whose profile name holds the marker: " u" for Unity
        // terrain trees, " g" for GPU Instancer's.
        float Start(string handOff) => World.Groups(host).First(g => g.Prototype.profile.name.Contains(handOff)).Prototype.profile.minMaxDistance.x;
        // Unity trees start at 95 % of Pine's own LOD end, 1732 m, which is nearer than the game's
        // distance.
        World.AssertNear(1732.05f * 0.95f, Start(" u"));
        // GPU Instancer trees use the doubled bias, 3464 m, which is still nearer than 5000 m.
        World.AssertNear(3464.1f * 0.95f, Start(" g"));
        // 3 km is nearer than 3464 m only for GPU Instancer's trees, so only they move to 2850 m.
        host.Set("HandOffKm", "3");
        host.Frames(1);
        World.AssertNear(1732.05f * 0.95f, Start(" u"));
        World.AssertNear(2850f, Start(" g"));
    }

    [Fact]
    public void Start_OfTypesWithoutABillboardIsTheTerrainsBillboardDistance()
    {
        var scene = World.Scene(s =>
        {
            s.Terrains[0].Prototypes = new[] { "Bush" };
            // Bush has no billboard, so its far trees start at 95 % of 400 m, which is 380 m.
            s.Terrains[0].BillboardDistance = 400f;
        });
        using var host = new Host(scene);
        // Density 1 thins nothing, so exactly the trees beyond 380 m must be drawn.
        host.Set("FarDensity", "1");
        Assert.True(host.RunUntil(() => World.Live(host)));
        host.Frames(130);
        var origin = host.Terrain("A").transform.position;
        var eye = Camera.main.transform.position;
        // Counts the trees at least 380 m from the camera, measured in world space.
        int expected = host.Terrain("A").terrainData.treeInstances.Count(t =>
        {
            var p = Vector3.Scale(t.position, host.Terrain("A").terrainData.size);
            float dx = origin.x + p.x - eye.x, dy = origin.y + p.y - eye.y, dz = origin.z + p.z - eye.z;
            return dx * dx + dy * dy + dz * dz >= 380f * 380f;
        });
        Assert.Equal(expected, Graphics.DrawnInstances);
    }

    [Fact]
    public void SimpleRenderer_ThinsCapsBatchesAndSkipsWhatIsNotFinite()
    {
        using var host = new Host(World.Scene());
        // A simple kind with one mesh part, drawn at each tree's own matrix.
        var kind = new TreeKind
        {
            Mode = KindMode.Simple,
            Parts = new[] { new SimplePart { Mesh = new Mesh(), Material = new Material(Shader.Find("Tree")), IdentityOffset = true } },
        };
        // 3000 trees on a ring 1 km around the camera, and one at NaN.
        const int n = 3000;
        // Index n is the extra tree at NaN.
        var set = new SimpleSet { Kind = kind, Count = n + 1, Position = new Vector3[n + 1], Local = new Matrix4x4[n + 1], Rank = new float[n + 1] };
        for (int i = 0; i <= n; i++)
        {
            var p = i < n ? new Vector3(1000f * (float)Math.Cos(i), 0f, 1000f * (float)Math.Sin(i)) : new Vector3(float.NaN, 0f, 0f);
            (set.Position[i], set.Local[i], set.Rank[i]) = (p, Matrix4x4.Translate(p), TreeBuild.Rank(p));
        }
        var build = new TreeBuild { Simple = new[] { set } };
        var terrain = host.Terrain("A");
        var camera = Camera.main;
        camera.transform.position = Vector3.zero;
        var renderer = new SimpleRenderer();
        // Each call advances one frame and 3 s, then updates with a 500 m fade start, a 1500 m far
        // distance, and the given density and cap.
        void Draw(float density, int cap)
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += 3f;
            renderer.Update(camera, () => new[] { (terrain, build, "h") }, new List<TreeKind> { kind }, (k, h) => 500f, 1500f, density, cap);
        }
        // Counts the finite trees ranked below keep, which are the ones that thinning keeps.
        int Below(float keep) => set.Rank.Take(n).Count(r => r < keep);

        Draw(1f, 50000);
        // All 3000 finite trees are drawn in three batches, and the NaN tree is skipped.
        Assert.Equal((n, 3, n), (renderer.Drawn, Graphics.DrawCalls, Graphics.DrawnInstances));
        // Halfway from 500 m to 1500 m, density 0.2 keeps 1 - 0.8 × 0.5 = 60 %.
        Draw(0.2f, 50000);
        // Thinning keeps by rank, so exactly the trees ranked under 0.6 remain.
        Assert.Equal(Below(0.6f), renderer.Drawn);
        // Over the cap: the hard limit first, then every tree thinned in proportion.
        Draw(1f, 1000);
        // The first frame over the cap stops at the hard limit of 1000.
        Assert.Equal(1000, renderer.Drawn);
        Draw(1f, 1000);
        // The next frame keeps ranks below 1000 / 3001, a fraction that counts the NaN tree, and
        // never more than the cap.
        Assert.Equal(Math.Min(1000, Below(1000f / (n + 1))), renderer.Drawn);
        // With the camera at NaN no distance is finite, so nothing is drawn.
        camera.transform.position = new Vector3(float.NaN, 0f, 0f);
        Draw(1f, 1000);
        Assert.Equal(0, Graphics.DrawCalls);
    }

    [Fact]
    public void Later_RunsTwoFramesOnInQueueOrder()
    {
        var ran = new List<int>();
        // Run queues an action, and Tick runs the ones queued two frames earlier.
        Later.Run(() => ran.Add(1));
        Later.Run(() => ran.Add(2));
        Time.frameCount++;
        Later.Tick();
        // One frame later is too early.
        Assert.Empty(ran);
        Time.frameCount++;
        Later.Tick();
        Assert.Equal(new[] { 1, 2 }, ran);
        Later.Run(() => ran.Add(3));
        // Tick(true) runs whatever is queued at once.
        Later.Tick(true);
        Assert.Equal(new[] { 1, 2, 3 }, ran);
    }

    [Fact]
    public void FailedBuild_IsLoggedOnceAndNotRetriedUntilTheTreesChange()
    {
        using var host = World.Start(World.Scene());
        var forest = World.Forest(host);
        var keys = host.Renderers.Keys.ToArray();
        host.ReplaceTrees("A", new TreeSet { Count = 3000, Seed = 5 });
        // Waits for the forest's _building field to hold the build for the new trees.
        Assert.True(host.RunUntil(() => World.Field(forest, "_building") != null));
        var build = (TreeBuild)World.Field(forest, "_building");
        // The build's Token is a Unity object that must be destroyed once the build fails.
        var token = build.Token;
        SpinWait.SpinUntil(() => build.Ready);
        // As if the worker had thrown.
        build.Error = "test failure";
        // 300 frames show that the failure is logged once and the same trees are not retried.
        host.Frames(300);
        Assert.Single(host.Lines, l => l.EndsWith("Terrain 'A': building its far trees failed: test failure"));
        Assert.False(token, "the failed build's token object is still alive");
        // The old groups stay up after the failure.
        Assert.Equal(keys, host.Renderers.Keys);
        // New trees lift the block, so the terrain builds again.
        host.ReplaceTrees("A", new TreeSet { Count = 2000, Seed = 6 });
        Assert.True(host.RunUntil(() => World.Live(host) && !host.Renderers.Keys.Intersect(keys).Any()));
    }

    [Fact]
    public void RefusedRenderer_MarksItsGroupFailed()
    {
        using var host = new Host(World.Scene());
        // Waits until Pine has been analyzed, which happens before any upload.
        Assert.True(host.RunUntil(() => host.Lines.Any(l => l.Contains("Tree type 'Pine'"))));
        // Without its LOD group data, GPU Instancer refuses the renderer at upload.
        foreach (var data in Object.FindObjectsByType<GPUILODGroupData>(FindObjectsSortMode.None))
            Object.Destroy(data);
        Assert.True(host.RunUntil(() => World.Live(host)));
        // The refused group is dropped, logged once and counted as 0 on the GPU.
        Assert.Empty(host.Renderers);
        Assert.Single(host.Lines, l => l.Contains("Couldn't upload far trees 'Pine' (band") && l.Contains("GPU Instancer refused the renderer"));
        Assert.Equal("0 (1 tree type(s))", host.Status("Far trees on GPU"));
    }

    [Fact]
    public void PrefabThatThrowsWhileAnalyzed_StillGetsAKind()
    {
        var scene = World.Scene(s =>
        {
            s.Terrains[0].Prototypes = new[] { "Pine", "Palm" };
            s.Terrains[0].Trees.Prototypes = new[] { 0, 1 };
        });
        using var host = new Host(scene);
        // A null materials array on Palm's last renderer makes its analysis throw.
        host.Prefab("Palm").GetComponentsInChildren<MeshRenderer>().Last().sharedMaterials = null;
        host.Set("DetailedLog", "true");
        Assert.True(host.RunUntil(() => World.Live(host)));
        int palms = host.Terrain("A").terrainData.treeInstances.Count(t => t.prototypeIndex == 1);
        Assert.Contains(host.Lines, l => l.Contains("Couldn't look at tree type 'Palm'"));
        Assert.Contains(host.Lines, l => l.Contains("Tree type 'Palm' (#1): Unused, error: "));
        // The palms count as having no far model, and the rest as impostors in 8 groups.
        Assert.Contains(host.Lines, l => l.Contains($"{4000 - palms:N0} far impostors in 8 group(s), 0 simple, {palms:N0} without a far model"));
    }

    [Fact]
    public void Analyze_GivesEachPrefabItsModeCullDistanceAndBrightness()
    {
        var scene = World.Scene(s =>
        {
            // Scale 2 on y makes 2 the largest axis, which the cull distance uses.
            s.Trees[0].Scale = new[] { 1f, 2f, 1f };
            s.Trees[0].Lods = new[] { 0.5f, 0.01f };
            s.Managers.Add(new ManagerSpec { Name = "M", LodBiasAdjust = 1.5f, Prototypes = new[] { "Pine" } });
        });
        using var host = new Host(scene);
        var managers = new List<GPUITreeManager> { host.Manager("M") };
        // Analyzes a prefab as prototype 0, with the given GPU Instancer flag and manager M's LOD
        // bias adjustment of 1.5.
        TreeKind Kind(string name, bool gpu) => TreeKind.Analyze(0, host.Prefab(name), gpu, managers);

        var pine = Kind("Pine", true);
        Assert.Equal((KindMode.Gpu, true, false, 1.5f), (pine.Mode, pine.ApplyRotation, pine.MeshOnly, pine.LodBiasAdjust));
        // The LOD data holds only the last LOD's renderer.
        Assert.Equal("Pine LOD1", pine.LodData.renderers.Single().name);
        // size 10 × largest scale 2 × bias 2 × adjustment 1.5 / (2 tan 30° × 0.01)
        World.AssertNear(60f / (2f * (float)Math.Tan(Math.PI / 6) * 0.01f), pine.CullDistance(2f, 60f));
        // Without GPU Instancer, the same prefab falls back to switching off at its distant LOD.
        Assert.Equal(KindMode.OffDistantLod, Kind("Pine", false).Mode);
        Assert.Equal(KindMode.Unused, Kind("Rock", true).Mode);

        var palm = Kind("Palm", true);
        Assert.Equal((KindMode.Simple, 1, 1f), (palm.Mode, palm.Parts.Length, palm.LodBiasAdjust));
        // Brightness 1.5 puts in a brighter material and returns true; the checked red channel is
        // 0.45.
        Assert.True(palm.UpdateBrightness(1.5f));
        Assert.Equal(0.45f, palm.Parts[0].Material.color.r, 3);
        Assert.True(palm.UpdateBrightness(1f));
        // At brightness 1 the part goes back to the very same original material.
        Assert.Same(palm.Parts[0].Original, palm.Parts[0].Material);

        var bush = Kind("Bush", true);
        Assert.Equal((KindMode.Simple, false, true), (bush.Mode, bush.ApplyRotation, bush.MeshOnly));
        // Bush's part is drawn with an offset of 0.5 up on y, not at the identity.
        Assert.Equal((false, 0.5f), (bush.Parts[0].IdentityOffset, bush.Parts[0].Offset.m13));
        // Bush has no LOD end, so its cull distance is infinite.
        Assert.Equal(float.PositiveInfinity, bush.CullDistance(2f, 60f));
    }

    [Fact]
    public void Upload_StaysWithinTheBudgetShowsAGroupOnlyWhenWholeAndFollowsItsTerrain()
    {
        // 200000 trees make the upload span many frames at 1 MB each.
        var scene = World.Scene(s => s.Terrains[0].Trees.Count = 200000);
        using var host = new Host(scene);
        host.Set("UploadBudgetMb", "1");
        // The Uploading row exists only while groups are still being sent.
        Assert.True(host.RunUntil(() => host.Status("Uploading") != null));
        // Moved while uploading: the groups still to come get the whole offset once they are in.
        host.Terrain("A").transform.position = new Vector3(100f, 0f, 0f);
        var left = new List<double>();
        while (host.Status("Uploading") is string row)
        {
            // The first word of the row is the amount left to send.
            left.Add(double.Parse(row.Split(' ')[0]));
            // A group shows either none of its trees or all of them, never part.
            Assert.All(World.Groups(host), g => Assert.True(g.InstanceCount == 0 || g.InstanceCount == g.Matrices.Length));
            host.Frames(1);
        }
        Assert.True(left.Count >= 10, $"uploaded in {left.Count} frames");
        // Each frame sends at most the 1 MB budget, allowing 15 % slack.
        Assert.All(left.Zip(left.Skip(1), (a, b) => a - b), sent => Assert.InRange(sent, 0.0, 1.15));
        Assert.All(World.Groups(host), g => Assert.Equal(g.Matrices.Length, g.InstanceCount));
        // After the move, every tree lies between 100 m and 4100 m on x.
        Assert.All(World.Groups(host).SelectMany(g => g.Matrices), m => Assert.InRange(m.m03, 100f, 4100f));
    }
}
