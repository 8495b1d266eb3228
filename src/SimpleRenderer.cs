namespace TreeDistance;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Fallback for tree types that have no far impostor: draws each of their trees from the
// prototype's own meshes, capped so an island with tens of thousands of such trees doesn't
// cost the CPU every frame. The list of things to draw is refreshed only when the camera
// has moved, the list was marked dirty, or two seconds have passed; drawing in between is
// a loop over matrices.
internal sealed class SimpleRenderer
{
    private const int Batch = 1023;          // the graphics API limit per RenderMeshInstanced call
    private const float MoveThreshold = 40f; // metres of camera movement before a refresh
    private const float MinInterval = 0.25f;
    private const float MaxInterval = 2f;

    private bool _dirty = true;
    /// <summary>
    /// Far in the past, so the first Update isn't held back by MinInterval.
    /// </summary>
    private float _lastRefresh = -100f;
    /// <summary>
    /// Far from any real camera, so the first Update counts as moved.
    /// </summary>
    private Vector3 _lastCamera = new Vector3(float.MaxValue, 0f, 0f);
    private float _capScale = 1f;   // proportional thinning while over the cap
    private readonly List<TreeKind> _drawn = new List<TreeKind>();

    public int Drawn { get; private set; }

    public void MarkDirty() => _dirty = true;

    public void Clear()
    {
        _drawn.Clear();
        Drawn = 0;
        _dirty = true;
        _capScale = 1f;
    }

    // source lists the built terrains with their simple-tree data and hand-off key.
    public void Update(
        Camera camera,
        Func<IEnumerable<(Terrain, TreeBuild, string)>> source,
        List<TreeKind> kinds,
        Func<TreeKind, string, float> start,
        float far,
        float density,
        int cap)
    {
        var eye = camera.transform.position;
        if (!Finite(eye) || !Finite(far) || far <= 0f)
        {
            return;
        }

        float now = Time.realtimeSinceStartup;
        float sinceLast = now - _lastRefresh;
        bool moved = (eye - _lastCamera).sqrMagnitude > MoveThreshold * MoveThreshold;
        // A refresh happens every MaxInterval regardless. Otherwise it needs a change (dirty or
        // moved) and is throttled to one per MinInterval.
        if (sinceLast >= MaxInterval || ((_dirty || moved) && sinceLast >= MinInterval))
        {
            Refresh(eye, source(), kinds, start, far, density, cap);
            _lastRefresh = now;
            _lastCamera = eye;
            _dirty = false;
        }

        // Draws every frame from the last refresh's matrices, even when no refresh happened.
        Draw(eye, far);
    }

    // Rebuild the visible list from the built terrains: per kind, every tree between the
    // kind's start distance and the far distance, thinned with distance toward the far
    // density.
    private void Refresh(
        Vector3 eye,
        IEnumerable<(Terrain, TreeBuild, string)> entries,
        List<TreeKind> kinds,
        Func<TreeKind, string, float> start,
        float far,
        float density,
        int cap)
    {
        foreach (var kind in kinds)
        {
            kind.VisibleCount = 0;
        }

        _drawn.Clear();
        Drawn = 0;
        if (cap <= 0 || !Plugin.Enabled.Value)
        {
            return;
        }

        // Keeps density above zero, so a tree at the far distance still has a keep chance of at
        // least 1%.
        density = Mathf.Clamp(density, 0.01f, 1f);

        // Every tree in view is counted; when there are more than the cap, the next
        // refresh thins all of them proportionally instead of filling the cap with
        // whichever come first.
        int total = 0, kept = 0;
        foreach (var (terrain, build, handoffKey) in entries)
        {
            if (terrain == null || build == null || build.Cancelled || build.Simple.Length == 0)
            {
                continue;
            }

            var origin = terrain.transform.position;
            if (!Finite(origin))
            {
                continue;
            }

            foreach (var set in build.Simple)
            {
                var kind = set.Kind;
                if (kind.Mode != KindMode.Simple || kind.Parts.Length == 0)
                {
                    continue;
                }

                // An infinite start means the kind isn't drawn on this hand-off.
                float near = start(kind, handoffKey);
                if (float.IsInfinity(near) || near >= far)
                {
                    continue;
                }

                // At least 1, so the thinning fraction never divides by zero when the start is
                // just short of far.
                float span = Mathf.Max(1f, far - near);
                // Squared distances let trees outside the ring be rejected without a square root.
                float nearSqr = near * near, farSqr = far * far;
                for (int i = 0; i < set.Count; i++)
                {
                    var p = set.Position[i];
                    float dx = origin.x + p.x - eye.x;
                    float dy = origin.y + p.y - eye.y;
                    float dz = origin.z + p.z - eye.z;
                    float sqr = dx * dx + dy * dy + dz * dz;
                    if (sqr < nearSqr || sqr > farSqr)
                    {
                        continue;
                    }

                    // Example with density 0.35: keep is 1 at the start, 0.675 halfway, and 0.35
                    // at far. The rank is stable per tree, so the same trees stay drawn as the
                    // camera moves.
                    float keep = 1f - (1f - density) * Mathf.Clamp01((Mathf.Sqrt(sqr) - near) / span);
                    float rank = set.Rank[i];
                    if (rank >= keep)
                    {
                        continue;
                    }

                    // Counts every tree that survives thinning, before the cap, so the next
                    // refresh can scale them all.
                    total++;
                    // _capScale comes from the previous refresh. The kept >= cap test still holds
                    // the hard limit within this refresh.
                    if (rank >= keep * _capScale || kept >= cap)
                    {
                        continue;
                    }

                    var m = set.Local[i];
                    m.m03 += origin.x;
                    m.m13 += origin.y;
                    m.m23 += origin.z;
                    if (!FiniteMatrix(m))
                    {
                        continue;
                    }

                    Add(kind, m);
                    kept++;
                }
            }
        }

        // Example: cap 15000 with 30000 in view gives 0.5, so the next refresh keeps only trees
        // with rank below keep × 0.5. The 0.02 floor stops it from reaching zero.
        _capScale = total > cap ? Mathf.Max(0.02f, cap / (float)total) : 1f;
        Drawn = kept;
        foreach (var kind in kinds)
        {
            if (kind.Mode == KindMode.Simple && kind.VisibleCount > 0)
            {
                _drawn.Add(kind);
            }
        }
    }

    private static void Add(TreeKind kind, Matrix4x4 m)
    {
        int n = kind.VisibleCount;
        foreach (var part in kind.Parts)
        {
            // All parts of a kind share index n. Arrays grow by doubling from 256 and are never
            // shrunk, so refreshes stop allocating once they are large enough.
            if (part.Visible.Length <= n)
            {
                Array.Resize(ref part.Visible, Math.Max(256, part.Visible.Length * 2));
            }

            // The part's own offset is applied in the tree's local space, after the tree matrix.
            part.Visible[n] = part.IdentityOffset ? m : m * part.Offset;
        }

        kind.VisibleCount = n + 1;
    }

    // NaN or infinite inputs (camera, terrain position, a mod's matrix) are skipped rather
    // than drawn.
    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    private static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);

    private static bool FiniteMatrix(Matrix4x4 m)
    {
        for (int i = 0; i < 16; i++)
        {
            if (!Finite(m[i]))
            {
                return false;
            }
        }

        return true;
    }

    private void Draw(Vector3 eye, float far)
    {
        if (_drawn.Count == 0)
        {
            return;
        }

        // Bounds centred on the camera that cover every tree up to far, plus a margin, so bounds
        // culling never drops a batch.
        var bounds = new Bounds(eye, Vector3.one * (far * 2f + 1000f));
        foreach (var kind in _drawn)
        {
            int total = kind.VisibleCount;
            foreach (var part in kind.Parts)
            {
                if (part.Material == null || part.Mesh == null)
                {
                    continue;
                }

                var prm = new RenderParams(part.Material)
                {
                    layer = part.Layer,
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = true,
                    worldBounds = bounds,
                };
                // Example: 2500 visible trees give calls of 1023, 1023 and 454 instances, starting
                // at 0, 1023 and 2046.
                for (int start = 0; start < total; start += Batch)
                {
                    Graphics.RenderMeshInstanced(prm, part.Mesh, part.SubMesh, part.Visible,
                        Mathf.Min(Batch, total - start), start);
                }
            }
        }
    }
}
