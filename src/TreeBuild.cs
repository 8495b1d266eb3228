/*
 * Turns one terrain's TreeInstance array into drawable data for a worker thread or the main
 * thread. Run maps each tree's prototype to a kind. It puts GPU kinds into one GpuSource per kind
 * and band, holding world-positioned matrices in native arrays. It puts simple kinds into a
 * SimpleSet holding terrain-local matrices, positions and ranks. A per-tree hash rank picks the
 * band. SimpleRenderer reuses the same rank for thinning. Ready and Cancelled are the handshake
 * with the thread that polls and uploads. Uploaded and UploadedTrees read the Done and Failed
 * flags on each source. FreeData releases the native memory.
 */
namespace TreeDistance;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections;
using UnityEngine;

// One terrain's trees, split into GPU-drawn distance bands and simple-renderer sets, with
// their matrices ready for upload and a per-band grid of tree counts.
internal sealed class TreeBuild
{
    /// <summary>
    /// Each GPU tree lands in one of 8 bands chosen by its rank; the grid splits the terrain into
    /// 16 by 16 cells.
    /// </summary>
    public const int Bands = 8;
    public const int Grid = 16;

    public UnityEngine.Object Token;
    public string HandoffKey;
    public Vector3 BuildPos, GpuPos, Size;
    public readonly List<GpuSource> Sources = new List<GpuSource>();
    public SimpleSet[] Simple = new SimpleSet[0];
    /// <summary>
    /// Indexed (band * Grid + gz) * Grid + gx, giving 8 * 16 * 16 = 2048 counters.
    /// </summary>
    public int[] CellCounts = new int[Bands * Grid * Grid];
    public int Trees, GpuTrees, SimpleTrees, Unused;
    public double BuildMs;
    /// <summary>
    /// Volatile because Run can run on another thread while the main thread polls Ready and sets
    /// Cancelled.
    /// </summary>
    public volatile bool Ready, Cancelled;
    public string Error;
    /// <summary>
    /// True when every source has either finished or failed; a build with no sources counts as
    /// uploaded.
    /// </summary>
    public bool Uploaded
    {
        get
        {
            foreach (var src in Sources)
            {
                if (!src.Done && !src.Failed)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public int UploadedTrees
    {
        get
        {
            int n = 0;
            foreach (var src in Sources)
            {
                // Failed sources add nothing, so this can stay below GpuTrees.
                if (src.Done)
                {
                    n += src.Count;
                }
            }

            return n;
        }
    }

    public void FreeData()
    {
        foreach (var src in Sources)
        {
            src.Free();
        }

        // An empty Simple makes SimpleRenderer skip this build.
        Simple = new SimpleSet[0];
    }

    // Hash of a tree's horizontal position to [0, 1): a stable per-tree value used for the
    // band choice and for thinning.
    public static float Rank(Vector3 p)
    {
        // Only x and z feed the hash, so a tree's rank ignores its height.
        int h = BitConverter.SingleToInt32Bits(p.x) * unchecked((int)0x9E3779B1)
            ^ BitConverter.SingleToInt32Bits(p.z) * unchecked((int)0x85EBCA77);
        h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x2C1B3C6D);
        h = (h ^ (int)((uint)h >> 12)) * unchecked((int)0x297A2D39);
        // Keeps the low 24 bits and divides by 2^24, so the result stays below 1: 0xFFFFFF gives
        // 16777215/16777216.
        return ((h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777216f;
    }

    // Sorts the trees into bands and simple sets and builds their matrices. Touches no
    // Unity objects, so it can run off the main thread; the arrays use the Persistent
    // allocator so they outlive the build.
    public void Run(TreeInstance[] trees, int[] prototypeKind, KindInfo[] kinds, TreeKind[] kindObjects)
    {
        var timer = Stopwatch.StartNew();
        GpuSource[] arrays = null;
        try
        {
            // prototypeKind maps a terrain prototype index to an index into kinds and kindObjects,
            // or -1 for none.
            int k = kinds.Length;
            // Count per kind and band first, so every array is allocated once at its final
            // size; then fill them.
            var counts = new int[k * Bands];
            var simpleCounts = new int[k];
            int n = trees.Length;
            for (int i = 0; i < n; i++)
            {
                if (Cancelled)
                {
                    // Nothing is allocated yet in the first pass, so returning frees nothing;
                    // finally still sets Ready.
                    return;
                }

                int p = trees[i].prototypeIndex;
                // An out-of-range prototype index counts as unused, as -1 does.
                int kind = p >= 0 && p < prototypeKind.Length ? prototypeKind[p] : -1;
                if (kind < 0)
                {
                    Unused++;
                    continue;
                }

                var mode = kinds[kind].Mode;
                if (mode == KindMode.Gpu)
                {
                    // TreeInstance positions are normalized to the terrain; scaling by Size gives
                    // metres, so (0.5, 0.1, 0.25) on a 1000 x 600 x 1000 terrain gives (500, 60,
                    // 250).
                    var localPos = Vector3.Scale(trees[i].position, Size);
                    // Min keeps the index at 7 or below: rank 0.99 gives (int)7.92 = 7.
                    int band = Mathf.Min(Bands - 1, (int)(Rank(localPos) * Bands));
                    counts[kind * Bands + band]++;
                }
                else if (mode == KindMode.Simple)
                {
                    simpleCounts[kind]++;
                }
                else
                {
                    Unused++;
                }
            }

            // Kind and band pairs with no trees stay null.
            arrays = new GpuSource[k * Bands];
            for (int kind = 0; kind < k; kind++)
            {
                for (int band = 0; band < Bands; band++)
                {
                    int c = counts[kind * Bands + band];
                    if (c == 0)
                    {
                        continue;
                    }

                    arrays[kind * Bands + band] = new GpuSource
                    {
                        Build = this,
                        Kind = kindObjects[kind],
                        Band = band,
                        Count = c,
                        Data = new NativeArray<Matrix4x4>(c, Allocator.Persistent, NativeArrayOptions.UninitializedMemory),
                    };
                }
            }

            var sets = new SimpleSet[k];
            for (int kind = 0; kind < k; kind++)
            {
                if (simpleCounts[kind] == 0)
                {
                    continue;
                }

                sets[kind] = new SimpleSet
                {
                    Kind = kindObjects[kind],
                    Position = new Vector3[simpleCounts[kind]],
                    Local = new Matrix4x4[simpleCounts[kind]],
                    Rank = new float[simpleCounts[kind]],
                };
            }

            // Next write index for each kind and band slot.
            var filled = new int[k * Bands];
            for (int i = 0; i < n; i++)
            {
                if (Cancelled)
                {
                    // Cancelled mid-fill: the native arrays are released here, since Sources is
                    // still empty and nothing else holds them.
                    DisposeArrays(arrays);
                    return;
                }

                var tree = trees[i];
                int p = tree.prototypeIndex;
                int kind = p >= 0 && p < prototypeKind.Length ? prototypeKind[p] : -1;
                if (kind < 0)
                {
                    continue;
                }

                var info = kinds[kind];
                // Unused kinds are skipped; every mode besides Gpu and Unused takes the simple
                // branch.
                if (info.Mode == KindMode.Unused)
                {
                    continue;
                }

                var localPos = Vector3.Scale(tree.position, Size);
                float rank = Rank(localPos);
                var local = Matrix(localPos, tree, info);
                if (info.Mode == KindMode.Gpu)
                {
                    int band = Mathf.Min(Bands - 1, (int)(rank * Bands));
                    var src = arrays[kind * Bands + band];
                    // GPU matrices get BuildPos baked in now. Simple ones stay terrain-local, and
                    // SimpleRenderer adds the terrain's position at each refresh.
                    local.m03 += BuildPos.x;
                    local.m13 += BuildPos.y;
                    local.m23 += BuildPos.z;
                    src.Data[filled[kind * Bands + band]++] = local;
                    // Clamping keeps a tree at normalized 1.0, which would give cell 16, inside
                    // cell 15.
                    int gx = Mathf.Clamp((int)(tree.position.x * Grid), 0, Grid - 1);
                    int gz = Mathf.Clamp((int)(tree.position.z * Grid), 0, Grid - 1);
                    CellCounts[(band * Grid + gz) * Grid + gx]++;
                    GpuTrees++;
                }
                else
                {
                    var set = sets[kind];
                    set.Position[set.Count] = localPos;
                    set.Local[set.Count] = local;
                    set.Rank[set.Count] = rank;
                    set.Count++;
                    SimpleTrees++;
                }
            }

            // Counts every instance, unused ones included.
            Trees = n;
            // Only non-null slots are kept, ordered by kind and then band.
            foreach (var src in arrays)
            {
                if (src != null)
                {
                    Sources.Add(src);
                }
            }

            var simple = new List<SimpleSet>();
            foreach (var set in sets)
            {
                if (set != null)
                {
                    simple.Add(set);
                }
            }

            Simple = simple.ToArray();
        }
        catch (Exception e)
        {
            // On failure, any partial native arrays are released and both outputs emptied; Error
            // keeps the full exception text.
            Error = e.ToString();
            DisposeArrays(arrays);
            Sources.Clear();
            Simple = new SimpleSet[0];
        }
        finally
        {
            // Runs on every exit, including cancel returns and errors, so a reader of Ready must
            // also check Cancelled and Error.
            BuildMs = timer.Elapsed.TotalMilliseconds;
            Ready = true;
        }
    }

    private static void DisposeArrays(GpuSource[] arrays)
    {
        if (arrays == null)
        {
            return;
        }

        foreach (var src in arrays)
        {
            src?.Free();
        }
    }

    // Terrain-local TreeInstance to a matrix at the scaled local position: width scales x
    // and z, height scales y, rotation is about y.
    private static Matrix4x4 Matrix(Vector3 p, TreeInstance tree, KindInfo info)
    {
        // Width scales both horizontal axes, height the vertical one, each times the prefab's own
        // scale.
        float sx = tree.widthScale * info.PrefabScale.x, sy = tree.heightScale * info.PrefabScale.y, sz = tree.widthScale * info.PrefabScale.z;
        float cos = 1f, sin = 0f;
        if (info.ApplyRotation)
        {
            cos = (float)Math.Cos(tree.rotation);
            sin = (float)Math.Sin(tree.rotation);
        }

        // A rotation about y with scale per column and the position in the last column: the x axis
        // maps to (cos, 0, -sin) times sx.
        return new Matrix4x4
        {
            m00 = cos * sx, m01 = 0f, m02 = sin * sz, m03 = p.x,
            m10 = 0f, m11 = sy, m12 = 0f, m13 = p.y,
            m20 = -sin * sx, m21 = 0f, m22 = cos * sz, m23 = p.z,
            m30 = 0f, m31 = 0f, m32 = 0f, m33 = 1f,
        };
    }
}

internal sealed class GpuSource
{
    public TreeBuild Build;
    public TreeKind Kind;
    public int Band;
    public NativeArray<Matrix4x4> Data;
    public int Count, Uploaded;
    public int Key;
    public bool Registered, Done, Failed;

    public void Free()
    {
        // A never-allocated NativeArray reports IsCreated false, so this is skipped for it.
        if (Data.IsCreated)
        {
            Data.Dispose();
        }
    }
}

/// <summary>
/// Parallel arrays indexed 0 to Count - 1; after Run, Count equals their length.
/// </summary>
internal sealed class SimpleSet
{
    public TreeKind Kind;
    public Vector3[] Position;
    public Matrix4x4[] Local;
    public float[] Rank;
    public int Count;
}
