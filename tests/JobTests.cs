/*
 * Drives the plug-in end to end through a Host built from a World scene, with one test per job the
 * plug-in does. Most tests call World.Start, which returns once the forest is live. They then
 * change a setting, the scene or the flight through the host, advance frames, and read back the
 * GPU groups and their draw windows, the log lines and the status rows. Each host is disposed at
 * the end, so every test starts with no plug-in loaded.
 */
namespace TreeDistance.Tests;

using System.Linq;
using Assets.Scripts.Environment.Vegetation;
using GPUInstancerPro;
using GPUInstancerPro.TerrainModule;
using HarmonyLib;
using TreeDistance.Example;
using Unity.Collections;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// One test for each job of ../shared/SCOPE.md, through the plug-in as the host joins it.
// The stand-ins keep global state (Time, live objects, GPU Instancer), so tests run one at a time.
[Collection("World")]
public class JobTests
{
    [Fact]
    public void Load_BindsTheSettingsPatchesTheGameAndLogs()
    {
        using var host = new Host(World.Scene());
        // Loading logs one line under the plug-in's own source tag, and the exact text, padded
        // level included, is matched.
        Assert.Contains("[Info   : Tree Distance] Tree Distance loaded.", host.Lines);
        // The keys are compared in order, so adding, removing or reordering a setting breaks this
        // assertion.
        Assert.Equal(
            new[] { "Enabled", "FarDistanceKm", "FarDensity", "Brightness", "HandOffKm", "RealTreeDistanceKm", "SimpleTreeCap", "UploadBudgetMb", "DetailedLog" },
            host.Plugin.Config.Values.Select(e => e.Definition.Key));
        // 50 km is out of range; reading back 30 shows the value is clamped at 30 km, not
        // rejected.
        host.Set("FarDistanceKm", "50");
        Assert.Equal(30f, host.Plugin.Config.Values.First(e => e.Definition.Key == "FarDistanceKm").BoxedValue);
        // The plug-in's Harmony id must own a patch on SetTreeDistance;
        // GameTreeDistance_IsOverriddenAtOnceAndAfterEverySetTreeDistance relies on that patch.
        var patches = Harmony.GetPatchInfo(typeof(GpuiTreeConfigurationScript).GetMethod("SetTreeDistance"));
        Assert.Contains(Plugin.Guid, patches.Owners);
    }

    [Fact]
    public void TerrainTrees_GetImpostorBandsFromTheHandOffToTheFarDistance()
    {
        using var host = World.Start(World.Scene());
        var groups = World.Groups(host);
        // The default scene's one terrain gets 8 groups, one per rank band, and together they hold
        // all 4000 trees.
        Assert.Equal(8, groups.Length);
        Assert.Equal(4000, groups.Sum(g => g.InstanceCount));
        // Every band starts 5 % before the game's 2.5 km; those within the 35 % density reach
        // 12 km, the others end earlier, thinning the forest toward the far distance.
        Assert.All(groups, g => World.AssertNear(2375f, World.Window(g).x));
        // The ends follow 2500 + 9500 × (1 − mid rank of band) / (1 − 0.35), capped at 12000. Band
        // 2 has mid rank 0.3125 and would pass 12000, so it is capped. Band 3 (mid rank 0.4375)
        // ends near 10.7 km, and band 7 (mid rank 0.9375) ends near 3.4 km.
        Assert.Equal(12000f, World.WindowOf(host, 2).y);
        World.AssertNear(2500f + 9500f * 0.5625f / 0.65f, World.WindowOf(host, 3).y);
        World.AssertNear(2500f + 9500f * 0.0625f / 0.65f, World.WindowOf(host, 7).y);
        // Translations stay within terrain A's 4000 m at the origin, so the matrices hold world
        // positions.
        Assert.All(groups.SelectMany(g => g.Matrices), m => Assert.InRange(m.m03, 0f, 4000f));
    }

    [Fact]
    public void GpuInstancerTrees_WaitUntilLoadedAndShareTheirManagersHandOff()
    {
        // Terrain A and an unloaded terrain B share manager M at 3000 m, so both should get the
        // same hand-off.
        var scene = World.Scene(s =>
        {
            s.Managers.Add(new ManagerSpec { Name = "M", Distance = 3000f, Prototypes = new[] { "Pine" } });
            s.Terrains[0].Manager = "M";
            s.Terrains.Add(new TerrainSpec
            {
                Name = "B", Position = new[] { 4000f, 0f, 0f }, Manager = "M", Loaded = false,
                Prototypes = new[] { "Pine" }, Trees = new TreeSet { Count = 3000, Seed = 2 },
            });
        });
        using var host = World.Start(scene, "1 with far trees of 2 loaded");
        // While B's tree instances are not loaded, 120 frames must still leave only A's 8 groups.
        host.Frames(120);
        Assert.Equal(8, host.Renderers.Count);
        // Setting the loaded flag is the only change that lets B in.
        host.Terrain("B").GetComponent<GPUITerrain>().IsTreeInstancesLoaded = true;
        Assert.True(host.RunUntil(() => World.Live(host, "2 with far trees of 2 loaded")));
        var groups = World.Groups(host);
        Assert.Equal(16, groups.Length);
        // There are 16 groups but only 8 profiles, so groups with the same hand-off and band share
        // a profile.
        Assert.Equal(8, groups.Select(g => g.Prototype.profile).Distinct().Count());
        // 2850 is 95 % of the manager's 3000 m.
        Assert.All(groups, g => World.AssertNear(2850f, World.Window(g).x));
    }

    [Fact]
    public void SimpleTrees_AreDrawnCappedAndRunWithoutGpuInstancer()
    {
        var scene = World.Scene(s =>
        {
            // GPU Instancer is absent while a tree manager is listed, which makes the plug-in wait
            // for it before going on.
            s.GpuInstancer = false;
            s.Managers.Add(new ManagerSpec { Name = "M", Prototypes = new[] { "Pine" } });
            s.Terrains[0].Prototypes = new[] { "Pine", "Bush" };
            s.Terrains[0].Trees = new TreeSet { Count = 6000, Prototypes = new[] { 0, 1 } };
        });
        using var host = new Host(scene);
        // The cap is set before the first frame, so the first simple draw already obeys 500.
        host.Set("SimpleTreeCap", "500");
        // With tree managers about, GPU Instancer gets 25 s to start.
        host.Frames(1440);
        // After 1440 frames the wait has not yet run out.
        Assert.Equal("Waiting for the game's tree renderer", host.Status("Status"));
        Assert.True(host.RunUntil(() => World.Live(host)));
        host.Frames(10);
        Assert.Equal("Running (simple renderer only)", host.Status("Status"));
        Assert.Contains(host.Lines, l => l.Contains("Tree type 'Pine' (#0): OffDistantLod"));
        // The lower bound catches a renderer that draws nothing; the upper bound is the cap.
        Assert.InRange(Graphics.DrawnInstances, 100, 500);
        // The row repeats the drawn count and the cap, and counts only one simple type.
        Assert.Equal($"{Graphics.DrawnInstances} of 500 max (1 type(s))", host.Status("Simple far trees"));
    }

    [Fact]
    public void LiveSettings_MoveTheBandsWithoutARebuild()
    {
        // The 20 km far clip is set so that the far-clip limit, not the 30 km setting, decides the
        // far distance.
        using var host = World.Start(World.Scene(s => s.Camera.FarClip = 20000f));
        var keys = host.Renderers.Keys.ToArray();
        // The three settings change together and need only one frame to take effect.
        host.Set("FarDistanceKm", "30");
        host.Set("FarDensity", "1");
        host.Set("HandOffKm", "1");
        host.Frames(1);
        // 19.6 km is 98 % of the 20000 m far clip, which wins over 30 km.
        Assert.Equal("19.6 km (camera's far clip)", host.Status("Far distance"));
        // At density 1 no band is thinned, so every band starts at 95 % of the 1 km hand-off and
        // ends at the far distance.
        Assert.All(World.Groups(host), g => World.AssertNear(950f, World.Window(g).x));
        Assert.All(World.Groups(host), g => World.AssertNear(19600f, World.Window(g).y));
        // The keys are unchanged, so the groups were retuned in place and not rebuilt.
        Assert.Equal(keys, host.Renderers.Keys);
        host.Set("DetailedLog", "true");
        // With the detailed log on, the rebuild logs each terrain going live, with its count in
        // thousands format.
        host.Action("Rebuild Far Forest");
        Assert.True(host.RunUntil(() => host.Lines.Any(l => l.EndsWith("Terrain 'A': far trees live (4,000 on the GPU)."))));
    }

    [Fact]
    public void Brightness_CopiesTheImpostorPictureAfterThreeQuartersOfASecond()
    {
        using var host = World.Start(World.Scene());
        // The _Albedo override holds the brightened copy of the impostor texture.
        int albedo = Shader.PropertyToID("_Albedo");
        host.Set("Brightness", "1.5");
        // There is no override after 40 frames but there is one after 50, which brackets the
        // three-quarter-second wait after a change.
        host.Frames(40);
        Assert.All(World.Groups(host), g => Assert.Empty(g.Overrides));
        host.Frames(10);
        Assert.All(World.Groups(host), g => Assert.True(g.Overrides.ContainsKey(albedo)));
        var copy = (Texture2D)World.Groups(host)[0].Overrides[albedo];
        // The copy is not CPU-readable either, so it is read back through a render texture.
        var rt = RenderTexture.GetTemporary(copy.width, copy.height, 0);
        Graphics.Blit(copy, rt);
        RenderTexture.active = rt;
        var read = new Texture2D(copy.width, copy.height, TextureFormat.RGBA32, false);
        read.ReadPixels(new Rect(0f, 0f, copy.width, copy.height), 0, 0);
        // The first pixel is checked exactly, which pins the brightness scaling of the copy.
        Assert.Equal(new Color32(90, 180, 75, 255), read.GetPixels32()[0]);
        host.Set("Brightness", "1");
        // Back at 1, the overrides are dropped and the copy is destroyed; Unity's bool on a
        // destroyed object then reads false.
        host.Frames(50);
        Assert.All(World.Groups(host), g => Assert.Empty(g.Overrides));
        Assert.False(copy);
    }

    /// <summary>
    /// Builds a scene whose terrain A uses tree manager M at the game's 2500 m, for tests that read
    /// the manager profile's distance.
    /// </summary>
    private static Scene ManagedScene() => World.Scene(s =>
    {
        s.Managers.Add(new ManagerSpec { Name = "M", Distance = 2500f, Prototypes = new[] { "Pine" } });
        s.Terrains[0].Manager = "M";
    });

    [Fact]
    public void Enabled_OffRemovesEveryFarTreeAndGivesBackTheGamesDistance()
    {
        using var host = World.Start(ManagedScene());
        // The profile's minMaxDistance.y is the game's real tree distance, which the plug-in
        // overrides.
        var profile = host.Manager("M").GetPrototype(0).profile;
        host.Set("RealTreeDistanceKm", "6");
        // Disabling acts inside Set, without a frame: all groups go and the game's 2500 m comes
        // back.
        host.Set("Enabled", "false");
        Assert.Empty(host.Renderers);
        Assert.Equal(2500f, profile.minMaxDistance.y);
        host.Frames(1);
        Assert.Equal("Off", host.Status("Status"));
        host.Set("Enabled", "true");
        // Enabling again reapplies 6 km at once, while the far forest is rebuilt over later
        // frames.
        Assert.Equal(6000f, profile.minMaxDistance.y);
        Assert.True(host.RunUntil(() => World.Live(host)));
    }

    [Fact]
    public void GameTreeDistance_IsOverriddenAtOnceAndAfterEverySetTreeDistance()
    {
        using var host = World.Start(ManagedScene());
        var profile = host.Manager("M").GetPrototype(0).profile;
        // The override applies as soon as the setting changes.
        host.Set("RealTreeDistanceKm", "6");
        Assert.Equal(6000f, profile.minMaxDistance.y);
        // A later SetTreeDistance from the game is overridden again, so 6000 stays and the game's
        // 4000 is remembered.
        host.SetGameTreeDistance(4000f);
        Assert.Equal(6000f, profile.minMaxDistance.y);
        host.Frames(1);
        Assert.Equal("6.0 km", host.Status("Hand-off"));
        // The hand-off follows the overridden 6 km, so the bands start at 5700.
        Assert.All(World.Groups(host), g => World.AssertNear(5700f, World.Window(g).x));
        // 0 turns the override off and restores the game's latest distance, 4000, not its starting
        // 2500.
        host.Set("RealTreeDistanceKm", "0");
        Assert.Equal(4000f, profile.minMaxDistance.y);
    }

    [Fact]
    public void ChangingWorld_MovedChangedAndUnloadedTerrains()
    {
        using var host = World.Start(World.Scene());
        // These are the expected x translations after moving the terrain 100 m along x.
        var before = World.Groups(host).SelectMany(g => g.Matrices).Select(m => m.m03 + 100f).ToArray();
        host.Terrain("A").transform.position = new Vector3(100f, 0f, 0f);
        // One frame is enough: moving a terrain shifts its matrices without a rebuild.
        host.Frames(1);
        Assert.Equal(before, World.Groups(host).SelectMany(g => g.Matrices).Select(m => m.m03));

        var keys = host.Renderers.Keys.ToArray();
        // New trees start a background build, and for 90 frames the old groups stay drawn.
        host.ReplaceTrees("A", new TreeSet { Count = 3000, Seed = 7 });
        host.Frames(90);
        Assert.Equal(keys, host.Renderers.Keys);
        // Once live, every group is new and no old key is reused.
        Assert.True(host.RunUntil(() => World.Live(host) && !host.Renderers.Keys.Intersect(keys).Any()));
        Assert.Equal("3,000 (1 tree type(s))", host.Status("Far trees on GPU"));

        Object.Destroy(host.Terrain("A").gameObject);
        // Destroying the terrain's object releases its groups within 120 frames.
        Assert.True(host.RunUntil(() => host.Renderers.Count == 0, 120));
        Assert.Equal("0 with far trees of 0 loaded", host.Status("Terrains"));
    }

    [Fact]
    public void ChangingWorld_SkipsIslandsWithTheirOwnFarTreesAndFollowsANewFlight()
    {
        // The Modded terrain carries its own billboard renderer, so it counts as loaded but is
        // left alone.
        var scene = World.Scene(s => s.Terrains.Add(new TerrainSpec
        {
            Name = "Modded", Position = new[] { -4000f, 0f, 0f }, Billboard = true,
            Prototypes = new[] { "Pine" }, Trees = new TreeSet { Count = 100 },
        }));
        using var host = World.Start(scene, "1 with far trees of 2 loaded");
        Assert.Contains("[Info   : Tree Distance] Terrain 'Modded': skipped (it already has its own far-tree renderer, IslandBillboardRenderer).", host.Lines);
        // A new flight tears the forest down on the next frame; the log names the cause and the
        // groups released.
        host.NewFlight();
        host.Frames(1);
        Assert.Contains("[Info   : Tree Distance] Far forest removed (flight scene changed); 8 GPU group(s) released.", host.Lines);
        Assert.Empty(host.Renderers);
        // The forest comes back for the new flight and again skips the Modded terrain.
        Assert.True(host.RunUntil(() => World.Live(host, "1 with far trees of 2 loaded")));
    }

    [Fact]
    public void StatusRows_DescribeTheForest()
    {
        var scene = World.Scene(s =>
        {
            s.Terrains[0].Prototypes = new[] { "Pine", "Bush" };
            s.Terrains[0].Trees.Prototypes = new[] { 0, 1 };
        });
        using var host = new Host(scene);
        host.Frames(1);
        // Until the flight is live there is only the Status row.
        Assert.Equal(new[] { ("Status", "Waiting for the flight to load") }, host.Status());
        Assert.True(host.RunUntil(() => World.Live(host)));
        Assert.Equal("Tree Distance", host.Tab);
        // The row order is fixed, so the keys are compared in order.
        Assert.Equal(
            new[] { "Status", "Hand-off", "Far distance", "Terrains", "Far trees on GPU", "Drawn now (est.)", "Simple far trees", "CPU", "Memory" },
            host.Status().Select(r => r.Key));
        Assert.Equal("2.5 km", host.Status("Hand-off"));
        // Two prototypes are planted, yet only one tree type is counted on the GPU.
        Assert.Equal($"{World.Groups(host).Sum(g => g.InstanceCount):N0} (1 tree type(s))", host.Status("Far trees on GPU"));
    }

    [Fact]
    public void RebuildAction_TearsDownAndSetsUpWithoutTheLoadDelay()
    {
        using var host = World.Start(World.Scene());
        // The action tears the forest down inside the call.
        host.Action("Rebuild Far Forest");
        Assert.Contains("[Info   : Tree Distance] Far forest removed (rebuild requested); 8 GPU group(s) released.", host.Lines);
        Assert.Empty(host.Renderers);
        host.Frames(1);
        // The second setup line comes after one frame, because a rebuild skips the load delay.
        Assert.Equal(2, host.Lines.Count(l => l.Contains("Set up for this flight")));
        Assert.True(host.RunUntil(() => World.Live(host)));
    }

    [Fact]
    public void ReportAction_WritesHandOffsBandsAndTerrains()
    {
        using var host = World.Start(World.Scene());
        int from = host.Lines.Count;
        host.Action("Write Report To Log");
        // Keeps only the lines this action wrote, with the log prefix stripped.
        var report = host.Lines.Skip(from).Select(l => l.Substring("[Info   : Tree Distance] ".Length)).ToList();
        Assert.Equal("===== Tree Distance report =====", report[0]);
        Assert.Equal("===== end of report =====", report[^1]);
        // The hand-off name 'u2500b300' matches Unity terrain trees at the game's 2.5 km and types
        // without a billboard starting at the terrain's 0.3 km.
        Assert.Contains("Hand-off 'u2500b300': Unity terrain trees, game distance 2.50 km (types without a billboard: 0.30 km).", report);
        // These are the bands from the band test rounded to 0.1 km, so 2375 m shows as 2.4.
        Assert.Contains("   on 'u2500b300': bands (km) 2.4-12.0 2.4-12.0 2.4-12.0 2.4-10.7 2.4-8.9 2.4-7.1 2.4-5.2 2.4-3.4", report);
        Assert.Contains(report, l => l.StartsWith("Terrain 'A': u, 4,000 trees, 4,000 on GPU in 8 group(s), 0 simple"));
    }

    [Fact]
    public void Shutdown_ReleasesGroupsProfilesAndKinds()
    {
        // The native matrix array count before the host exists, so shutdown can be shown to free
        // every array it made.
        int arrays = NativeArray<Matrix4x4>.Live;
        using var host = World.Start(World.Scene());
        // Shutdown must release the groups, their parameter buffers, the TreeDistance profiles,
        // the LOD group data and the native arrays.
        host.Shutdown();
        Assert.Contains("[Info   : Tree Distance] Far forest removed (plugin destroyed); 8 GPU group(s) released.", host.Lines);
        Assert.Empty(host.Renderers);
        Assert.DoesNotContain(GPUIRenderingSystem.Instance.ParameterBufferIndexes.Keys, k => k.name.StartsWith("TreeDistance"));
        Assert.DoesNotContain(Object.FindObjectsByType<GPUIProfile>(FindObjectsSortMode.None), p => p.name.StartsWith("TreeDistance"));
        Assert.Empty(Object.FindObjectsByType<GPUILODGroupData>(FindObjectsSortMode.None));
        Assert.Equal(arrays, NativeArray<Matrix4x4>.Live);
    }
}
