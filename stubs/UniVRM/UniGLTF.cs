// Stand-in for UniVRM's UniGLTF: parses a real glTF/glb with SharpGLTF and builds the GameObjects (nodes, meshes, materials).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;
using VRM10.MToon10;
using N = System.Numerics;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;

namespace UniGLTF
{
    public interface IAwaitCaller
    {
        Task NextFrame();
    }

    // NextFrame ends in the engine's next Update, on the frame loop's thread (no SynchronizationContext needed).
    public sealed class RuntimeOnlyAwaitCaller : IAwaitCaller
    {
        /// <summary>
        /// The timeout is ignored in this stub, whereas UniGLTF's RuntimeOnlyAwaitCaller uses it.
        /// </summary>
        public RuntimeOnlyAwaitCaller(float timeoutInSeconds = 0.004f) { }
        public Task NextFrame() => FramePump.Next();
    }

    internal sealed class FramePump : MonoBehaviour
    {
        static FramePump s_pump;
        static List<TaskCompletionSource<bool>> s_waiting = new List<TaskCompletionSource<bool>>();

        internal static Task Next()
        {
            if (s_pump == null) s_pump = new GameObject("UniGLTF.FramePump").AddComponent<FramePump>();
            var t = new TaskCompletionSource<bool>();
            s_waiting.Add(t);
            return t.Task;
        }

        // Without a context here, the awaits' continuations run inline on this thread instead of on the thread pool.
        void Update()
        {
            var due = s_waiting;
            s_waiting = new List<TaskCompletionSource<bool>>();
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { foreach (var t in due) t.SetResult(true); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }
    }

    public sealed class glTF { public List<glTFMaterial> materials; }
    public sealed class glTFMaterial { public string name; public glTFPbrMetallicRoughness pbrMetallicRoughness; }
    public sealed class glTFPbrMetallicRoughness { public float[] baseColorFactor; }

    public sealed class GltfData : IDisposable
    {
        public glTF GLTF { get; internal set; }
        internal string TargetPath;
        internal ModelRoot Model;
        internal JsonNode Json;
        public void Dispose() { }
    }

    // Reads .glb/.vrm/.gltf; a missing or malformed file throws.
    public sealed class AutoGltfFileParser
    {
        readonly string _path;
        public AutoGltfFileParser(string path) { _path = path; }

        public GltfData Parse()
        {
            string json = null;
            var model = ModelRoot.Load(_path, new ReadSettings { Validation = SharpGLTF.Validation.ValidationMode.Skip, JsonPreprocessor = s => json = s });
            var node = JsonNode.Parse(json);
            return new GltfData
            {
                TargetPath = _path, Model = model, Json = node,
                GLTF = new glTF { materials = node["materials"]?.Deserialize<List<glTFMaterial>>(new JsonSerializerOptions { IncludeFields = true }) },
            };
        }
    }

    public class ImporterContext : IDisposable
    {
        readonly GltfData _data;
        // glTF is right-handed: the axis negated into Unity's left-handed space (Z here, X for VRM 1.0).
        internal int FlipAxis = 2;

        public ImporterContext(GltfData data) { _data = data; }

        // Meshes stay hidden until RuntimeGltfInstance.ShowMeshes.
        public Task<RuntimeGltfInstance> LoadAsync(IAwaitCaller awaitCaller = null)
        {
            var model = _data.Model;
            var root = new GameObject(Path.GetFileNameWithoutExtension(_data.TargetPath));
            var nodes = model.LogicalNodes;
            var ts = new Transform[nodes.Count];
            var names = new HashSet<string>();
            for (int i = 0; i < ts.Length; i++)
            {
                string name = string.IsNullOrEmpty(nodes[i].Name) ? "node" + i : nodes[i].Name;
                if (!names.Add(name)) names.Add(name += "_" + i);
                ts[i] = new GameObject(name).transform;
            }
            var mats = model.LogicalMaterials.Select(ToMaterial).ToArray();
            foreach (var n in nodes)
            {
                var t = ts[n.LogicalIndex];
                t.SetParent(n.VisualParent != null ? ts[n.VisualParent.LogicalIndex] : root.transform, false);
                var x = n.LocalTransform;
                t.localPosition = Pos(x.Translation);
                var q = x.Rotation;
                t.localRotation = FlipAxis == 0 ? new Quaternion(q.X, -q.Y, -q.Z, q.W) : new Quaternion(-q.X, -q.Y, q.Z, q.W);
                t.localScale = new Vector3(x.Scale.X, x.Scale.Y, x.Scale.Z);
                if (n.Mesh != null) AddRenderer(n, ts, mats);
            }
            var inst = root.AddComponent<RuntimeGltfInstance>();
            inst.Nodes = ts;
            // The task is already complete and awaitCaller is never used, so in this stub the
            // whole import runs within one call, unlike UniGLTF, which spreads loading over frames
            // through the await caller.
            return Task.FromResult(inst);
        }

        Vector3 Pos(N.Vector3 v) => FlipAxis == 0 ? new Vector3(-v.X, v.Y, v.Z) : new Vector3(v.X, v.Y, -v.Z);

        // All primitives in one Mesh, one material slot per primitive; the mirror reverses the winding.
        void AddRenderer(Node n, Transform[] ts, Material[] mats)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var slots = new List<Material>();
            foreach (var p in n.Mesh.Primitives)
            {
                var pos = p.GetVertexAccessor("POSITION");
                if (pos == null) continue;
                int b = verts.Count;
                verts.AddRange(pos.AsVector3Array().Select(Pos));
                foreach (var (i0, i1, i2) in p.GetTriangleIndices()) tris.AddRange(new[] { b + i0, b + i2, b + i1 });
                slots.Add(p.Material != null ? mats[p.Material.LogicalIndex] : null);
            }
            var go = ts[n.LogicalIndex].gameObject;
            // The mesh gets only positions and triangles, with no normals, UVs, bone weights or
            // bind poses, all of which UniGLTF imports.
            var mesh = new Mesh { name = n.Mesh.Name ?? go.name, vertices = verts.ToArray(), triangles = tris.ToArray() };
            Renderer r;
            if (n.Skin != null)
            {
                var s = go.AddComponent<SkinnedMeshRenderer>();
                s.sharedMesh = mesh;
                s.bones = n.Skin.Joints.Select(j => ts[j.LogicalIndex]).ToArray();
                r = s;
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                r = go.AddComponent<MeshRenderer>();
            }
            r.sharedMaterials = slots.ToArray();
            r.enabled = false;
        }

        // MToon (VRMC_materials_mtoon, or VRM 0.x "VRM/MToon") or Standard; the base colour is stored in gamma.
        Material ToMaterial(SharpGLTF.Schema2.Material gm)
        {
            var j = _data.Json["materials"]?[gm.LogicalIndex];
            bool mtoon = j?["extensions"]?["VRMC_materials_mtoon"] != null
                || (_data.Json["extensions"]?["VRM"]?["materialProperties"]?[gm.LogicalIndex]?["shader"]?.ToString() ?? "").Contains("MToon");
            var c = gm.FindChannel("BaseColor")?.Color ?? N.Vector4.One;
            var color = new Color(c.X, c.Y, c.Z, c.W).gamma;
            var m = new Material(Shader.Find(mtoon ? "VRM10/MToon10" : "Standard")) { name = string.IsNullOrEmpty(gm.Name) ? "material_" + gm.LogicalIndex : gm.Name };
            // Only the base colour is carried over. Textures and the other material properties are
            // not read in this stub, unlike UniGLTF's material import.
            if (mtoon) m.SetColor(MToon10Prop.BaseColorFactor, color); else m.SetColor("_Color", color);
            return m;
        }

        public void Dispose() { }
    }

    public sealed class RuntimeGltfInstance : MonoBehaviour
    {
        internal Transform[] Nodes;

        public void ShowMeshes()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }

        public void EnableUpdateWhenOffscreen()
        {
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.updateWhenOffscreen = true;
        }
    }
}
