/*
 * Adds far tree impostors past the point where the game stops drawing each loaded terrain's trees,
 * using GPU Instancer renderers for most tree kinds and a separate simple renderer for the rest.
 * Update drives the work: a scan tracks each terrain's tree signature and queues a rebuild once it
 * has stayed unchanged, one build at a time runs on a worker task, its GPU sources are uploaded in
 * budgeted slices, and the finished build is swapped in while the old one is hidden and freed some
 * frames later. Tick recomputes the far distance, the distance where each kind's own impostors
 * take over on each hand-off, and the band windows stored in shared profiles. LateUpdate and a
 * pre-cull hook shift uploaded transforms as terrains move. Setup must succeed before any of this
 * runs, and TearDown releases everything it built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx.Logging;
using GPUInstancerPro;
using GPUInstancerPro.TerrainModule;
using UnityEngine;

namespace TreeDistance;

/// <summary>
/// The part of the mod that draws the distant trees.
/// Rough order each frame:
///   Update       about once a second: look for loaded terrains that need far trees, rebuild
///                their far-tree list when their trees change, re-read where the game's own
///                trees end and update the distance bands.
///   TreeBuild    a worker thread turns the terrain's tree list into GPU Instancer's format
///                (done there so as not to stutter the visible frames).
///   upload       a part of the buffers each frame, up to the configured budget.
///   LateUpdate   move the far trees along with their terrain and feed the simple renderer.
/// </summary>
internal sealed class FarForest
{
    // ---------- one far-forest set per loaded island terrain ----------

    private sealed class Handoff
    {
        /// <summary>
        /// Set from the SigKey of the first terrain built with it: "g" plus the tree manager's
        /// instance id, or "u" plus rounded tree and billboard distances. Terrains that share a
        /// manager, or have the same Unity tree settings, therefore share one hand-off.
        /// </summary>
        public string Key;
        public bool Gpu;                        // GPU Instancer trees or Unity terrain trees
        public GPUITreeManager Manager;         // Gpu: the tree manager holding the game's trees
        public Terrain Terrain;                 // !Gpu: the tree-drawing terrain
        public float Distance = float.PositiveInfinity; // the game's farthest trees (infinite if it has no distance limit)
        public float Billboard = float.PositiveInfinity; // !Gpu: the terrain's billboard distance, at most Distance
        /// <summary>
        /// While set, Window returns the culled window for every band of every kind on this
        /// hand-off, so no far trees are drawn here.
        /// </summary>
        public bool Off;                        // the game's trees are switched off here
    }

    /// <summary>
    /// Per-terrain record, created the first time Scan sees the terrain and removed once it is no
    /// longer among the active terrains. Active is the build being drawn; Pending is a build still
    /// running on the worker or still uploading.
    /// </summary>
    private sealed class TerrainEntry
    {
        public Terrain Terrain;
        public string Name;
        public GPUITerrain Gpu;                 // set while GPU Instancer manages the terrain's trees
        public bool Skip;                      // this island has its own far-tree renderer
        public string Mode = "";                // "g" (GPU Instancer trees), "u" (Unity terrain trees), "wait" (trees not loaded yet), "none"
        /// <summary>
        /// The tree array (mode "g") or the TerrainData (mode "u"); its hash code goes into
        /// Signature, so a replaced array changes the signature even when the counts stay the same.
        /// </summary>
        public object SigRef;
        public int SigCount;
        public int SigProtos;
        public string SigKey;                   // distinguishes where the trees come from
        /// <summary>
        /// Scan compares now with this value; a rebuild is queued only once the signature has held
        /// for StableTime.
        /// </summary>
        public float SigSince;
        public string SeenSig;                  // the signature at the last scan; SigSince is when it changed
        /// <summary>
        /// Signature at the moment the last build started; Scan queues a rebuild whenever the
        /// current signature differs from it.
        /// </summary>
        public string BuiltSig;
        /// <summary>
        /// Copied from SigKey when a build starts; it selects the hand-off, the _starts entries and
        /// the profiles used by this terrain's far trees.
        /// </summary>
        public string HandoffKey;
        /// <summary>
        /// Active and Pending are swapped by Swap: Pending becomes Active and the previous Active
        /// is retired.
        /// </summary>
        public TreeBuild Active;
        public TreeBuild Pending;
        /// <summary>
        /// True while the entry sits in _buildQueue; stops Scan from adding it twice.
        /// </summary>
        public bool Queued;

        /// <summary>
        /// For example mode "u" with 800 trees, 3 prototypes, tree distance 2000 and billboard
        /// distance 500 gives "u|&lt;hash&gt;|800|3|u2000b500".
        /// </summary>
        public string Signature => $"{Mode}|{SigRef?.GetHashCode()}|{SigCount}|{SigProtos}|{SigKey}";
    }

    /// <summary>
    /// Remembers which kind, hand-off and band a profile was made for, so Tick can recompute its
    /// Window when distances or settings change.
    /// </summary>
    private sealed class ProfileEntry
    {
        public GPUIProfile Profile;
        public TreeKind Kind;
        public string HandoffKey;
        public int Band;
    }

    // ---------- orchestration ----------

    private const float ScanInterval = 1f;
    /// <summary>
    /// Tick runs this often, or sooner when _tickNow is set by a settings change, a finished build
    /// or a swap.
    /// </summary>
    private const float TickInterval = 0.5f;
    private const float StableTime = 2f;        // decorations unchanged for this long before rebuilding
    private const float SetupDelay = 3f;        // after the flight loads, let the trees appear first
    /// <summary>
    /// When tree managers exist but GPU Instancer is not yet active, Setup keeps waiting up to this
    /// many seconds after the flight appears; after that it goes on with the simple renderer only.
    /// </summary>
    private const float GpuWaitLimit = 25f;
    /// <summary>
    /// With a start distance of 2000 m, every band's window begins at 1900 m so there is no gap at
    /// the hand-off.
    /// </summary>
    private const float Overlap = 0.05f;        // each band begins this much before its start distance
    /// <summary>
    /// Used for both ends of the window of a band that must not draw; WriteReport recognises such a
    /// band by its start being at least this value.
    /// </summary>
    private const float Culled = 1e8f;

    /// <summary>
    /// Property id looked up once; used for the material override that carries a kind's brightened
    /// albedo texture.
    /// </summary>
    private static readonly int AlbedoId = Shader.PropertyToID("_Albedo");

    /// <summary>
    /// A kind's Index equals its position here, because KindFor passes _kinds.Count when it creates
    /// one; prototype maps, _starts keys and profile keys all rely on this.
    /// </summary>
    private readonly List<TreeKind> _kinds = new();
    /// <summary>
    /// Each prefab is analysed only once per setup; later lookups return the same kind.
    /// </summary>
    private readonly Dictionary<GameObject, TreeKind> _kindByPrefab = new();
    private readonly Dictionary<Terrain, TerrainEntry> _entries = new();
    /// <summary>
    /// Keyed by HandoffKey; entries are added in EnsureHandoff and dropped in DropDeadHandoffs or
    /// TearDown.
    /// </summary>
    private readonly Dictionary<string, Handoff> _handoffs = new();
    /// <summary>
    /// For example kind 3 on hand-off "g12345", band 2 has the key "3|g12345|2"; every build on
    /// that hand-off shares the profile.
    /// </summary>
    private readonly Dictionary<string, ProfileEntry> _profiles = new(); // kindIndex|handoffKey|band
    /// <summary>
    /// Cleared and filled again on every Tick.
    /// </summary>
    private readonly Dictionary<string, float> _starts = new();          // kindIndex|handoffKey -> distance where that kind's own impostors take over
    /// <summary>
    /// Processed from the front in PumpUploads, so sources finish in the order their builds were
    /// queued.
    /// </summary>
    private readonly List<GpuSource> _uploads = new(); // sources waiting for their upload
    private readonly SimpleRenderer _simple = new();
    /// <summary>
    /// Terrains waiting for a build, served in order; only one build runs at a time.
    /// </summary>
    private readonly List<TerrainEntry> _buildQueue = new();
    /// <summary>
    /// The build now running on the worker task; _buildingEntry holds its terrain.
    /// </summary>
    private TreeBuild _building;
    private readonly List<TreeBuild> _orphans = new(); // cancelled mid-build, freed once the worker stops
    /// <summary>
    /// The key is the first frame number at which FinishRetired may dispose the build.
    /// </summary>
    private readonly List<KeyValuePair<int, TreeBuild>> _retired = new(); // frame they may be freed at
    /// <summary>
    /// Reused on each scan so Terrain.GetActiveTerrains does not allocate a new list.
    /// </summary>
    private readonly List<Terrain> _terrainList = new();
    /// <summary>
    /// Built once in the constructor; each call enumerates the current entries, so the simple
    /// renderer always sees the present Active builds.
    /// </summary>
    private readonly Func<IEnumerable<(Terrain, TreeBuild, string)>> _simpleSource;
    private readonly Func<TreeKind, string, float> _startFor;
    /// <summary>
    /// Refreshed in Setup and again in KindFor, since tree managers can appear during a flight.
    /// </summary>
    private List<GPUITreeManager> _managers = new();
    private FlightSceneScript _scene;
    /// <summary>
    /// When the current flight scene was first seen; Setup measures SetupDelay and GpuWaitLimit
    /// from here.
    /// </summary>
    private float _sceneSince;
    private bool _active;
    /// <summary>
    /// Whether GPU Instancer was active when Setup ran; it decides whether the pre-cull hook is
    /// added and whether Tick pushes windows into profiles.
    /// </summary>
    private bool _gpu;
    /// <summary>
    /// First game tree profile found in Setup; new far profiles copy it, or use GPU Instancer's
    /// defaults when it is null.
    /// </summary>
    private GPUIProfile _template;
    /// <summary>
    /// Kept so TearDown can remove the same delegate it registered.
    /// </summary>
    private Action<GPUICameraData> _preCull;
    private float _nextScan;
    private float _nextTick;
    private bool _tickNow;
    /// <summary>
    /// The lesser of the configured far distance and 98% of the camera's far clip, recomputed by
    /// Tick.
    /// </summary>
    private float _far;
    private float _farClip;
    /// <summary>
    /// Smoothed per-frame CPU time; _frameMs adds up the time spent in Update and LateUpdate within
    /// a single frame.
    /// </summary>
    private double _cpuMs;
    private double _frameMs;
    private int _inRange;
    private double _lastBuildMs;
    /// <summary>
    /// -1 means no brightness change is waiting to be applied.
    /// </summary>
    private float _brightnessChangedAt = -1f;
    private string _state = "Waiting for a flight";
    private readonly Stopwatch _frameWatch = new();
    /// <summary>
    /// Frame in which BeginWork last ran; a new number starts a new frame's timing.
    /// </summary>
    private int _lastFrame = -1;

    public FarForest()
    {
        // Both delegates are made once here so LateUpdate does not create new closures every
        // frame.
        _simpleSource = () => _entries.Values.Select(e => (e.Terrain, e.Active, e.HandoffKey));
        _startFor = StartFor;
    }

    // ---------- entry points ----------

    public void OnEnabledChanged()
    {
        // Switching off tears down straight away; switching on leaves Setup to the next Update.
        if (!Plugin.Enabled.Value && _active)
            TearDown("switched off");
        _tickNow = true;
    }

    /// <summary>
    /// Only flags a Tick; the new settings take effect in the next Update.
    /// </summary>
    public void OnSettingsChanged() => _tickNow = true;

    /// <summary>
    /// The change is applied by Update once 0.75 s pass with no further change, so dragging a
    /// slider does not re-process textures each frame.
    /// </summary>
    public void OnBrightnessChanged() => _brightnessChangedAt = Time.realtimeSinceStartup;

    /// <summary>
    /// Tears down and back-dates _sceneSince by SetupDelay, so Setup runs again on the next Update
    /// without the usual wait; when nothing is active, nothing is done.
    /// </summary>
    public void Rebuild()
    {
        if (_active)
        {
            TearDown("rebuild requested");
            _sceneSince = Time.realtimeSinceStartup - SetupDelay;
        }
    }

    // ---------- Unity callbacks ----------

    public void Update()
    {
        BeginWork();
        try
        {
            // Cleanup runs before the scene checks, so orphaned and retired builds are freed even
            // after the flight has ended.
            FinishOrphans();
            FinishRetired(false);

            var scene = FlightSceneScript.Instance;
            // A different flight scene instance, or none, tears everything down and restarts the
            // setup delay.
            if (scene != _scene)
            {
                if (_active)
                    TearDown("flight scene changed");
                _scene = scene;
                _sceneSince = Time.realtimeSinceStartup;
            }
            if (!scene)
            {
                _state = "Waiting for a flight";
                return;
            }
            if (!Plugin.Enabled.Value)
            {
                _state = "Off";
                return;
            }
            // Setup returns false while it is still waiting, and is tried again on every Update
            // until it succeeds.
            if (!_active && !Setup())
                return;

            float now = Time.realtimeSinceStartup;
            // After a successful Setup _nextScan is 0, so the first scan happens in this same
            // Update.
            if (now >= _nextScan)
            {
                _nextScan = now + ScanInterval;
                Scan(now);
            }
            // Builds are pumped before uploads, so a build that finishes this frame has its
            // sources queued and starts uploading in the same Update.
            PumpBuilds();
            PumpUploads();
            if (_tickNow || now >= _nextTick)
            {
                _tickNow = false;
                _nextTick = now + TickInterval;
                Tick();
            }
            // Example: a change at t = 10.0 s is applied by the first Update after t = 10.75 s; a
            // further change in between pushes that time back.
            if (_brightnessChangedAt >= 0f && now - _brightnessChangedAt > 0.75f)
            {
                _brightnessChangedAt = -1f;
                ApplyBrightness();
            }
        }
        finally { EndWork(); }
    }

    /// <summary>
    /// Runs after the game's own Update has moved the terrains, shifts the far trees to match, then
    /// feeds the simple renderer with the current far distance, density and cap.
    /// </summary>
    public void LateUpdate()
    {
        if (!_active) return;
        BeginWork();
        try
        {
            FollowTerrains();
            var camera = Camera.main;
            if (camera)
                _simple.Update(camera, _simpleSource, _kinds, _startFor, _far,
                               Plugin.FarDensity.Value, Plugin.SimpleTreeCap.Value);
        }
        finally { EndWork(); }
    }

    private void BeginWork()
    {
        if (Time.frameCount != _lastFrame)
        {
            _lastFrame = Time.frameCount;
            // Folds the finished frame's total into a running average with weight 0.05; for
            // example an average of 2.0 ms and a 4.0 ms frame give 2.1 ms.
            _cpuMs = _cpuMs * 0.95 + _frameMs * 0.05;
            _frameMs = 0;
        }
        // Both Update and LateUpdate call this, and EndWork adds each span to the same frame
        // total.
        _frameWatch.Restart();
    }

    private void EndWork() => _frameMs += _frameWatch.Elapsed.TotalMilliseconds;

    // ---------- life cycle ----------

    private bool Setup()
    {
        // Nothing is set up until SetupDelay seconds have passed since the flight scene appeared.
        float since = Time.realtimeSinceStartup - _sceneSince;
        if (since < SetupDelay)
        {
            _state = "Waiting for the flight to load";
            return false;
        }
        // Inactive managers are included as well; destroyed ones are filtered out.
        _managers = UnityEngine.Object.FindObjectsByType<GPUITreeManager>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                                      .Where(m => m).ToList();
        _gpu = GPUIRenderingSystem.IsActive;
        // Waiting only makes sense when the game has tree managers; without any, the simple
        // renderer path starts at once.
        if (!_gpu && _managers.Count > 0 && since < GpuWaitLimit)
        {
            _state = "Waiting for the game's tree renderer";
            return false;
        }

        // profile to copy, so the far ones follow the game's own GPU Instancer settings.
        _template = null;
        // Takes the first non-null profile of the first manager that has one.
        foreach (var manager in _managers)
        {
            for (int i = 0, n = manager.GetPrototypeCount(); i < n && _template == null; i++)
                _template = manager.GetPrototype(i)?.profile;
            if (_template != null) break;
        }

        // before each camera is culled, move the far trees to where their terrain is now
        if (_gpu)
        {
            // Moves the far trees again just before each camera is culled, so terrain movement
            // after LateUpdate is still followed; an exception is logged once instead of escaping
            // into GPU Instancer's camera loop.
            _preCull = cameraData =>
            {
                try { FollowTerrains(); }
                catch (Exception ex) { Plugin.WarnOnce("precull", "Pre-cull update failed: " + ex.Message); }
            };
            GPUICoreAPI.AddCameraEventOnPreCull(_preCull);
        }

        _active = true;
        _nextScan = 0f;
        _tickNow = true;
        _state = _gpu ? "Running" : "Running (simple renderer only)";
        var cam = Camera.main;
        // Read only for the log line below; any missing link in the settings chain shows as "?".
        float? gameDistance = Game.Instance?.Settings?.Quality?.Environment?.TreeDistance?.Value;
        Plugin.Log.LogInfo(
            $"Set up for this flight: GPU Instancer {(_gpu ? "active" : "NOT active (simple renderer only)")}, " +
            $"{_managers.Count} tree manager(s), game tree distance {(gameDistance != null ? $"{gameDistance / 1000f:0.0} km" : "?")}, " +
            $"LOD bias {QualitySettings.lodBias:0.##}, camera far clip {(cam ? $"{cam.farClipPlane / 1000f:0.#} km" : "?")}, " +
            $"far distance {Plugin.FarDistanceKm.Value:0.#} km, density at far distance {Plugin.FarDensity.Value:P0}.");
        if (_gpu && _template == null)
            Plugin.Log.LogInfo("No game tree profile found to copy; using GPU Instancer's defaults for the distant trees.");
        return true;
    }

    public void TearDown(string reason)
    {
        // Nothing to release: not active and no entries left over.
        if (!_active && _entries.Count == 0) return;
        // true frees every retired build at once, whatever frame it was scheduled for.
        int released = FinishRetired(true);
        foreach (var entry in _entries.Values)
        {
            released += DisposeBuild(entry.Active);
            released += DisposeBuild(entry.Pending);
        }
        _entries.Clear();
        foreach (var src in _uploads) src.Free();
        _uploads.Clear();
        _buildQueue.Clear();
        // The running build can't be freed while the worker task still uses its data, so it is
        // cancelled and left to FinishOrphans; the Contains check avoids a second copy when
        // DisposeBuild already added it as a Pending build.
        if (_building != null)
        {
            _building.Cancelled = true;
            if (!_orphans.Contains(_building)) _orphans.Add(_building);
            _building = null;
            _buildingEntry = null;
        }
        if (_preCull != null)
        {
            // Removal errors are ignored, since the teardown must go on regardless.
            try { GPUICoreAPI.RemoveCameraEventOnPreCull(_preCull); } catch { }
            _preCull = null;
        }
        // Null when GPU Instancer is no longer running; then the parameter buffer entries are not
        // touched.
        var indexes = GPUIRenderingSystem.IsActive ? GPUIRenderingSystem.Instance.ParameterBufferIndexes : null;
        foreach (var kind in _kinds)
        {
            if (kind.LodData)
                indexes?.Remove(kind.LodData);
            // Kind destruction and profile destruction both go through Later rather than happening
            // on the spot.
            Later.Run(kind.Destroy);
        }
        _kinds.Clear();
        _kindByPrefab.Clear();
        foreach (var entry in _profiles.Values)
        {
            if (entry.Profile == null) continue;
            indexes?.Remove(entry.Profile);
            Later.Destroy(entry.Profile);
        }
        _profiles.Clear();
        _handoffs.Clear();
        _starts.Clear();
        _simple.Clear();
        _managers.Clear();
        _template = null;
        _inRange = 0;
        // Logged only when something was running, not when only leftover entries were cleared.
        if (_active)
            Plugin.Log.LogInfo($"Far forest removed ({reason}); {released} GPU group(s) released.");
        _active = false;
        _state = Plugin.Enabled.Value ? "Waiting for a flight" : "Off";
    }

    /// <summary>frees a build's data; returns how many of its GPU groups were released</summary>
    private int DisposeBuild(TreeBuild build)
    {
        // Null builds count as zero released groups, so callers can pass Active and Pending
        // unchecked.
        if (build == null) return 0;
        build.Cancelled = true;
        int released = 0;
        // Only a finished build may have its sources and data touched; an unfinished one is still
        // in use by the worker and is parked in _orphans until FinishOrphans sees it ready.
        if (build.Ready)
        {
            bool gpuActive = GPUIRenderingSystem.IsActive;
            foreach (var src in build.Sources)
            {
                // Renderers are disposed only while GPU Instancer is active, but each registered
                // source is counted as released either way.
                if (src.Registered && gpuActive)
                {
                    try { GPUICoreAPI.DisposeRenderer(src.Key); }
                    catch (Exception ex) { Plugin.WarnOnce("dispose", "Couldn't release a GPU group: " + ex.Message); }
                }
                if (src.Registered) released++;
                src.Registered = false;
                src.Free();
            }
            build.FreeData();
        }
        else if (!_orphans.Contains(build))
            _orphans.Add(build);
        // The token GameObject is the owner the build's renderers were registered with.
        if (build.Token) { Later.Destroy(build.Token); build.Token = null; }
        _simple.MarkDirty();
        return released;
    }

    // ---------- the builder thread's data can't be freed until its task has stopped ----------

    private void FinishOrphans()
    {
        // Walks backwards so RemoveAt does not skip the next orphan.
        for (int i = _orphans.Count - 1; i >= 0; i--)
            if (_orphans[i].Ready)
            {
                _orphans[i].FreeData();
                _orphans.RemoveAt(i);
            }
    }

    // ---------- retiring a build that has already been drawn ----------

    /// <summary>the old trees: tell GPU Instancer to stop drawing them, and free them a few
    /// frames later once nothing can still be reading their buffers</summary>
    private void Retire(TreeBuild build)
    {
        // Null is ignored, so Active and Pending can be passed without checks.
        if (build == null) return;
        if (!build.Ready)
        {
            DisposeBuild(build);   // hasn't touched the GPU yet: free straight away
            return;
        }
        build.Cancelled = true;
        // Sets each registered renderer's instance count to zero at once, so the old trees vanish
        // the same frame the new ones appear, while the buffers stay alive.
        if (GPUIRenderingSystem.IsActive)
            foreach (var src in build.Sources)
                if (src.Registered)
                    try { GPUICoreAPI.SetInstanceCount(src.Key, 0); }
                    catch (Exception ex) { Plugin.WarnOnce("hide", "Couldn't hide an old GPU group: " + ex.Message); }
        // Example: retired at frame 1000, it is disposed by the first FinishRetired call at a
        // frame of at least 1000 plus Later.Frames.
        _retired.Add(new KeyValuePair<int, TreeBuild>(Time.frameCount + Later.Frames, build));
        _simple.MarkDirty();
    }

    /// <summary>
    /// With all false, only builds whose frame has been reached are disposed; returns how many GPU
    /// groups were released.
    /// </summary>
    private int FinishRetired(bool all)
    {
        int released = 0;
        for (int i = _retired.Count - 1; i >= 0; i--)
        {
            if (!all && _retired[i].Key > Time.frameCount) continue;
            var build = _retired[i].Value;
            _retired.RemoveAt(i);
            released += DisposeBuild(build);
        }
        return released;
    }

    // ---------- find terrains that need far trees ----------

    private void Scan(float now)
    {
        // Terrains destroyed or without terrain data are not added to seen, so their entries are
        // removed in the loop below.
        _terrainList.Clear();
        Terrain.GetActiveTerrains(_terrainList);
        var seen = new HashSet<Terrain>();
        foreach (var terrain in _terrainList)
        {
            if (!terrain || !terrain.terrainData) continue;
            seen.Add(terrain);
            if (!_entries.TryGetValue(terrain, out var entry))
            {
                entry = new TerrainEntry
                {
                    Terrain = terrain,
                    Name = terrain.name,
                    Gpu = terrain.GetComponent<GPUITerrain>()
                };
                // Checked only once, when the entry is created; a skipped terrain stays skipped
                // until the entry is removed.
                entry.Skip = HasOwnFarTrees(terrain, out var why);
                _entries[terrain] = entry;
                if (entry.Skip)
                    Plugin.Log.LogInfo($"Terrain '{entry.Name}': skipped ({why}).");
            }
            if (entry.Skip) continue;

            // A changed signature restarts the stability timer; an unchanged one leaves SigSince
            // at the time of the last change.
            ReadSignature(entry);
            var sig = entry.Signature;
            if (entry.SeenSig != sig)
            {
                entry.SeenSig = sig;
                entry.SigSince = now;
            }
            // The entry is neither built nor retired while GPU Instancer is still loading its
            // trees.
            if (entry.Mode == "wait")
                continue; // GPU Instancer hasn't loaded its trees yet; look again in a bit
            // Any mode other than "g" or "u" means the game draws no trees here, so existing far
            // trees are retired and BuiltSig is cleared so a rebuild follows once trees return.
            if (entry.Mode != "g" && entry.Mode != "u")
            {
                if (entry.Active != null || entry.Pending != null)
                {
                    Plugin.Detail($"Terrain '{entry.Name}': no trees drawn any more; far trees removed.");
                    Retire(entry.Active);
                    Retire(entry.Pending);
                    CancelQueued(entry);
                    entry.Active = entry.Pending = null;
                    entry.BuiltSig = null;
                }
                continue;
            }
            // Example: the signature changes at t = 10; the scans at 11 and 12 see it unchanged
            // and the one at 12 queues it. While a build is pending, nothing new is queued; after
            // Swap the next scan queues again if the signature still differs.
            if (entry.BuiltSig != sig && now - entry.SigSince >= StableTime
                && !entry.Queued && entry.Pending == null)
            {
                entry.Queued = true;
                _buildQueue.Add(entry);
            }
        }

        // The keys are copied with ToList because entries are removed from the dictionary inside
        // the loop.
        foreach (var terrain in _entries.Keys.Where(t => !seen.Contains(t)).ToList())
        {
            var entry = _entries[terrain];
            if (entry.Active != null || entry.Pending != null)
                Plugin.Detail($"Terrain '{entry.Name}' unloaded; its far trees removed.");
            Retire(entry.Active);
            Retire(entry.Pending);
            CancelQueued(entry);
            _entries.Remove(terrain);
        }

        // a terrain-drawn hand-off whose terrain is gone takes another loaded terrain that uses it
        foreach (var h in _handoffs.Values)
            if (!h.Gpu && !h.Terrain)
                h.Terrain = _entries.Values.FirstOrDefault(e => e.HandoffKey == h.Key && e.Terrain)?.Terrain;

        // Runs after the re-attachment above, so only hand-offs with no remaining terrain are
        // dropped.
        DropDeadHandoffs();
    }

    /// <summary>
    /// Forgets hand-offs whose tree manager or terrain has been unloaded, and the profiles
    /// and kinds that were only used for them, so that nothing keeps pointing at objects
    /// that no longer exist.
    /// </summary>
    private void DropDeadHandoffs()
    {
        // Allocated only when a dead hand-off is found, so the usual case does no allocation.
        List<string> dead = null;
        foreach (var h in _handoffs.Values)
        {
            // A GPU hand-off is dead when its manager is gone; a terrain hand-off when its terrain
            // is gone.
            if (h.Gpu ? !h.Manager : !h.Terrain)
            {
                // a hand-off that a loaded terrain still uses stays
                if (_entries.Values.Any(e => e.HandoffKey == h.Key)) continue;
                (dead ??= new List<string>()).Add(h.Key);
            }
        }
        if (dead == null) return;

        var indexes = GPUIRenderingSystem.IsActive ? GPUIRenderingSystem.Instance.ParameterBufferIndexes : null;
        foreach (var key in dead)
        {
            _handoffs.Remove(key);
            // The matching profile keys are copied first, since profiles are removed while going
            // through them.
            foreach (var profile in _profiles.Where(p => p.Value.HandoffKey == key).Select(p => p.Key).ToList())
            {
                var p = _profiles[profile].Profile;
                _profiles.Remove(profile);
                if (p == null) continue;
                indexes?.Remove(p);
                Later.Destroy(p);
            }
            // _starts keys end with "|" plus the hand-off key; Tick rebuilds them anyway, but
            // removing them now leaves no stale values until then.
            foreach (var k in _starts.Keys.Where(k => k.EndsWith("|" + key)).ToList())
                _starts.Remove(k);
            Plugin.Detail($"Hand-off '{key}' gone; its distant-tree profiles released.");
        }
    }

    /// <summary>stops (re)builds that just got outdated, and frees up their memory</summary>
    private void CancelQueued(TerrainEntry entry)
    {
        // Removes the entry from the queue; if its build is the one on the worker, that build is
        // cancelled and parked in _orphans.
        _buildQueue.Remove(entry);
        entry.Queued = false;
        if (_buildingEntry == entry && _building != null)
        {
            _building.Cancelled = true;
            if (!_orphans.Contains(_building)) _orphans.Add(_building);
            _building = null;
            _buildingEntry = null;
        }
        // Drops from the upload queue every source whose build has been cancelled, including
        // builds cancelled earlier by Retire or DisposeBuild, not only this entry's.
        for (int i = _uploads.Count - 1; i >= 0; i--)
            if (_uploads[i].Build.Cancelled) { _uploads[i].Free(); _uploads.RemoveAt(i); }
    }

    /// <summary>
    /// Islands whose creators gave them their own far-tree renderer (for example an island
    /// that draws its own billboard impostors next to its terrain) already have far trees;
    /// adding more would put two distant forests side by side.
    /// </summary>
    private static bool HasOwnFarTrees(Terrain terrain, out string why)
    {
        // Matches any component on the terrain's own GameObject whose type name contains
        // "Billboard", ignoring case.
        why = null;
        foreach (var mb in terrain.GetComponents<MonoBehaviour>())
        {
            if (!mb) continue;
            string type = mb.GetType().Name;
            if (type.IndexOf("Billboard", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                why = "it already has its own far-tree renderer, " + type;
                return true;
            }
        }
        return false;
    }

    /// <summary>says where this terrain's trees come from right now and a signature for when they change</summary>
    private void ReadSignature(TerrainEntry entry)
    {
        // Every field is reset first, so each branch below leaves only the values it sets.
        var terrain = entry.Terrain;
        var data = terrain.terrainData;
        entry.Mode = "";
        entry.SigRef = null;
        entry.SigCount = 0;
        entry.SigProtos = 0;
        entry.SigKey = null;
        // A GPU Instancer terrain with a tree manager takes precedence; the Unity terrain branch
        // is checked only when that is absent.
        if (entry.Gpu && entry.Gpu.TreeManager != null)
        {
            // The instances are not loaded yet; Scan skips the terrain without building or
            // retiring until they are.
            if (!entry.Gpu.IsTreeInstancesLoaded)
            {
                entry.Mode = "wait";
                return;
            }
            var trees = entry.Gpu.GetTreeInstances(false);
            if (trees == null || trees.Length == 0)
            {
                entry.Mode = "none";
                return;
            }
            entry.Mode = "g";
            entry.SigRef = trees;
            entry.SigCount = trees.Length;
            entry.SigProtos = entry.Gpu.TreePrototypes?.Length ?? 0;
            // Derived from the manager's instance id, so all terrains handled by one manager share
            // one hand-off.
            entry.SigKey = "g" + entry.Gpu.TreeManager.GetInstanceID();
        }
        else if (terrain.drawTreesAndFoliage && data.treeInstanceCount > 0 && terrain.treeDistance > 0f)
        {
            // trees the terrain draws itself
            entry.Mode = "u";
            // Unity-drawn trees need drawing enabled, at least one tree and a positive tree
            // distance; otherwise the mode is "none".
            entry.SigRef = data;
            entry.SigCount = data.treeInstanceCount;
            entry.SigProtos = data.treePrototypes.Length;
            // Rounded distances go into the key, so changing the terrain's tree or billboard
            // distance changes both the signature and the hand-off; for example 1999.6 and 300
            // give "u2000b300".
            entry.SigKey = "u" + Mathf.RoundToInt(terrain.treeDistance) + "b" + Mathf.RoundToInt(terrain.treeBillboardDistance);
        }
        else entry.Mode = "none";
    }

    // ---------- builds ----------

    private void PumpBuilds()
    {
        // finish a build that is done
        if (_building != null && _building.Ready)
        {
            // The finished build is taken off the worker slot first, so a new build can start in
            // the loop below during this same call.
            var build = _building;
            var entry = _buildingEntry;
            _building = null;
            _buildingEntry = null;
            _lastBuildMs = build.BuildMs;
            // A cancelled build, or one whose terrain entry has gone, is not uploaded; only its
            // data is freed.
            if (build.Cancelled || entry == null || !_entries.ContainsKey(entry.Terrain))
            {
                build.FreeData();
            }
            else if (build.Error != null)
            {
                // A failed build is logged and dropped, and Pending is cleared so a later scan can
                // queue the terrain again.
                Plugin.Log.LogWarning($"Terrain '{entry.Name}': building its far trees failed: {build.Error}");
                build.FreeData();
                // Nothing refers to this build any more, so its token object goes with its data.
                if (build.Token) { Later.Destroy(build.Token); build.Token = null; }
                entry.Pending = null;
            }
            else StartUpload(entry, build);
        }
        // start the next one
        while (_building == null && _buildQueue.Count > 0)
        {
            // Entries whose terrain has gone are skipped and the loop goes on, until one build
            // starts or the queue is empty.
            var entry = _buildQueue[0];
            _buildQueue.RemoveAt(0);
            entry.Queued = false;
            if (entry.Terrain && _entries.ContainsKey(entry.Terrain))
                StartBuild(entry);
        }
    }

    /// <summary>re-read the terrain's trees and hand them to the worker thread</summary>
    private void StartBuild(TerrainEntry entry)
    {
        // Reads the trees on the main thread and hands arrays to a worker task; PumpBuilds polls
        // build.Ready on later frames.
        var terrain = entry.Terrain;
        var data = terrain.terrainData;
        ReadSignature(entry);    // re-read right now, not the value from the scan
        TreeInstance[] trees;
        TreePrototype[] prototypes;
        // If the mode has changed to "wait" or "none" since the scan, no build starts and the
        // entry is left unqueued and without a pending build.
        if (entry.Mode == "g")
        {
            trees = entry.Gpu.GetTreeInstances(false);
            // Falls back to the terrain data's prototypes when GPU Instancer reports none.
            prototypes = entry.Gpu.TreePrototypes ?? data.treePrototypes;
        }
        else if (entry.Mode == "u")
        {
            trees = data.treeInstances;
            prototypes = data.treePrototypes;
        }
        else return;

        // SeenSig is set too, so the next scan sees no change and the stability timer doesn't
        // restart because of this build.
        entry.BuiltSig = entry.Signature;
        entry.SeenSig = entry.BuiltSig;
        // the game's trees that this island's far trees continue from
        entry.HandoffKey = entry.SigKey;
        EnsureHandoff(entry);

        // Maps each terrain prototype index to a kind index; -1 marks a prototype with no prefab,
        // no kind, or a kind in OffDistantLod mode, so its trees get no far model.
        var prototypeKind = new int[prototypes.Length];
        for (int i = 0; i < prototypes.Length; i++)
        {
            var kind = KindFor(prototypes[i]?.prefab);
            prototypeKind[i] = kind != null && kind.Mode != KindMode.OffDistantLod ? kind.Index : -1;
        }
        // ToArray copies the list, so kinds that KindFor adds on the main thread later do not
        // change what the worker sees; the per-kind settings it needs are copied into KindInfo
        // here as well.
        var kinds = _kinds.ToArray();
        var infos = kinds.Select(k => new KindInfo { Mode = k.Mode, ApplyRotation = k.ApplyRotation, PrefabScale = k.PrefabScale }).ToArray();

        // The token GameObject is hidden and never saved; it is the owner the build's renderers
        // are registered under and is destroyed with the build.
        var build = new TreeBuild
        {
            Token = new GameObject("TreeDistance far trees: " + entry.Name) { hideFlags = HideFlags.HideAndDontSave },
            BuildPos = terrain.transform.position,
            Size = data.size,
            HandoffKey = entry.HandoffKey
        };
        // GpuPos starts at the build position; Follow and PumpUploads use the difference between
        // them to shift uploaded trees after the terrain has moved.
        build.GpuPos = build.BuildPos;
        entry.Pending = build;
        _building = build;
        _buildingEntry = entry;
        // The lambda captures the arrays read above, not the terrain, so the worker does not touch
        // Unity objects.
        Task.Run(() => build.Run(trees, prototypeKind, infos, kinds));
    }

    /// <summary>
    /// The terrain entry of _building; it is cleared together with _building.
    /// </summary>
    private TerrainEntry _buildingEntry;

    private void StartUpload(TerrainEntry entry, TreeBuild build)
    {
        long bytes = 0;
        foreach (var src in build.Sources)
        {
            // The size is estimated at 64 bytes per tree, the same rate PumpUploads charges
            // against its budget.
            bytes += src.Count * 64L;
            _uploads.Add(src);
        }
        string where = _handoffs.TryGetValue(build.HandoffKey, out var h)
                       ? (float.IsInfinity(h.Distance) ? "?" : $"{h.Distance / 1000f:0.0} km") : "?";
        Plugin.Detail(
            $"Terrain '{entry.Name}' ({(entry.Mode == "g" ? "GPU Instancer trees" : "Unity terrain trees")}, game draws them to {where}): " +
            $"{build.Trees:N0} trees -> " +
            $"{build.GpuTrees:N0} far impostors in {build.Sources.Count} group(s), {build.SimpleTrees:N0} simple, {build.Unused:N0} without a far model; " +
            $"built in {build.BuildMs:F0} ms (worker thread); uploading {bytes / 1048576.0:F1} MB.");
        // Forces a Tick so the new build's kinds get their start distances and profile windows.
        _tickNow = true;
        // A build with no GPU sources is swapped in right away, because PumpUploads would never
        // see it finish.
        if (build.Sources.Count == 0)
            Swap(entry, build);
    }

    /// <summary>this terrain's new far trees are ready: replace the old ones</summary>
    private void Swap(TerrainEntry entry, TreeBuild build)
    {
        // The old build is retired only after the new one is in place, so the terrain always has
        // at least one set of far trees registered.
        var old = entry.Active;
        entry.Active = build;
        entry.Pending = null;
        Retire(old);
        _simple.MarkDirty();
        _tickNow = true;
        Plugin.Detail($"Terrain '{entry.Name}': far trees live ({build.UploadedTrees:N0} on the GPU).");
    }

    private void PumpUploads()
    {
        // Nothing queued means nothing to check, not even whether GPU Instancer is running.
        if (_uploads.Count == 0) return;
        if (!GPUIRenderingSystem.IsActive)
        {
            Plugin.WarnOnce("gpugone", "GPU Instancer stopped; distant trees can't be uploaded.");
            return;
        }
        // The budget is in bytes per Update; for example a setting of 8 gives 8,388,608 bytes.
        long budget = (long)(Plugin.UploadBudgetMb.Value * 1048576.0);
        long used = 0;
        int registered = 0;
        while (_uploads.Count > 0 && used < budget)
        {
            var src = _uploads[0];
            var build = src.Build;
            // Sources of cancelled builds and sources that failed earlier are dropped without
            // uploading.
            if (build.Cancelled || src.Failed) { src.Free(); _uploads.RemoveAt(0); continue; }
            try
            {
                if (!src.Registered)
                {
                    // At most six new renderers are registered per call; the rest wait for the
                    // next frame.
                    if (registered >= 6) break; // spread the registrations over a few frames
                    registered++;
                    // Profiles are shared per kind, hand-off and band, so many terrains can use
                    // the same distance windows.
                    var profile = Profile(src.Kind, build.HandoffKey, src.Band);
                    var prototype = new GPUIPrototype(src.Kind.LodData, profile);
                    if (!GPUICoreAPI.RegisterRenderer(build.Token, prototype, ref src.Key))
                        throw new Exception("GPU Instancer refused the renderer");
                    src.Registered = true;
                    // The buffer is sized for all instances but the count stays zero, so nothing
                    // is drawn from a partly filled buffer.
                    GPUICoreAPI.SetBufferSize(src.Key, src.Count);
                    GPUICoreAPI.SetInstanceCount(src.Key, 0);
                    if (src.Kind.BrightAlbedo)
                        GPUIRenderingSystem.AddMaterialPropertyOverride(src.Key, AlbedoId, src.Kind.BrightAlbedo, -1, -1, true);
                    // Each registration is charged 65,536 bytes against the budget.
                    used += 65536; // registration takes a little time too
                }
                // Example: a 1 MB budget with 65,536 bytes used allows 15,360 trees; a source with
                // 50,000 trees and none uploaded sends 15,360. At least 4,096 are sent even when
                // the budget is nearly spent, so one call can go over it.
                int count = (int)Math.Min(src.Count - src.Uploaded, Math.Max(4096L, (budget - used) / 64));
                GPUICoreAPI.SetTransformBufferData(src.Key, src.Data, src.Uploaded, src.Uploaded, count, true);
                src.Uploaded += count;
                used += count * 64L;
                // A partial upload goes back to the loop head; the same source stays first and
                // continues only if budget remains.
                if (src.Uploaded < src.Count)
                {
                    GPUICoreAPI.SetInstanceCount(src.Key, 0); // not drawn until everything is uploaded
                    continue;
                }
                GPUICoreAPI.SetInstanceCount(src.Key, src.Count);
                // Follow only shifts sources that are Done but still moves GpuPos, so a source
                // finishing after the terrain moved needs the whole offset from its build
                // position.
                if (build.GpuPos != build.BuildPos)
                    GPUITransformBufferUtility.ApplyMatrixOffsetToTransforms(src.Key,
                        Matrix4x4.Translate(build.GpuPos - build.BuildPos));
                // The CPU copy of the transforms is freed once they are on the GPU.
                src.Done = true;
                src.Free();
                _uploads.RemoveAt(0);
            }
            catch (Exception ex)
            {
                // A failing source is logged once per kind, marked failed and dropped, so the rest
                // of the queue keeps going.
                Plugin.WarnOnce("upload" + src.Kind.Name,
                                $"Couldn't upload far trees '{src.Kind.Name}' (band {src.Band}): {ex}");
                src.Failed = true;
                src.Free();
                _uploads.RemoveAt(0);
            }

            // Once the build reports it is fully uploaded, the entry that holds it as Pending
            // swaps to it; when no entry holds it, nothing is swapped.
            if (build.Uploaded)
            {
                var entry = _entries.Values.FirstOrDefault(e => e.Pending == build);
                if (entry != null) Swap(entry, build);
            }
        }
    }

    // ---------- watch the terrain (it moves with the island) ----------

    private void FollowTerrains()
    {
        // Pending builds follow too, so their already uploaded sources are in place when they are
        // swapped in.
        foreach (var entry in _entries.Values)
        {
            if (!entry.Terrain) continue;
            var pos = entry.Terrain.transform.position;
            Follow(entry.Active, pos);
            Follow(entry.Pending, pos);
        }
    }

    /// <summary>
    /// Only ready, uncancelled builds are moved. Example: GpuPos (0,0,0) and terrain now at
    /// (10,0,-5) translate each Done source by (10,0,-5), and GpuPos becomes the new position;
    /// sources not yet Done are left for PumpUploads.
    /// </summary>
    private void Follow(TreeBuild build, Vector3 position)
    {
        if (build == null || !build.Ready || build.Cancelled || build.GpuPos == position) return;
        var delta = position - build.GpuPos;
        build.GpuPos = position;
        var matrix = Matrix4x4.Translate(delta);
        foreach (var src in build.Sources)
            if (src.Done)
                GPUITransformBufferUtility.ApplyMatrixOffsetToTransforms(src.Key, matrix);
        _simple.MarkDirty();
    }

    // ---------- tree kinds and their GPU Instancer profiles ----------

    private TreeKind KindFor(GameObject prefab)
    {
        // Destroyed or missing prefabs have no kind; otherwise each prefab is analysed once and
        // cached.
        if (!prefab) return null;
        if (_kindByPrefab.TryGetValue(prefab, out var kind))
            return kind;
        try
        {
            // The manager list is refreshed for each new prefab, since managers can appear after
            // Setup.
            _managers = UnityEngine.Object.FindObjectsByType<GPUITreeManager>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                                          .Where(m => m).ToList();
            // Passing _kinds.Count as the index keeps each kind's Index equal to its list
            // position.
            kind = TreeKind.Analyze(_kinds.Count, prefab, _gpu, _managers);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Couldn't look at tree type '{prefab.name}': {ex.Message}");
            // A kind that could not be analysed is still stored, so the same prefab is not retried
            // on every build.
            kind = new TreeKind { Index = _kinds.Count, Prefab = prefab, Name = prefab.name, Why = "error: " + ex.Message };
        }
        _kinds.Add(kind);
        _kindByPrefab[prefab] = kind;
        var cam = Camera.main;
        Plugin.Log.LogInfo("Tree type " + kind.Describe(QualitySettings.lodBias, cam ? cam.fieldOfView : 60f));
        // trees found mid-flight still get the current brightness
        if (Mathf.Abs(Plugin.Brightness.Value - 1f) > 0.001f)
            try { kind.UpdateBrightness(Plugin.Brightness.Value); }
            catch (Exception ex) { Plugin.WarnOnce("bright" + kind.Name, $"'{kind.Name}': couldn't change brightness: {ex.Message}"); }
        return kind;
    }

    /// <summary>adds a hand-off for a terrain's game trees, the first time it's seen</summary>
    private void EnsureHandoff(TerrainEntry entry)
    {
        // A terrain hand-off whose terrain has gone takes this entry's terrain, so its distances
        // can be read again.
        if (_handoffs.TryGetValue(entry.HandoffKey, out var existing))
        {
            if (!existing.Gpu && !existing.Terrain) existing.Terrain = entry.Terrain;
            return;
        }
        // The hand-off type follows the mode of the terrain that first uses the key.
        var h = new Handoff { Key = entry.HandoffKey, Gpu = entry.Mode == "g" };
        if (h.Gpu)
            h.Manager = entry.Gpu.TreeManager;
        else
            h.Terrain = entry.Terrain;
        _handoffs[h.Key] = h;
        UpdateHandoff(h);
        if (!h.Gpu)
            Plugin.Log.LogInfo($"Terrain trees '{entry.Name}' (Unity-drawn, hand-off '{h.Key}'): the game draws them to {(float.IsInfinity(h.Distance) ? "any distance" : $"{h.Distance / 1000f:0.0} km")}, tree types without a billboard only to {(float.IsInfinity(h.Billboard) ? "the same" : $"{h.Billboard / 1000f:0.00} km")}; far versions take over from there.");
    }

    /// <summary>re-reads a hand-off's farthest game-tree distance (it changes with the game's tree-distance setting and with the LOD bias)</summary>
    private static void UpdateHandoff(Handoff h)
    {
        // GPU hand-offs take the largest maximum distance among the manager's profiles. Example:
        // profiles with 800 and 1500 give 1500; any negative distance means unlimited and gives
        // infinity, as does finding no positive distance at all.
        if (h.Gpu)
        {
            var manager = h.Manager;
            // A missing manager or terrain marks the hand-off off and leaves its distances
            // unchanged.
            if (!manager) { h.Off = true; return; }
            h.Off = !manager.isActiveAndEnabled;
            float farthest = -1f;
            bool unlimited = false;
            int n = manager.GetPrototypeCount();
            for (int p = 0; p < n; p++)
            {
                var profile = manager.GetPrototype(p)?.profile;
                if (!profile) continue;
                float maxD = profile.GetMaxDistance();
                if (maxD < 0f) unlimited = true;
                farthest = Mathf.Max(farthest, maxD);
            }
            h.Distance = unlimited || farthest <= 0f ? float.PositiveInfinity : farthest;
        }
        else
        {
            var terrain = h.Terrain;
            if (!terrain) { h.Off = true; return; }
            h.Off = !terrain.drawTreesAndFoliage;
            // A tree distance of zero or less counts as unlimited.
            h.Distance = terrain.treeDistance > 0f ? terrain.treeDistance : float.PositiveInfinity;
            // Example: tree distance 2000 and billboard distance 3000 give a billboard limit of
            // 2000; a billboard distance of zero or less falls back to the tree distance.
            h.Billboard = terrain.treeBillboardDistance > 0f
                ? Mathf.Min(h.Distance, terrain.treeBillboardDistance) : h.Distance;
        }
    }

    /// <summary>where a kind's own impostors take over on a given hand-off (infinity: never)</summary>
    private float StartFor(TreeKind kind, string handoffKey)
    {
        // Keys are the kind index and the hand-off key, as filled by Tick; with no entry, or a
        // null key, the kind never gets far trees on that hand-off.
        if (handoffKey != null && _starts.TryGetValue(kind.Index + "|" + handoffKey, out float f))
            return f;
        return float.PositiveInfinity;
    }

    private GPUIProfile Profile(TreeKind kind, string handoffKey, int band)
    {
        // A cached profile is returned only if it has not been destroyed.
        string key = kind.Index + "|" + handoffKey + "|" + band;
        if (_profiles.TryGetValue(key, out var entry) && entry.Profile != null)
            return entry.Profile;

        // Copies the game's template when Setup found one, so the far trees share its other GPU
        // Instancer settings.
        var profile = GPUIProfile.CreateNewProfile($"TreeDistance {kind.Name} {handoffKey} {band}", _template);
        profile.hideFlags = HideFlags.DontSave;
        // no shadows for the far trees
        profile.isShadowCasting = false;
        // Distance culling must stay on, since each band's window is enforced through
        // minMaxDistance.
        profile.isDistanceCulling = true;
        profile.isFrustumCulling = true;
        profile.isLODCrossFade = false;
        profile.maximumLODLevel = 0;
        profile.lodBiasAdjustment = 1f;
        profile.customShadowDistance = 0f;
        profile.enablePerObjectMotionVectors = false;
        if (profile.lightProbeSetting == GPUILightProbeSetting.BlendProbesWithSkybox)
            profile.lightProbeSetting = GPUILightProbeSetting.BlendProbes;
        // The window is set here once; Tick updates it later when distances change.
        profile.minMaxDistance = Window(kind, handoffKey, band);
        _profiles[key] = new ProfileEntry { Profile = profile, Kind = kind, HandoffKey = handoffKey, Band = band };
        // Called after changing the profile, as Tick does, so GPU Instancer receives the new
        // values.
        profile.SetParameterBufferData();
        return profile;
    }

    /// <summary>width and start of one distance band of one kind's far trees</summary>
    private Vector2 Window(TreeKind kind, string handoffKey, int band)
    {
        // (min > max culls the renderer completely)
        var none = new Vector2(Culled, Culled);
        // Disabled mod, unknown hand-off or game trees switched off all give the culled window.
        if (!Plugin.Enabled.Value || !_handoffs.TryGetValue(handoffKey, out var h) || h.Off)
            return none;
        float start = StartFor(kind, handoffKey);
        if (float.IsInfinity(start) || start >= _far)
            return none; // not drawn on this hand-off
        // Density is clamped to between 1% and 100%.
        float density = Mathf.Clamp(Plugin.FarDensity.Value, 0.01f, 1f);
        // bands whose share lies within the far density reach the far distance; the others
        // end earlier, so the density falls off toward it
        float x = (band + 0.5f) / TreeBuild.Bands;
        // Example with four bands, start 2000, far 10000, density 0.25: band 0 (x = 0.125) reaches
        // 10000, band 1 (x = 0.375) ends at 2000 + 8000 × 0.625 / 0.75 ≈ 8667 and band 3 (x =
        // 0.875) ends near 3333.
        float maxD = x <= density || density >= 0.999f
            ? _far
            : start + (_far - start) * (1f - x) / (1f - density);
        // every band begins a little before the start distance
        float minStart = Mathf.Max(0f, start * (1f - Overlap));
        // A band that would end before it begins is culled instead of getting an inverted window.
        return maxD <= minStart ? none : new Vector2(minStart, maxD);
    }

    // ---------- per frame: camera values and profile updates ----------

    private void Tick()
    {
        // Without a main camera, a 60° field of view and an unlimited far clip are assumed.
        var camera = Camera.main;
        float fov = camera ? camera.fieldOfView : 60f;
        _farClip = camera ? camera.farClipPlane : float.PositiveInfinity;
        // Example: a far distance of 20 km and a far clip of 15000 m give 14700 m.
        _far = Mathf.Min(Plugin.FarDistanceKm.Value * 1000f, _farClip * 0.98f);

        // re-read the hand-offs: the game's tree distances change with its settings
        foreach (var h in _handoffs.Values)
            UpdateHandoff(h);
        // A hand-off setting of zero or less puts no extra limit on the start distances.
        float handOff = Plugin.HandOffKm.Value * 1000f;

        // where each kind's own impostors start on each hand-off
        _starts.Clear();
        // Every kind gets a start on every hand-off, even kinds that no terrain on that hand-off
        // uses.
        foreach (var kind in _kinds)
        {
            foreach (var h in _handoffs.Values)
            {
                // where the kind's own LODs stop drawing; terrain trees use the kind's own
                // LOD bias adjustment
                float cull = h.Gpu
                    ? kind.CullDistance(QualitySettings.lodBias, fov)
                    : kind.CullDistance(QualitySettings.lodBias / Mathf.Max(0.01f, kind.LodBiasAdjust), fov);
                // The far trees start where the game's trees end or where the kind's own LODs
                // stop, whichever is nearer; for terrain hand-offs the LOD bias is divided by the
                // kind's own adjustment, kept at 0.01 or more.
                float start = Mathf.Min(h.Distance, cull);
                // the terrain draws tree types without a billboard only up to its billboard distance
                if (!h.Gpu && kind.MeshOnly && !float.IsInfinity(h.Billboard))
                    start = Mathf.Min(start, h.Billboard * 0.95f);
                // Example: a billboard distance of 500 m limits a mesh-only kind's start to 475 m;
                // the hand-off setting then caps the start again.
                if (handOff > 0f)
                    start = Mathf.Min(start, handOff);
                _starts[kind.Index + "|" + h.Key] = start;
            }
        }

        // push changed bands to their profiles
        if (_gpu)
        {
            // Only profiles whose window moved by more than 1 m are updated, so small shifts do
            // not refresh the parameter buffer on every tick.
            foreach (var entry in _profiles.Values)
            {
                var profile = entry.Profile;
                if (!profile) continue;
                var w = Window(entry.Kind, entry.HandoffKey, entry.Band);
                if ((w - profile.minMaxDistance).sqrMagnitude > 1f)
                {
                    profile.minMaxDistance = w;
                    profile.SetParameterBufferData();
                }
            }
        }
        // The simple renderer is marked dirty so it also picks up the new starts and far distance.
        _simple.MarkDirty();
        _inRange = EstimateInRange(camera);
    }

    /// <summary>rough count of the far trees this camera should be drawing (for the status panel)</summary>
    private int EstimateInRange(Camera camera)
    {
        // Uses the band windows of the first GPU-mode kind for all trees, so the count is only an
        // estimate.
        if (!camera || _kinds.Count == 0) return 0;
        var camPos = camera.transform.position;
        var kind = _kinds.FirstOrDefault(k => k.Mode == KindMode.Gpu);
        if (kind == null) return 0;
        int total = 0;
        var w = new Vector2[TreeBuild.Bands];
        foreach (var entry in _entries.Values)
        {
            var build = entry.Active;
            if (build == null || !entry.Terrain || build.GpuTrees == 0) continue;
            // The windows depend only on the hand-off, so they are computed once per terrain, not
            // once per cell.
            for (int band = 0; band < TreeBuild.Bands; band++) w[band] = Window(kind, entry.HandoffKey, band);
            var pos = entry.Terrain.transform.position;
            // Grid × Grid cells across the terrain, indexed as in TreeBuild: gz runs along z and gx
            // along x.
            float cellW = build.Size.x / TreeBuild.Grid, cellH = build.Size.z / TreeBuild.Grid;
            // Each cell is taken as a point at its centre, at the camera's height.
            for (int gz = 0; gz < TreeBuild.Grid; gz++)
            {
                for (int gx = 0; gx < TreeBuild.Grid; gx++)
                {
                    var center = pos + new Vector3((gx + 0.5f) * cellW, 0f, (gz + 0.5f) * cellH);
                    center.y = camPos.y; // only horizontal distance
                    float d = (center - camPos).magnitude;
                    // CellCounts is laid out band first, then z, then x; with Grid g the count for
                    // band b and cell (gx, gz) is at (b·g + gz)·g + gx.
                    for (int band = 0; band < TreeBuild.Bands; band++)
                        if (d >= w[band].x && d <= w[band].y)
                            total += build.CellCounts[(band * TreeBuild.Grid + gz) * TreeBuild.Grid + gx];
                }
            }
        }
        return total;
    }

    /// <summary>
    /// Runs 0.75 s after the last brightness change; each kind recomputes its albedo and reports
    /// whether it changed.
    /// </summary>
    private void ApplyBrightness()
    {
        float b = Plugin.Brightness.Value;
        foreach (var kind in _kinds)
        {
            bool changed;
            try { changed = kind.UpdateBrightness(b); }
            catch (Exception ex) { Plugin.WarnOnce("bright" + kind.Name, $"'{kind.Name}': couldn't change brightness: {ex.Message}"); continue; }
            // Only GPU kinds need the override; simple kinds and unchanged kinds are skipped.
            if (!changed || kind.Mode != KindMode.Gpu || !GPUIRenderingSystem.IsActive) continue;
            // running renderers keep the material they were registered with, so give them
            // the new one as an override
            foreach (var src in AllSources().Where(s => s.Kind == kind && s.Registered))
            {
                try
                {
                    // Without a brightened albedo the override is removed, so the renderer goes
                    // back to the material it was registered with.
                    if (kind.BrightAlbedo)
                        GPUIRenderingSystem.AddMaterialPropertyOverride(src.Key, AlbedoId, kind.BrightAlbedo, -1, -1, true);
                    else
                        GPUIRenderingSystem.RemoveMaterialPropertyOverrides(src.Key, AlbedoId);
                }
                catch (Exception ex) { Plugin.WarnOnce("brightapply", "Couldn't apply brightness to the far trees: " + ex.Message); }
            }
        }
        Plugin.Log.LogInfo($"Far tree brightness set to {b:P0}.");
    }

    /// <summary>
    /// Yields only sources of ready builds, since an unfinished build's sources still belong to the
    /// worker.
    /// </summary>
    private IEnumerable<GpuSource> AllSources()
    {
        foreach (var entry in _entries.Values)
        {
            if (entry.Active != null && entry.Active.Ready)
                foreach (var s in entry.Active.Sources) yield return s;
            if (entry.Pending != null && entry.Pending.Ready)
                foreach (var s in entry.Pending.Sources) yield return s;
        }
    }

    // ---------- report ----------

    public IEnumerable<(string, string)> StatusRows()
    {
        // Only the status row is returned when nothing is set up.
        var rows = new List<(string, string)> { ("Status", _state) };
        if (!_active) return rows;
        // Lists each distinct finite game distance of the hand-offs whose trees are on, nearest
        // first.
        var handoffs = _handoffs.Values.Where(h => !h.Off && !float.IsInfinity(h.Distance))
                                       .Select(h => h.Distance).Distinct().OrderBy(d => d).ToList();
        float setting = Plugin.HandOffKm.Value * 1000f;
        string value = handoffs.Count == 0 ? "-" : string.Join(", ", handoffs.Select(d => (d / 1000f).ToString("0.0") + " km"));
        if (setting > 0f) value += $" (set: {setting / 1000f:0.0} km)";
        if (_handoffs.Values.Any(h => h.Off)) value += " (game trees off)";
        rows.Add(("Hand-off", value));
        // The note appears when 98% of the camera's far clip is below the configured far distance,
        // which is when the clip decides _far.
        rows.Add(("Far distance", $"{_far / 1000f:0.0} km" + (_farClip * 0.98f < Plugin.FarDistanceKm.Value * 1000f ? " (camera's far clip)" : "")));
        int withFarTrees = _entries.Values.Count(e => e.Active != null && (e.Active.GpuTrees > 0 || e.Active.SimpleTrees > 0));
        int busy = _entries.Values.Count(e => e.Pending != null || e.Queued);
        rows.Add(("Terrains", $"{withFarTrees} with far trees of {_entries.Count} loaded" + (busy > 0 ? $", {busy} being built" : "")));
        long total = _entries.Values.Where(e => e.Active != null).Sum(e => e.Active.UploadedTrees);
        int kindsGpu = _kinds.Count(k => k.Mode == KindMode.Gpu), kindsSimple = _kinds.Count(k => k.Mode == KindMode.Simple);
        rows.Add(("Far trees on GPU", $"{total:N0} ({kindsGpu} tree type(s))"));
        rows.Add(("Drawn now (est.)", $"≈{_inRange:N0} impostors"));
        if (kindsSimple > 0)
            rows.Add(("Simple far trees", $"{_simple.Drawn:N0} of {Plugin.SimpleTreeCap.Value:N0} max ({kindsSimple} type(s))"));
        // Bytes still waiting to be uploaded, at 64 per tree.
        long uploading = _uploads.Sum(src => (src.Count - src.Uploaded) * 64L);
        if (uploading > 0)
            rows.Add(("Uploading", $"{uploading / 1048576.0:F1} MB left"));
        rows.Add(("CPU", $"{_cpuMs:F2} ms/frame" + (_lastBuildMs > 0 ? $", last build {_lastBuildMs:F0} ms (worker)" : "")));
        long simpleBytes = _entries.Values.Where(e => e.Active != null).SelectMany(e => e.Active.Simple).Sum(s => s.Count * 80L);
        long textureBytes = _kinds.Count(k => k.BrightAlbedo != null) * 5592405L;
        // The GPU figure uses 72 bytes per uploaded tree plus a fixed amount per brightened
        // albedo; the CPU figure adds pending upload data to the simple trees' data.
        rows.Add(("Memory", $"GPU ≈{(total * 72L + textureBytes) / 1048576.0:F0} MB, CPU ≈{(uploading + simpleBytes) / 1048576.0:F0} MB"));
        return rows;
    }

    /// <summary>
    /// Writes the status rows, then the camera values, each hand-off, each kind with its band
    /// windows per hand-off, and each terrain's build to the log.
    /// </summary>
    public void WriteReport()
    {
        var log = Plugin.Log;
        log.LogInfo("===== Tree Distance report =====");
        foreach (var (k, v) in StatusRows())
            log.LogInfo($"{k}: {v}");
        var camera = Camera.main;
        float fov = camera ? camera.fieldOfView : 60f;
        log.LogInfo($"LOD bias {QualitySettings.lodBias:0.##}, camera FOV {fov:0}°, far clip {_farClip / 1000f:0.#} km, GPU Instancer {(GPUIRenderingSystem.IsActive ? "active" : "inactive")}.");
        foreach (var h in _handoffs.Values)
            log.LogInfo($"Hand-off '{h.Key}': {(h.Gpu ? "GPU Instancer tree manager" : "Unity terrain trees")}, game distance " +
                        $"{(float.IsInfinity(h.Distance) ? "unlimited" : $"{h.Distance / 1000f:0.00} km")}" +
                        (!h.Gpu && !float.IsInfinity(h.Billboard) ? $" (types without a billboard: {h.Billboard / 1000f:0.00} km)" : "") +
                        (h.Off ? ", trees off" : "") + ".");
        foreach (var kind in _kinds)
        {
            log.LogInfo("Tree type " + kind.Describe(QualitySettings.lodBias, fov));
            foreach (var h in _handoffs.Values)
                if (kind.Mode == KindMode.Gpu)
                {
                    // Each band shows as "off" when its window is the culled one, otherwise as its
                    // start and end in km.
                    var bands = Enumerable.Range(0, TreeBuild.Bands).Select(band => Window(kind, h.Key, band)).Select(w => w.x >= Culled ? "off" : $"{w.x / 1000f:0.0}-{w.y / 1000f:0.0}");
                    log.LogInfo($"   on '{h.Key}': bands (km) " + string.Join(" ", bands));
                }
        }
        foreach (var e in _entries.Values)
        {
            var build = e.Active;
            log.LogInfo($"Terrain '{e.Name}': " + (e.Skip ? "skipped" : e.Mode) + ", " +
                (build == null ? "no far trees"
                    : $"{build.Trees:N0} trees, {build.UploadedTrees:N0} on GPU in {build.Sources.Count(s => s.Done)} group(s), {build.SimpleTrees:N0} simple, " +
                      $"built {build.BuildMs:F0} ms, at {build.GpuPos}") + (e.Pending != null ? " (rebuild in progress)" : ""));
        }
        log.LogInfo("===== end of report =====");
    }
}
