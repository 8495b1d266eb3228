// Stand-in for Unity's engine (UnityEngine), which can't be had here: the members that the
// plug-in, the example and the tests call, each doing its work plainly. Nothing is drawn on
// screen, transforms have no rotation, and Time is advanced by the host's frame loop.
namespace UnityEngine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

public enum FindObjectsSortMode { None, InstanceID }

public enum FindObjectsInactive { Exclude, Include }

public enum TextureFormat { RGBA32 = 4 }

public class UnityException : Exception
{
    public UnityException(string message) : base(message) { }
}

public class Object
{
    // The objects made and not yet destroyed, as the engine's object table.
    private static readonly List<Object> Live = new List<Object>();
    private static int _nextId;
    private readonly int _id = ++_nextId;
    private bool _destroyed;

    public Object() => Live.Add(this);

    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => _id;

    // A destroyed object counts as null, as in Unity.
    public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

    public static bool operator ==(Object a, Object b)
    {
        if (ReferenceEquals(a, null)) return !b;
        if (ReferenceEquals(b, null)) return !a;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

    public override int GetHashCode() => _id;

    // Destroys at once rather than at the end of the frame; a behaviour gets its OnDestroy.
    public static void Destroy(Object o)
    {
        // Unity also calls OnDisable before OnDestroy on an enabled behaviour; here only OnDestroy
        // runs, and a Transform destroyed on its own is removed like any other component, which
        // Unity refuses.
        if (!o) return;
        o._destroyed = true;
        Live.Remove(o);
        if (o is GameObject go)
        {
            foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
            foreach (var c in go.Components.ToList()) Destroy(c);
        }
        else if (o is Component c)
        {
            c.gameObject.Components.Remove(c);
            if (c is MonoBehaviour) Component.Call(c, "OnDestroy");
        }
    }

    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
        FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);

    // Every object is active here, so both overloads find every live object of the type.
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object =>
        Live.OfType<T>().ToArray();
}

public class ScriptableObject : Object { }

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }
    public int layer { get; set; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // As in Unity, the new component's Awake runs before AddComponent returns.
    public Component AddComponent(Type type)
    {
        // Only Awake runs; in Unity OnEnable follows at once and Start runs before the behaviour's
        // first Update, and neither is called anywhere in this stub.
        var c = (Component)Activator.CreateInstance(type);
        c.gameObject = this;
        c.name = name;
        Components.Add(c);
        if (c is MonoBehaviour) Component.Call(c, "Awake");
        return c;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

    public T[] GetComponentsInChildren<T>() =>
        GetComponents<T>().Concat(transform.Children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T[] GetComponents<T>() => gameObject.GetComponents<T>();

    // Unity calls a behaviour's message methods whatever their access.
    internal static void Call(object target, string message) =>
        target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
              ?.Invoke(target, null);
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    /// <summary>
    /// With no active state on game objects, this turns false only when the behaviour is disabled
    /// or destroyed; Unity also requires the game object to be active in the hierarchy.
    /// </summary>
    public bool isActiveAndEnabled => this && enabled;
}

public class MonoBehaviour : Behaviour { }

public sealed class Transform : Component
{
    internal readonly List<Transform> Children = new List<Transform>();
    private Transform _parent;

    public Vector3 localPosition { get; set; }
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent
    {
        get => _parent;
        set
        {
            // The local position and scale are kept when the parent changes; Unity's parent setter
            // keeps the world position instead, adjusting the local values.
            _parent?.Children.Remove(this);
            _parent = value;
            value?.Children.Add(this);
        }
    }

    public Vector3 position
    {
        get => _parent ? _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
        set => localPosition = _parent ? _parent.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
    }

    public Matrix4x4 localToWorldMatrix =>
        (_parent ? _parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.Translate(localPosition) * Matrix4x4.Scale(localScale);

    public Matrix4x4 worldToLocalMatrix =>
        Matrix4x4.Scale(new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z))
        * Matrix4x4.Translate(localPosition * -1f) * (_parent ? _parent.worldToLocalMatrix : Matrix4x4.identity);
}

public class Camera : Behaviour
{
    /// <summary>
    /// Any enabled camera counts; Unity's Camera.main takes only a camera tagged MainCamera, and
    /// tags don't exist here.
    /// </summary>
    public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled);

    public float fieldOfView { get; set; } = 60f;
    public float farClipPlane { get; set; } = 1000f;
}

public static class Time
{
    // Set by the host's frame loop.
    public static int frameCount { get; set; }
    public static float realtimeSinceStartup { get; set; }
}

public static class QualitySettings
{
    public static float lodBias { get; set; } = 1f;
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

    public static int PropertyToID(string name)
    {
        lock (Ids)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    /// <summary>
    /// Always gives a new shader with the name asked for; Unity's Shader.Find gives null when no
    /// shader of that name is found.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

public sealed class Mesh : Object
{
    public int subMeshCount { get; set; } = 1;
}

public sealed class Material : Object
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private readonly Dictionary<int, object> _properties;

    public Material(Shader shader)
    {
        name = shader.name;
        _properties = new Dictionary<int, object>();
    }

    public Material(Material source)
    {
        name = source.name;
        _properties = new Dictionary<int, object>(source._properties);
    }

    public Color color
    {
        get => _properties.TryGetValue(ColorId, out var c) ? (Color)c : new Color(1f, 1f, 1f, 1f);
        set => _properties[ColorId] = value;
    }

    /// <summary>
    /// True only for properties that were set on this material; Unity answers from the shader's
    /// property list, so a property the shader declares counts even if never set.
    /// </summary>
    public bool HasProperty(int nameID) => _properties.ContainsKey(nameID);

    public Texture GetTexture(int nameID) => _properties.TryGetValue(nameID, out var t) ? t as Texture : null;

    public void SetTexture(int nameID, Texture value) => _properties[nameID] = value;
}

public class Texture : Object
{
    internal Color32[] Pixels;

    public int width { get; protected set; }
    public int height { get; protected set; }

    protected void Allocate(int w, int h)
    {
        width = w;
        height = h;
        Pixels = new Color32[w * h];
    }
}

public sealed class Texture2D : Texture
{
    private bool _readable = true;

    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Allocate(width, height);

    // A texture that is no longer readable throws on CPU reads, as in Unity.
    public Color32[] GetPixels32()
    {
        if (!_readable) throw new UnityException($"Texture '{name}' is not readable.");
        return (Color32[])Pixels.Clone();
    }

    public void SetPixels32(Color32[] colors)
    {
        if (!_readable) throw new UnityException($"Texture '{name}' is not readable.");
        Array.Copy(colors, Pixels, Pixels.Length);
    }

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => _readable &= !makeNoLongerReadable;

    // Copies from the active render texture, which may hold a non-readable texture's pixels.
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var rt = RenderTexture.active;
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
                Pixels[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }

    /// <summary>
    /// Every call makes a new texture and ReleaseTemporary destroys it; Unity keeps released
    /// temporaries in a pool and may hand one back again.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
    {
        var rt = new RenderTexture();
        rt.Allocate(width, height);
        return rt;
    }

    public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public struct Bounds
{
    public Vector3 center, size;

    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        this.size = size;
    }
}

public struct RenderParams
{
    public Material material;
    public int layer;
    public Rendering.ShadowCastingMode shadowCastingMode;
    public bool receiveShadows;
    public Bounds worldBounds;

    public RenderParams(Material mat) : this() => material = mat;
}

public static class Graphics
{
    private static int _frame = -1;

    private static int _calls, _instances;

    // What was asked to be drawn in the current frame (Time.frameCount).
    public static int DrawCalls => _frame == Time.frameCount ? _calls : 0;
    public static int DrawnInstances => _frame == Time.frameCount ? _instances : 0;

    public static void RenderMeshInstanced(RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData,
                                           int instanceCount = -1, int startInstance = 0)
    {
        if (instanceCount < 0) instanceCount = instanceData.Length - startInstance;
        if (instanceCount > 1023 || startInstance < 0 || startInstance + instanceCount > instanceData.Length
            || submeshIndex >= mesh.subMeshCount)
            throw new ArgumentOutOfRangeException(nameof(instanceCount), "Instances outside the data or over 1023 in one call.");
        if (_frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            _calls = _instances = 0;
        }
        _calls++;
        _instances += instanceCount;
    }

    public static void Blit(Texture source, RenderTexture dest)
    {
        for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
    }
}

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180f;

    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Abs(float f) => Math.Abs(f);
    public static float Tan(float f) => (float)Math.Tan(f);
    public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public float sqrMagnitude => x * x + y * y;

    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 one => new Vector3(1f, 1f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);

    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

    // Nearly equal counts as equal, as in Unity.
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public override bool Equals(object other) => other is Vector3 v && this == v;
    public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Matrix4x4
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

    public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    public bool isIdentity => Equals(identity);

    // Column-major, as in Unity: index = row + column * 4.
    public float this[int index]
    {
        get
        {
            switch (index)
            {
                case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                default: throw new IndexOutOfRangeException();
            }
        }
    }

    public float this[int row, int column] => this[row + column * 4];

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var v = new float[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                v[r + c * 4] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return new Matrix4x4
        {
            m00 = v[0], m10 = v[1], m20 = v[2], m30 = v[3], m01 = v[4], m11 = v[5], m21 = v[6], m31 = v[7],
            m02 = v[8], m12 = v[9], m22 = v[10], m32 = v[11], m03 = v[12], m13 = v[13], m23 = v[14], m33 = v[15],
        };
    }

    public static Matrix4x4 Translate(Vector3 v)
    {
        var m = identity;
        m.m03 = v.x;
        m.m13 = v.y;
        m.m23 = v.z;
        return m;
    }

    public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };

    public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
        m00 * p.x + m01 * p.y + m02 * p.z + m03,
        m10 * p.x + m11 * p.y + m12 * p.z + m13,
        m20 * p.x + m21 * p.y + m22 * p.z + m23);
}

public sealed class Terrain : Behaviour
{
    public static void GetActiveTerrains(List<Terrain> terrainList)
    {
        terrainList.Clear();
        terrainList.AddRange(FindObjectsByType<Terrain>(FindObjectsSortMode.None).Where(t => t.isActiveAndEnabled));
    }

    public TerrainData terrainData { get; set; }
    public bool drawTreesAndFoliage { get; set; } = true;
    public float treeDistance { get; set; } = 5000f;
    public float treeBillboardDistance { get; set; } = 50f;
}

public sealed class TerrainData : Object
{
    private TreeInstance[] _trees = new TreeInstance[0];
    private TreePrototype[] _prototypes = new TreePrototype[0];

    public Vector3 size { get; set; }
    public int treeInstanceCount => _trees.Length;

    // Copies in and out, as Unity's arrays are.
    public TreeInstance[] treeInstances
    {
        get => (TreeInstance[])_trees.Clone();
        set => _trees = (TreeInstance[])value.Clone();
    }

    public TreePrototype[] treePrototypes
    {
        get => (TreePrototype[])_prototypes.Clone();
        set => _prototypes = (TreePrototype[])value.Clone();
    }
}

public struct TreeInstance
{
    public Vector3 position;
    public float widthScale, heightScale, rotation;
    public int prototypeIndex;
}

public sealed class TreePrototype
{
    public GameObject prefab { get; set; }
}

public class Renderer : Component
{
    public Material[] sharedMaterials { get; set; } = new Material[0];

    public Material sharedMaterial => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
}

public sealed class MeshRenderer : Renderer { }

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;

    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
    {
        this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        this.renderers = renderers;
    }
}

public sealed class LODGroup : Component
{
    private LOD[] _lods = new LOD[0];

    public float size { get; set; } = 1f;

    public LOD[] GetLODs() => (LOD[])_lods.Clone();

    public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
}
