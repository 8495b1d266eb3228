namespace TreeDistance;

using UnityEngine;

/// <summary>
/// Visible entries past the kind's VisibleCount are left over from earlier refreshes and are never
/// drawn.
/// </summary>
internal sealed class SimplePart
{
    public Mesh Mesh;
    public int SubMesh;
    public Material Original, Material;
    public Matrix4x4 Offset;
    public bool IdentityOffset;
    public int Layer;
    // Visible matrices of the last refresh, reused across frames.
    public Matrix4x4[] Visible = new Matrix4x4[0];
}
