namespace TreeDistance;

using System.Collections.Generic;
using GPUInstancerPro;
using GPUInstancerPro.TerrainModule;
using UnityEngine;

// How a tree type's far trees are drawn.
internal enum KindMode
{
    // Nothing to draw, or the type couldn't be looked at: its trees count as without a far model.
    Unused,
    // GPU Instancer draws the type's far impostor.
    Gpu,
    // No far impostor: SimpleRenderer draws the prototype's own meshes.
    Simple,
    // A far impostor, but GPU Instancer is not active, and SimpleRenderer is only for types
    // without one: no far trees.
    OffDistantLod,
}

// The part of a tree type that the build's worker thread reads.
internal struct KindInfo
{
    public KindMode Mode;
    public bool ApplyRotation;
    public Vector3 PrefabScale;
}

// One tree type (the prefab of a terrain's tree prototype): how its far trees are drawn, where
// its own LODs stop drawing, and the brightened copies of what it draws.
internal sealed class TreeKind
{
    private static readonly int AlbedoId = Shader.PropertyToID("_Albedo");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    public int Index;
    public GameObject Prefab;
    public string Name;
    public string Why;
    public KindMode Mode;
    public bool ApplyRotation;
    public Vector3 PrefabScale = Vector3.one;
    public bool MeshOnly;
    public float LodBiasAdjust = 1f;
    public SimplePart[] Parts = new SimplePart[0];
    public int VisibleCount;
    public GPUILODGroupData LodData;
    public Texture2D BrightAlbedo;

    private LODGroup _lodGroup;
    private Texture _albedo;

    public static TreeKind Analyze(int index, GameObject prefab, bool gpu, List<GPUITreeManager> managers)
    {
        var kind = new TreeKind { Index = index, Prefab = prefab, Name = prefab.name, PrefabScale = prefab.transform.localScale };
        kind._lodGroup = prefab.GetComponent<LODGroup>();
        // The terrain rotates only trees with a LODGroup; the others get no billboard from it here
        // and are drawn only to its billboard distance.
        kind.ApplyRotation = kind._lodGroup;
        kind.MeshOnly = !kind.ApplyRotation;

        // The last LOD is what the game shows farthest away; without a LODGroup every mesh
        // renderer is drawn.
        Renderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>();
        Renderer impostor = null;
        if (kind._lodGroup)
        {
            var lods = kind._lodGroup.GetLODs();
            renderers = lods.Length > 0 ? lods[lods.Length - 1].renderers ?? new Renderer[0] : new Renderer[0];
            foreach (var r in renderers)
            {
                // The impostor's picture is in "_Albedo", the property the brightness override replaces.
                var material = r ? r.sharedMaterial : null;
                if (material && material.HasProperty(AlbedoId) && material.GetTexture(AlbedoId))
                {
                    impostor = r;
                    kind._albedo = material.GetTexture(AlbedoId);
                    break;
                }
            }
        }

        if (impostor && gpu)
        {
            kind.Mode = KindMode.Gpu;
            kind.LodData = GPUILODGroupData.CreateLODGroupData(new[] { impostor });
            kind.LodData.hideFlags = HideFlags.DontSave;
            kind.Why = $"far impostor '{impostor.name}'";
        }
        else if (impostor)
        {
            kind.Mode = KindMode.OffDistantLod;
            kind.Why = $"far impostor '{impostor.name}', but GPU Instancer is not active";
        }
        else
        {
            kind.Parts = PartsOf(prefab, renderers);
            kind.Mode = kind.Parts.Length > 0 ? KindMode.Simple : KindMode.Unused;
            kind.Why = kind.Parts.Length > 0 ? "no far impostor, drawn from its own meshes" : "nothing to draw";
        }

        // The game's own profile for this prefab may scale the LOD bias for its trees.
        foreach (var manager in managers)
        {
            for (int i = 0, n = manager ? manager.GetPrototypeCount() : 0; i < n; i++)
            {
                var prototype = manager.GetPrototype(i);
                if (prototype != null && prototype.prefabObject == prefab && prototype.profile)
                {
                    kind.LodBiasAdjust = prototype.profile.lodBiasAdjustment;
                    return kind;
                }
            }
        }

        return kind;
    }

    // One part per submesh of each mesh renderer, placed relative to the prefab's root.
    private static SimplePart[] PartsOf(GameObject prefab, Renderer[] renderers)
    {
        var root = prefab.transform.worldToLocalMatrix;
        var parts = new List<SimplePart>();
        foreach (var r in renderers)
        {
            var filter = r is MeshRenderer && r ? r.GetComponent<MeshFilter>() : null;
            var mesh = filter ? filter.sharedMesh : null;
            if (!mesh)
            {
                continue;
            }

            var offset = root * r.transform.localToWorldMatrix;
            var materials = r.sharedMaterials;
            // Unity leaves submeshes without a material undrawn.
            for (int s = 0; s < mesh.subMeshCount && s < materials.Length; s++)
            {
                if (materials[s])
                {
                    parts.Add(new SimplePart
                    {
                        Mesh = mesh, SubMesh = s, Original = materials[s], Material = materials[s],
                        Offset = offset, IdentityOffset = offset.isIdentity, Layer = r.gameObject.layer,
                    });
                }
            }
        }

        return parts.ToArray();
    }

    // Where the type's own LODs stop drawing (m): Unity culls a LODGroup once its size, times
    // the LOD bias, fills less than the last LOD's share of the screen height.
    public float CullDistance(float lodBias, float fov)
    {
        var lods = _lodGroup ? _lodGroup.GetLODs() : null;
        float height = lods != null && lods.Length > 0 ? lods[lods.Length - 1].screenRelativeTransitionHeight : 0f;
        if (height <= 0f)
        {
            return float.PositiveInfinity;
        }

        float size = _lodGroup.size * Mathf.Max(Mathf.Abs(PrefabScale.x), Mathf.Max(Mathf.Abs(PrefabScale.y), Mathf.Abs(PrefabScale.z)));
        return size * lodBias * LodBiasAdjust / (2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * height);
    }

    // Returns whether anything the kind draws changed.
    public bool UpdateBrightness(float b)
    {
        bool full = Mathf.Abs(b - 1f) <= 0.001f;
        if (Mode == KindMode.Gpu && _albedo)
        {
            if (full && !BrightAlbedo)
            {
                return false;
            }

            var old = BrightAlbedo;
            BrightAlbedo = full ? null : Brightened(_albedo, b, Name);
            if (old)
            {
                Object.Destroy(old);
            }

            return true;
        }

        if (Mode != KindMode.Simple)
        {
            return false;
        }

        foreach (var part in Parts)
        {
            if (part.Material != part.Original)
            {
                Object.Destroy(part.Material);
            }

            part.Material = part.Original;
            if (!full && part.Original.HasProperty(ColorId))
            {
                var c = part.Original.color;
                part.Material = new Material(part.Original) { color = new Color(c.r * b, c.g * b, c.b * b, c.a), hideFlags = HideFlags.DontSave };
            }
        }

        return Parts.Length > 0;
    }

    // A copy of the texture with its colours times b. It is read back through a render texture,
    // which works for a texture that isn't CPU-readable, as the game's impostors are.
    private static Texture2D Brightened(Texture source, float b, string name)
    {
        var rt = RenderTexture.GetTemporary(source.width, source.height, 0);
        var previous = RenderTexture.active;
        Graphics.Blit(source, rt);
        RenderTexture.active = rt;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true)
        {
            name = "TreeDistance brightness " + name,
            hideFlags = HideFlags.DontSave,
        };
        copy.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(rt);

        var pixels = copy.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            var c = pixels[i];
            pixels[i] = new Color32(Scale(c.r, b), Scale(c.g, b), Scale(c.b, b), c.a);
        }

        copy.SetPixels32(pixels);
        // Mipmaps from the new pixels; the CPU copy is dropped, since only the GPU reads it.
        copy.Apply(true, true);
        return copy;
    }

    private static byte Scale(byte v, float b) => (byte)Mathf.Min(255, Mathf.RoundToInt(v * b));

    // Frees what the kind made; the prefab and its own materials are the game's.
    public void Destroy()
    {
        if (LodData)
        {
            Object.Destroy(LodData);
        }

        if (BrightAlbedo)
        {
            Object.Destroy(BrightAlbedo);
        }

        LodData = null;
        BrightAlbedo = null;
        foreach (var part in Parts)
        {
            if (part.Material != part.Original)
            {
                Object.Destroy(part.Material);
            }

            part.Material = part.Original;
        }
    }

    // The line that follows "Tree type " in the log.
    public string Describe(float lodBias, float fov)
    {
        float end = CullDistance(lodBias, fov);
        string own = float.IsInfinity(end) ? "at no distance" : $"at {end / 1000f:0.00} km";
        string draws = Mode == KindMode.Gpu || Mode == KindMode.OffDistantLod ? "1 impostor" : $"{Parts.Length} part(s)";
        return $"'{Name}' (#{Index}): {Mode}, {Why}; its own LODs end {own}; {draws}.";
    }
}
