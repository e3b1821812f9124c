// Stand-in for UniVRM's UniVRM10: loads a VRM 1.0 (or 0.x) file into a humanoid Vrm10Instance with its meta.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using UniGLTF;
using UnityEngine;

namespace UniVRM10
{
    /// <summary>
    /// Loads a VRM file through the glTF importer, builds a humanoid Animator avatar from its
    /// humanBones and copies only a few meta fields and the spring names. The control rig option is
    /// ignored, and the cancellation token is checked once before parsing and never passed on,
    /// where UniVRM can generate a control rig.
    /// </summary>
    public enum ControlRigGenerationOption { None, Generate }

    public static class Vrm10
    {
        // Fails with an exception for a missing, malformed or non-VRM file.
        public static async Task<Vrm10Instance> LoadPathAsync(string path, bool canLoadVrm0X = true,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate,
            bool showMeshes = true, IAwaitCaller awaitCaller = null, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            using var data = new AutoGltfFileParser(path).Parse();
            var ext = data.Json["extensions"];
            var vrm = ext?["VRMC_vrm"];
            bool v0 = vrm == null && canLoadVrm0X && ext?["VRM"] != null;
            if (v0) vrm = ext["VRM"];
            if (vrm == null) throw new NotSupportedException("not a VRM: " + path);

            // VRM 1.0 faces +Z in glTF (mirror X); 0.x faces -Z (mirror Z), so both face +Z here.
            using var ctx = new ImporterContext(data) { FlipAxis = v0 ? 2 : 0 };
            var gltf = await ctx.LoadAsync(awaitCaller);
            var go = gltf.gameObject;

            var human = new List<HumanBone>();
            var bones = vrm["humanoid"]?["humanBones"];
            var pairs = v0 ? bones?.AsArray().Select(b => (b["bone"]?.ToString(), b["node"]))
                           : bones?.AsObject().Select(kv => (kv.Key, kv.Value?["node"]));
            foreach (var (name, node) in pairs ?? Enumerable.Empty<(string, JsonNode)>())
                if (Enum.TryParse(name, true, out HumanBodyBones hb) && node != null)
                    human.Add(new HumanBone { humanName = HumanTrait.BoneName[(int)hb], boneName = gltf.Nodes[(int)node].name });
            var animator = go.AddComponent<Animator>();
            animator.avatar = AvatarBuilder.BuildHumanAvatar(go, new HumanDescription { human = human.ToArray() });

            var meta = vrm["meta"];
            var instance = go.AddComponent<Vrm10Instance>();
            instance.Vrm = new VRM10Object
            {
                Meta = new VRM10ObjectMeta
                {
                    Name = meta?[v0 ? "title" : "name"]?.ToString(),
                    Version = meta?["version"]?.ToString(),
                    Authors = v0 ? new List<string> { meta?["author"]?.ToString() }
                                 : meta?["authors"]?.AsArray().Select(a => a?.ToString()).ToList() ?? new List<string>(),
                    AvatarPermission = Parse<AvatarPermissionType>(meta, "avatarPermission"),
                    CommercialUsage = Parse<CommercialUsageType>(meta, "commercialUsage"),
                    CreditNotation = Parse<CreditNotationType>(meta, "creditNotation"),
                    Modification = Parse<ModificationType>(meta, "modification"),
                },
            };
            // Each spring keeps only its name: no joints or colliders are read and nothing
            // simulates them, unlike UniVRM's spring bone runtime.
            var springs = v0 ? vrm["secondaryAnimation"]?["boneGroups"] : ext["VRMC_springBone"]?["springs"];
            instance.SpringBone = new Vrm10InstanceSpringBone
            {
                Springs = springs?.AsArray().Select(s => new Vrm10InstanceSpringBone.Spring { Name = s?["name"]?.ToString() }).ToList()
                          ?? new List<Vrm10InstanceSpringBone.Spring>(),
            };
            if (showMeshes) gltf.ShowMeshes();
            return instance;
        }

        static T Parse<T>(JsonNode meta, string key) where T : struct, Enum
            => Enum.TryParse(meta?[key]?.ToString(), true, out T v) ? v : default;
    }

    public class Vrm10Instance : MonoBehaviour
    {
        public VRM10Object Vrm;
        public VRM10ObjectLookAt.LookAtTargetTypes LookAtTargetType;
        public Transform LookAtTarget;
        public Vrm10InstanceSpringBone SpringBone;
        public Vrm10Runtime Runtime { get; } = new Vrm10Runtime();
    }

    public class VRM10Object
    {
        public VRM10ObjectMeta Meta;
    }

    public enum AvatarPermissionType { OnlyAuthor, OnlySeparatelyLicensedPerson, Everyone }
    public enum CommercialUsageType { PersonalNonProfit, PersonalProfit, Corporation }
    public enum CreditNotationType { Required, Unnecessary }
    public enum ModificationType { Prohibited, AllowModification, AllowModificationRedistribution }

    public class VRM10ObjectMeta
    {
        public string Name;
        public string Version;
        public List<string> Authors = new List<string>();
        public AvatarPermissionType AvatarPermission;
        public CommercialUsageType CommercialUsage;
        public CreditNotationType CreditNotation;
        public ModificationType Modification;
    }

    public class VRM10ObjectLookAt
    {
        public enum LookAtTargetTypes { None, SpecifiedTransform }
    }

    public class Vrm10InstanceSpringBone
    {
        public class Spring { public string Name; }
        public List<Spring> Springs = new List<Spring>();
    }

    public class Vrm10Runtime
    {
        public Vrm10RuntimeExpression Expression { get; } = new Vrm10RuntimeExpression();
    }

    // Weights are stored; no blend shape is moved.
    public class Vrm10RuntimeExpression
    {
        readonly Dictionary<ExpressionKey, float> _weights = new Dictionary<ExpressionKey, float>();
        public void SetWeight(ExpressionKey key, float weight) => _weights[key] = weight;
    }

    public readonly record struct ExpressionKey(string Name)
    {
        public static ExpressionKey Blink => new ExpressionKey("blink");
    }
}
