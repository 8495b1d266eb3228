/*
 * Builds a small game world from a Scene description, loads the TreeDistance plug-in into it and
 * drives it frame by frame. The constructor works in a fixed order. It destroys every live object
 * and hooks the BepInEx log, then adds the plug-in, whose Awake runs at once. After that it sets
 * up the game settings, the optional GPU Instancer system, tree prefabs, tree managers, the
 * camera, the flight and the terrains, and each later step finds earlier ones by name through the
 * dictionaries. Frames advances the simulated clock and calls Update and LateUpdate on every
 * enabled behaviour by reflection, and Run turns each scene-file step into one of the public
 * operations. The plug-in's menu is read by reflection on its static GravyMenu members, its
 * settings through its Config entries, and every logged line lands in Lines.
 */
namespace TreeDistance.Example;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Assets.Scripts;
using Assets.Scripts.Environment.Vegetation;
using Assets.Scripts.Flight;
using BepInEx;
using BepInEx.Logging;
using GPUInstancerPro;
using GPUInstancerPro.TerrainModule;
using UnityEngine;
using Object = UnityEngine.Object;

// Plays the host's part for the plug-in, and no more: BepInEx's (load the [BepInPlugin] class
// on a GameObject, route its log), the engine's (the frame loop), the game's (the world of a
// scene) and Gravy's (status rows, menu actions, settings changed as its menu does).
public sealed class Host : IDisposable
{
    /// <summary>
    /// Each simulated frame adds this to Time.realtimeSinceStartup, so 60 frames are one second of
    /// scene time whatever the wall clock does.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    /// <summary>
    /// Receives plug-in log lines as they are and the host's own narration prefixed "# "; a null
    /// output becomes a sink that drops everything.
    /// </summary>
    private readonly Action<string> _output;
    /// <summary>
    /// Keyed by the names in the scene file; prefabs are filled first because managers and terrains
    /// look them up here, and an unknown name throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
    private readonly Dictionary<string, GPUITreeManager> _managers = new Dictionary<string, GPUITreeManager>();
    private readonly Dictionary<string, Terrain> _terrains = new Dictionary<string, Terrain>();
    /// <summary>
    /// Reflected message methods per component type and message name; a type without the method is
    /// stored as null, so the lookup happens once per type either way.
    /// </summary>
    private readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
    private readonly Type _pluginType;
    private readonly BaseUnityPlugin _plugin;
    private GameObject _flight;

    public Host(Scene scene, Action<string> output = null)
    {
        _output = output ?? (_ => { });
        // A new world: whatever an earlier host left is unloaded.
        foreach (var o in Object.FindObjectsByType<Object>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            Object.Destroy(o);
        // The handler hangs on a static event, so it gets lines from every ManualLogSource until
        // Dispose removes it.
        ManualLogSource.Logged += OnLog;

        // BepInEx: the plug-in class of the plug-in's assembly, on a manager object.
        _pluginType = Assembly.Load("TreeDistance").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        // AddComponent runs the plug-in's Awake before returning, so at that moment this host has
        // not yet set Game.Instance or built any tree, camera or terrain; First throws if no type
        // in the assembly carries BepInPlugin.
        _plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(_pluginType);

        // The game: its settings, renderer, tree types, tree managers, camera, flight and terrains.
        Game.Instance = new Game();
        // Set before any manager or terrain exists, so components added below find the scene's
        // tree distance already in place.
        Game.Instance.Settings.Quality.Environment.TreeDistance.Value = scene.TreeDistance;
        QualitySettings.lodBias = scene.LodBias;
        // Without this system Renderers stays empty and Frames does no culling.
        if (scene.GpuInstancer)
            new GameObject("GPUI Rendering System").AddComponent<GPUIRenderingSystem>();
        foreach (var tree in scene.Trees)
            _prefabs[tree.Name] = MakePrefab(tree);
        // Managers need the prefabs above and terrains need both, so this order must hold.
        foreach (var manager in scene.Managers)
            MakeManager(manager);
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        camera.transform.position = V(scene.Camera.Position);
        camera.fieldOfView = scene.Camera.Fov;
        camera.farClipPlane = scene.Camera.FarClip;
        NewFlight();
        foreach (var terrain in scene.Terrains)
            MakeTerrain(terrain);
    }

    /// <summary>
    /// Only lines logged through ManualLogSource; Say's narration goes to the output but not here.
    /// </summary>
    public List<string> Lines { get; } = new List<string>();

    public BaseUnityPlugin Plugin => _plugin;

    /// <summary>
    /// These three look up by scene name and throw KeyNotFoundException for a name the scene did
    /// not define.
    /// </summary>
    public Terrain Terrain(string name) => _terrains[name];

    public GameObject Prefab(string name) => _prefabs[name];

    public GPUITreeManager Manager(string name) => _managers[name];

    // The renderers GPU Instancer holds, by key (none while it is not active).
    public Dictionary<int, GPUIRendererData> Renderers =>
        GPUIRenderingSystem.IsActive ? GPUIRenderingSystem.Instance.Renderers : new Dictionary<int, GPUIRendererData>();

    public void Dispose()
    {
        // False once the plug-in's object is destroyed, as after Shutdown, so disposing then skips
        // the destroy and only unhooks the log.
        if (_plugin)
            Object.Destroy(_plugin.gameObject);
        ManualLogSource.Logged -= OnLog;
    }

    private void OnLog(LogLevel level, string line)
    {
        Lines.Add(line);
        _output(line);
    }

    private void Say(string line) => _output("# " + line);

    // ---------- the engine ----------

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // The clock moves first, so every behaviour called below sees the new frame number and
            // Graphics starts counting this frame afresh.
            Time.frameCount++;
            Time.realtimeSinceStartup += FrameTime;
            // Listed once per frame: a behaviour added during Update gets its first call next
            // frame, and one destroyed meanwhile is skipped because isActiveAndEnabled turns
            // false.
            var behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) Send(b, "Update");
            // Every Update runs before any LateUpdate.
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            // Culling runs last, after the plug-in's LateUpdate, and only with an active GPU
            // Instancer and a camera.
            if (GPUIRenderingSystem.IsActive && Camera.main)
                GPUIRenderingSystem.Instance.CullCamera();
            // A frame takes time; the plug-in's worker thread builds meanwhile.
            Thread.Sleep(1);
        }
    }

    // Runs frames until done() holds, at most maxFrames; returns whether it held.
    public bool RunUntil(Func<bool> done, int maxFrames = 3000)
    {
        // done is checked before each frame and once more after the last, so a condition already
        // true costs no frames; with maxFrames 2 at most two frames run and done is called three
        // times. The default 3000 is 50 seconds of scene time.
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            Frames(1);
        }
        return done();
    }

    private void Send(MonoBehaviour b, string message)
    {
        // The cache key is the exact runtime type, so each subclass is looked up on its own; only
        // a parameterless method of that name matches, and when there is none nothing is invoked.
        var key = (b.GetType(), message);
        if (!_messages.TryGetValue(key, out var method))
            _messages[key] = method = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        method?.Invoke(b, null);
    }

    // ---------- Gravy's menu ----------

    public string Tab => (string)_pluginType.GetField("GravyMenuTab").GetValue(null);

    /// <summary>
    /// GravyMenuStatus holds a function that is called anew each time, so the rows show the
    /// plug-in's state at this moment.
    /// </summary>
    public List<(string Key, string Value)> Status() =>
        ((Func<IEnumerable<(string, string)>>)_pluginType.GetProperty("GravyMenuStatus").GetValue(null))().ToList();

    /// <summary>
    /// A key with no row gives the default tuple, so the result is null.
    /// </summary>
    public string Status(string key) => Status().FirstOrDefault(r => r.Key == key).Value;

    /// <summary>
    /// The first action with this label runs at once; an unknown label throws
    /// InvalidOperationException.
    /// </summary>
    public void Action(string label) =>
        ((IEnumerable<(string Label, Action Run)>)_pluginType.GetProperty("GravyMenuActions").GetValue(null))
            .First(a => a.Label == label).Run();

    public void Set(string key, string value)
    {
        // Matches by key alone, taking the first entry with it, and converts the text with the
        // invariant culture, so "0.5" means one half on any machine; the entry's setter then
        // clamps it and raises SettingChanged only if the value changes.
        var entry = _plugin.Config.Values.First(e => e.Definition.Key == key);
        entry.BoxedValue = Convert.ChangeType(value, entry.SettingType, CultureInfo.InvariantCulture);
    }

    // ---------- the game ----------

    // The game's Tree View Distance setting, applied as the game does.
    public void SetGameTreeDistance(float metres)
    {
        // The stored setting changes first, then each tree configuration script is told the new
        // distance directly.
        Game.Instance.Settings.Quality.Environment.TreeDistance.Value = metres;
        foreach (var trees in Object.FindObjectsByType<GpuiTreeConfigurationScript>(FindObjectsSortMode.None))
            trees.SetTreeDistance(metres);
    }

    public void NewFlight()
    {
        // Destroying the old flight runs its behaviours' OnDestroy before the new
        // FlightSceneScript's Awake.
        if (_flight) Object.Destroy(_flight);
        _flight = new GameObject("Flight");
        _flight.AddComponent<FlightSceneScript>();
    }

    public void ReplaceTrees(string terrain, TreeSet trees)
    {
        var t = _terrains[terrain];
        var gpu = t.GetComponent<GPUITerrain>();
        // A terrain with a GPUITerrain gets its trees through it, a plain one as terrain data; the
        // same seed gives the same trees as before.
        if (gpu) gpu.SetTreeInstances(Trees(trees));
        else t.terrainData.treeInstances = Trees(trees);
    }

    private GameObject MakePrefab(TreeSpec spec)
    {
        var root = new GameObject(spec.Name);
        // Kind selects the shape: "noLodGroup" is one mesh with no LODGroup, "empty" has no parts
        // at all, and anything else gets one renderer per entry in Lods inside a LODGroup.
        root.transform.localScale = V(spec.Scale);
        if (spec.Kind == "noLodGroup")
            Part(root, spec.Name + " mesh", false, spec.Submeshes).transform.localPosition = new Vector3(0f, 0.5f, 0f);
        else if (spec.Kind != "empty")
        {
            // For "impostor" only the last LOD gets the billboard material: with three LOD
            // heights, LOD0 and LOD1 use Nature/Tree and LOD2 the billboard.
            var renderers = spec.Lods.Select((_, i) => Part(root, $"{spec.Name} LOD{i}",
                spec.Kind == "impostor" && i == spec.Lods.Length - 1, spec.Submeshes)).ToArray();
            var group = root.AddComponent<LODGroup>();
            group.size = spec.Size;
            // Lods[i] is the screen-relative height at which LOD i ends, and each LOD holds only
            // its own renderer.
            group.SetLODs(spec.Lods.Select((h, i) => new LOD(h, new Renderer[] { renderers[i] })).ToArray());
        }
        return root;
    }

    private static Renderer Part(GameObject root, string name, bool impostor, int submeshes)
    {
        var go = new GameObject(name);
        go.transform.parent = root.transform;
        // The mesh has no vertices, only a submesh count; the renderer below gets the same
        // material once per submesh.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, subMeshCount = submeshes };
        var material = new Material(Shader.Find(impostor ? "GPUInstancerPro/Billboard" : "Nature/Tree")) { name = name };
        if (impostor)
        {
            // A small picture that is not CPU-readable, as the game's impostor textures are.
            var albedo = new Texture2D(4, 4, TextureFormat.RGBA32, true) { name = name };
            albedo.SetPixels32(Enumerable.Repeat(new Color32(60, 120, 50, 255), 16).ToArray());
            // The pixels are written while still readable; Apply(true, true) then makes the
            // texture non-readable, so later GetPixels32 calls throw and a reader must copy it
            // through a render texture.
            albedo.Apply(true, true);
            material.SetTexture(Shader.PropertyToID("_Albedo"), albedo);
        }
        else material.color = new Color(0.3f, 0.6f, 0.3f, 1f);
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = Enumerable.Repeat(material, submeshes).ToArray();
        return renderer;
    }

    private void MakeManager(ManagerSpec spec)
    {
        var go = new GameObject(spec.Name);
        var manager = go.AddComponent<GPUITreeManager>();
        // One profile per manager, shared by all its prototypes, so Distance and LodBiasAdjust
        // apply to every tree type of that manager.
        var profile = GPUIProfile.CreateNewProfile(spec.Name + " trees", null);
        profile.minMaxDistance = new Vector2(0f, spec.Distance);
        profile.lodBiasAdjustment = spec.LodBiasAdjust;
        foreach (var name in spec.Prototypes)
            manager.AddPrototype(new GPUIPrototype(_prefabs[name], profile));
        // Added after the prototypes, so its Awake already sees them.
        go.AddComponent<GpuiTreeConfigurationScript>();
        _managers[spec.Name] = manager;
    }

    private void MakeTerrain(TerrainSpec spec)
    {
        var go = new GameObject(spec.Name);
        go.transform.position = V(spec.Position);
        var terrain = go.AddComponent<Terrain>();
        terrain.terrainData = new TerrainData { name = spec.Name, size = V(spec.Size) };
        // A null name in the list yields a prototype with no prefab, keeping later indices in
        // place.
        var prototypes = spec.Prototypes.Select(p => new TreePrototype { prefab = p == null ? null : _prefabs[p] }).ToArray();
        if (spec.Manager != null)
        {
            var gpu = go.AddComponent<GPUITerrain>();
            gpu.TreeManager = _managers[spec.Manager];
            gpu.TreePrototypes = prototypes;
            gpu.SetTreeInstances(Trees(spec.Trees));
            // Set after the instances are in; a scene with Loaded false keeps the terrain's trees
            // unloaded until a loadTrees step.
            gpu.IsTreeInstancesLoaded = spec.Loaded;
        }
        else
        {
            // Terrains without a manager take Unity's own tree and billboard distances from the
            // scene.
            terrain.treeDistance = spec.TreeDistance;
            terrain.treeBillboardDistance = spec.BillboardDistance;
            terrain.terrainData.treePrototypes = prototypes;
            terrain.terrainData.treeInstances = Trees(spec.Trees);
        }
        if (spec.Billboard)
            go.AddComponent<IslandBillboardRenderer>();
        _terrains[spec.Name] = terrain;
    }

    private static TreeInstance[] Trees(TreeSet set)
    {
        // Seeded, so one seed always yields the same trees; each tree draws its random values in a
        // fixed order, so reordering the fields changes every tree of a seed.
        var random = new System.Random(set.Seed);
        // Positions are terrain-relative, x and z in 0 to 1 and y in 0 to 0.2; width and height
        // scales lie in 0.8 to 1.2 and rotation in radians 0 to 2π. The prototype index is picked
        // from set.Prototypes, so Prototypes {0, 2} gives only indices 0 and 2.
        return Enumerable.Range(0, set.Count).Select(_ => new TreeInstance
        {
            position = new Vector3((float)random.NextDouble(), (float)random.NextDouble() * 0.2f, (float)random.NextDouble()),
            widthScale = 0.8f + 0.4f * (float)random.NextDouble(),
            heightScale = 0.8f + 0.4f * (float)random.NextDouble(),
            rotation = (float)(random.NextDouble() * 2 * Math.PI),
            prototypeIndex = set.Prototypes[random.Next(set.Prototypes.Length)],
        }).ToArray();
    }

    /// <summary>
    /// Needs at least three elements; any beyond three are ignored.
    /// </summary>
    private static Vector3 V(float[] v) => new Vector3(v[0], v[1], v[2]);

    // ---------- the steps of a scene file ----------

    public void Run(Step step)
    {
        // Null and zero fields are left out of the narration, so a frames step with 120 frames
        // reads "frames 120", while a distance of 0 would not show.
        var what = new object[] { step.Do, step.Frames, step.Key, step.Value, step.Terrain, step.Label, step.Distance }
            .Where(x => x != null && !Equals(x, 0) && !Equals(x, 0f));
        // The time is the simulated clock of Frames, not wall time.
        Say($"{Time.realtimeSinceStartup:0.00} s: {string.Join(" ", what)}");
        switch (step.Do)
        {
            case "frames": Frames(step.Frames); break;
            case "set": Set(step.Key, step.Value); break;
            case "treeDistance": SetGameTreeDistance(step.Distance); break;
            case "move": _terrains[step.Terrain].transform.position = V(step.Position); break;
            case "replaceTrees": ReplaceTrees(step.Terrain, step.Trees); break;
            // The dictionary keeps the destroyed terrain, which Unity-style checks then see as
            // null.
            case "unload": Object.Destroy(_terrains[step.Terrain].gameObject); break;
            case "loadTrees": _terrains[step.Terrain].GetComponent<GPUITerrain>().IsTreeInstancesLoaded = true; break;
            case "newFlight": NewFlight(); break;
            case "status":
                Say($"{Tab}:");
                foreach (var (key, value) in Status()) Say($"  {key}: {value}");
                break;
            case "action": Action(step.Label); break;
            // A misspelt step stops the scene with InvalidDataException.
            default: throw new InvalidDataException("Unknown step: " + step.Do);
        }
    }

    // What GPU Instancer holds and what SimpleRenderer drew in the last frame.
    public string Holdings()
    {
        // Graphics only reports draws made while Time.frameCount had its current value, which
        // after Frames returns is the last frame run.
        var renderers = Renderers.Values;
        return $"GPU Instancer holds {renderers.Count} renderer(s), {renderers.Sum(r => r.InstanceCount):N0} instance(s) shown, " +
               $"{renderers.Sum(r => r.Overrides.Count)} material override(s); SimpleRenderer drew {Graphics.DrawnInstances:N0} " +
               $"instance(s) in {Graphics.DrawCalls} call(s) in the last frame.";
    }

    // The game closes: the plug-in's OnDestroy runs.
    public void Shutdown()
    {
        Say(Holdings());
        // Object.Destroy runs the plug-in's OnDestroy at once, so the next line reports what it
        // left behind.
        Object.Destroy(_plugin.gameObject);
        Say($"After shutdown GPU Instancer holds {Renderers.Count} renderer(s).");
    }
}

// An island's own far-tree renderer, as some islands have; the plug-in only looks at its name.
public sealed class IslandBillboardRenderer : MonoBehaviour { }
