// Stand-in for the Unity engine: Mesh, MeshFilter and the renderers. Geometry is kept; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum PrimitiveType { Cube = 3 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        readonly List<(int[] indices, int baseVertex)> _subMeshes = new List<(int[], int)>();

        public Vector3[] vertices
        {
            set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        // Setting the triangles makes one submesh of them.
        public int[] triangles
        {
            set { _subMeshes.Clear(); _subMeshes.Add(((int[])value.Clone(), 0)); RecalculateBounds(); }
        }

        public int subMeshCount => _subMeshes.Count;

        public Bounds bounds { get; set; }
        public int blendShapeCount => 0;
        public void MarkDynamic() { }

        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].indices.Length;
        public uint GetBaseVertex(int submesh) => (uint)_subMeshes[submesh].baseVertex;

        // Indices of all submeshes lie one after the other in the index buffer.
        public uint GetIndexStart(int submesh)
        {
            uint start = 0;
            for (int i = 0; i < submesh; i++) start += (uint)_subMeshes[i].indices.Length;
            return start;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (Vector3 v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }

        internal void Scale(Vector3 s) => vertices = Array.ConvertAll(_vertices, v => new Vector3(v.x * s.x, v.y * s.y, v.z * s.z));

        internal void CopyFrom(Mesh source)
        {
            _vertices = source._vertices; bounds = source.bounds;
            _subMeshes.Clear(); _subMeshes.AddRange(source._subMeshes);
        }

        // A unit cube centred on the origin, as GameObject.CreatePrimitive(PrimitiveType.Cube) makes it: four vertices per side.
        internal static Mesh Cube()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, v = Vector3.Cross(n, u);
                int start = vertices.Count;
                vertices.Add((n - u - v) * 0.5f); vertices.Add((n - u + v) * 0.5f); vertices.Add((n + u + v) * 0.5f); vertices.Add((n + u - v) * 0.5f);
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            return new Mesh { name = "Cube", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        // The world box around the mesh's bounds placed by the renderer's transform.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                Matrix4x4 m = localToWorldMatrix;
                if (mesh == null) return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                Vector3 extents = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
                return new Bounds(m.MultiplyPoint3x4(c), extents * 2f);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        internal override Mesh BoundsMesh => sharedMesh;
        // Meshes here have no blend shapes.
        public float GetBlendShapeWeight(int index) => 0f;

        // No skinning is computed: the baked mesh is the shared mesh's geometry at its current pose. With useScale the
        // transform's world scale is baked into the vertices; without it they keep scale one.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null) return;
            mesh.CopyFrom(sharedMesh);
            if (!useScale) return;
            Matrix4x4 m = localToWorldMatrix;
            mesh.Scale(new Vector3(new Vector3(m.m00, m.m10, m.m20).magnitude, new Vector3(m.m01, m.m11, m.m21).magnitude, new Vector3(m.m02, m.m12, m.m22).magnitude));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
