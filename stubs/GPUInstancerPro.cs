// Stand-in for GPU Instancer Pro (the instanced renderer that draws the game's trees), which
// can't be had here. A registered renderer keeps its matrices, buffer size, instance count and
// material overrides, so what a caller uploaded and shows can be read back; nothing is drawn.
namespace GPUInstancerPro;

using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

public enum GPUILightProbeSetting { Off, BlendProbes, BlendProbesWithSkybox }

public class GPUIProfile : ScriptableObject
{
    public bool isShadowCasting = true;
    public bool isDistanceCulling = true;
    public bool isFrustumCulling = true;
    public bool isLODCrossFade = true;
    public int maximumLODLevel;
    public float lodBiasAdjustment = 1f;
    public float customShadowDistance;
    public bool enablePerObjectMotionVectors = true;
    public GPUILightProbeSetting lightProbeSetting = GPUILightProbeSetting.BlendProbesWithSkybox;
    public Vector2 minMaxDistance = new Vector2(0f, 10000f);

    // A copy of the template's settings, or the defaults without one.
    public static GPUIProfile CreateNewProfile(string name, GPUIProfile template)
    {
        var profile = new GPUIProfile { name = name };
        if (template != null)
            foreach (var field in typeof(GPUIProfile).GetFields())
                field.SetValue(profile, field.GetValue(template));
        return profile;
    }

    // Negative: the trees are not culled by distance.
    public float GetMaxDistance() => isDistanceCulling ? minMaxDistance.y : -1f;

    // Gives the profile its slot in the parameter buffer; the renderers read it from there.
    public void SetParameterBufferData()
    {
        var indexes = GPUIRenderingSystem.Instance?.ParameterBufferIndexes;
        if (indexes != null && !indexes.ContainsKey(this)) indexes[this] = indexes.Count;
    }
}

public class GPUILODGroupData : ScriptableObject
{
    public Renderer[] renderers = new Renderer[0];

    public static GPUILODGroupData CreateLODGroupData(Renderer[] renderers) =>
        new GPUILODGroupData { renderers = renderers, name = renderers.Length > 0 ? renderers[0].name : "" };
}

public class GPUIPrototype
{
    public GameObject prefabObject;
    public GPUILODGroupData gpuiLODGroupData;
    public GPUIProfile profile;

    public GPUIPrototype(GameObject prefab, GPUIProfile profile)
    {
        prefabObject = prefab;
        this.profile = profile;
    }

    public GPUIPrototype(GPUILODGroupData lodGroupData, GPUIProfile profile)
    {
        gpuiLODGroupData = lodGroupData;
        this.profile = profile;
    }
}

// What the pre-cull callbacks are handed; the plug-in reads nothing of it.
public class GPUICameraData { }

// One registered renderer as the rendering system holds it.
public sealed class GPUIRendererData
{
    public GPUIPrototype Prototype;
    public Matrix4x4[] Matrices = new Matrix4x4[0];
    public int InstanceCount;
    public readonly Dictionary<int, object> Overrides = new Dictionary<int, object>();
}

public class GPUIRenderingSystem : MonoBehaviour
{
    public static GPUIRenderingSystem Instance { get; private set; }
    public static bool IsActive => Instance && Instance.isActiveAndEnabled;

    public readonly Dictionary<ScriptableObject, int> ParameterBufferIndexes = new Dictionary<ScriptableObject, int>();
    public readonly Dictionary<int, GPUIRendererData> Renderers = new Dictionary<int, GPUIRendererData>();
    internal readonly List<Action<GPUICameraData>> PreCull = new List<Action<GPUICameraData>>();
    internal int NextKey = 1;

    private void Awake() => Instance = this;

    // Runs the pre-cull callbacks before a camera is culled.
    public void CullCamera()
    {
        foreach (var callback in PreCull.ToArray()) callback(new GPUICameraData());
    }

    public static void AddMaterialPropertyOverride(int renderKey, int nameID, object value, int lodIndex, int rendererIndex, bool persistent) =>
        GPUICoreAPI.Get(renderKey).Overrides[nameID] = value;

    public static void RemoveMaterialPropertyOverrides(int renderKey, int nameID) =>
        GPUICoreAPI.Get(renderKey).Overrides.Remove(nameID);
}

public static class GPUICoreAPI
{
    internal static GPUIRendererData Get(int renderKey) =>
        GPUIRenderingSystem.IsActive && GPUIRenderingSystem.Instance.Renderers.TryGetValue(renderKey, out var data)
            ? data : throw new ArgumentException("No renderer with key " + renderKey);

    public static void AddCameraEventOnPreCull(Action<GPUICameraData> callback) => GPUIRenderingSystem.Instance?.PreCull.Add(callback);

    public static void RemoveCameraEventOnPreCull(Action<GPUICameraData> callback) => GPUIRenderingSystem.Instance?.PreCull.Remove(callback);

    // Refused while the system is off or when the prototype has nothing to draw.
    public static bool RegisterRenderer(UnityEngine.Object owner, GPUIPrototype prototype, ref int renderKey)
    {
        if (!GPUIRenderingSystem.IsActive || !owner || prototype?.profile == null
            || (!prototype.prefabObject && !prototype.gpuiLODGroupData))
            return false;
        var system = GPUIRenderingSystem.Instance;
        renderKey = system.NextKey++;
        system.Renderers[renderKey] = new GPUIRendererData { Prototype = prototype };
        return true;
    }

    public static void SetBufferSize(int renderKey, int bufferSize) => Array.Resize(ref Get(renderKey).Matrices, bufferSize);

    public static void SetInstanceCount(int renderKey, int instanceCount)
    {
        var data = Get(renderKey);
        if (instanceCount > data.Matrices.Length) throw new ArgumentOutOfRangeException(nameof(instanceCount));
        data.InstanceCount = instanceCount;
    }

    public static void SetTransformBufferData(int renderKey, NativeArray<Matrix4x4> matrices, int managedBufferStartIndex,
                                              int graphicsBufferStartIndex, int count, bool isOverwritePreviousFrameBuffer)
    {
        var target = Get(renderKey).Matrices;
        for (int i = 0; i < count; i++)
            target[graphicsBufferStartIndex + i] = matrices[managedBufferStartIndex + i];
    }

    public static void DisposeRenderer(int renderKey)
    {
        Get(renderKey);
        GPUIRenderingSystem.Instance.Renderers.Remove(renderKey);
    }
}

public static class GPUITransformBufferUtility
{
    // Moves every matrix in the renderer's buffer by the offset.
    public static void ApplyMatrixOffsetToTransforms(int renderKey, Matrix4x4 offset)
    {
        var matrices = GPUICoreAPI.Get(renderKey).Matrices;
        for (int i = 0; i < matrices.Length; i++) matrices[i] = offset * matrices[i];
    }
}
