// Stand-in for the Unity engine: renderer components. They draw nothing; bounds come from the mesh's vertices through the Transform.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value ?? Array.Empty<Material>(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// Reads and writes the shared material itself. In Unity, the material getter gives this
        /// renderer its own copy, so here a change reaches every renderer that shares the material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        internal virtual Mesh EngineMesh => null;

        // World-space box around the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                var m = EngineMesh;
                if (m == null || m.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                var toWorld = transform.localToWorldMatrix;
                Vector3 c = m.bounds.center, e = m.bounds.extents;
                Bounds b = default;
                for (int k = 0; k < 8; k++)
                {
                    var p = toWorld.MultiplyPoint3x4(new Vector3(c.x + ((k & 1) == 0 ? -e.x : e.x), c.y + ((k & 2) == 0 ? -e.y : e.y), c.z + ((k & 4) == 0 ? -e.z : e.z)));
                    if (k == 0) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p);
                }
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh EngineMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }

        internal override Mesh EngineMesh => sharedMesh;

        // No skinning runs, so the baked mesh is the shared mesh in this renderer's space.
        public void BakeMesh(Mesh mesh)
        {
            var s = sharedMesh;
            mesh.vertices = s != null ? (Vector3[])s.vertices.Clone() : Array.Empty<Vector3>();
            mesh.normals = s != null ? (Vector3[])s.normals.Clone() : Array.Empty<Vector3>();
            mesh.uv = s != null ? (Vector2[])s.uv.Clone() : Array.Empty<Vector2>();
            mesh.triangles = s != null ? (int[])s.triangles.Clone() : Array.Empty<int>();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }
}
