// Stand-in for the Unity engine: Animator and the humanoid types. Layer weights, played states, IK goals and poses are stored (parameter values, IK weights and hints are taken and dropped: nothing reads them); no state machine, clip or IK solver runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps controller layers, current states, IK goals and a pose in memory, and finds humanoid
    /// bones by Transform name. The enum holds only body bones, with no eyes, jaw or fingers, so
    /// UpperChest is 21 here, where Unity numbers it 54.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, UpperChest,
    }
    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
    public enum AvatarIKHint { LeftElbow = 2, RightElbow = 3 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    // The stand-in's own constructor names what a controller asset would hold: its parameters, its layers
    // (0 is the base layer) and its states as (name, tag); the first state is the base layer's default.
    public class RuntimeAnimatorController : Object
    {
        internal readonly AnimatorControllerParameter[] parameters;
        internal readonly string[] layers;
        internal readonly (string name, string tag)[] states;

        public RuntimeAnimatorController(AnimatorControllerParameter[] parameters, string[] layers, params (string name, string tag)[] states)
        {
            this.parameters = parameters ?? Array.Empty<AnimatorControllerParameter>();
            this.layers = layers is { Length: > 0 } ? layers : new[] { "Base Layer" };
            this.states = states ?? Array.Empty<(string, string)>();
        }
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }

        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == shortNameHash || h == fullPathHash; }
        public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash;
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController _controller;
        Avatar _avatar;
        float[] _weights = Array.Empty<float>();
        AnimatorStateInfo[] _states = Array.Empty<AnimatorStateInfo>();
        readonly Dictionary<HumanBodyBones, Transform> _bones = new();
        readonly Vector3[] _ikPos = new Vector3[4];
        readonly Quaternion[] _ikRot = { Quaternion.identity, Quaternion.identity, Quaternion.identity, Quaternion.identity };

        // FNV-1a of the name.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") h = (h ^ c) * 16777619;
            return (int)h;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                int n = value != null ? value.layers.Length : 0;
                _weights = new float[n];
                _states = new AnimatorStateInfo[n];
                if (n == 0) return;
                _weights[0] = 1f;
                if (value.states.Length > 0) _states[0] = State(value.states[0].name, value.states[0].tag, 0, 0f);
            }
        }

        public Avatar avatar { get => _avatar; set { _avatar = value; _bones.Clear(); } }
        public bool isHuman => _avatar != null && _avatar.isValid && _avatar.isHuman;
        public bool applyRootMotion { get; set; }
        public Vector3 bodyPosition { get; set; }
        public Quaternion bodyRotation { get; set; } = Quaternion.identity;

        public AnimatorControllerParameter[] parameters => _controller != null ? (AnimatorControllerParameter[])_controller.parameters.Clone() : Array.Empty<AnimatorControllerParameter>();
        public int parameterCount => _controller != null ? _controller.parameters.Length : 0;

        public void SetFloat(int id, float value) { }
        public void SetBool(int id, bool value) { }
        public void SetInteger(int id, int value) { }

        public int GetLayerIndex(string layerName) => _controller != null ? Array.IndexOf(_controller.layers, layerName) : -1;
        public float GetLayerWeight(int layerIndex) => layerIndex >= 0 && layerIndex < _weights.Length ? _weights[layerIndex] : 0f;
        public void SetLayerWeight(int layerIndex, float weight) { if (layerIndex >= 0 && layerIndex < _weights.Length) _weights[layerIndex] = weight; }

        AnimatorStateInfo State(string name, string tag, int layer, float time) => new AnimatorStateInfo
        {
            shortNameHash = StringToHash(name), fullPathHash = StringToHash(_controller.layers[layer] + "." + name),
            tagHash = StringToHash(tag ?? ""), normalizedTime = time,
        };

        // The state becomes the layer's current one at once; one the controller does not name is kept by its hash alone.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // A layer of -1 always means layer 0 here, while Unity plays the first state with that
            // hash in any layer.
            if (layer < 0) layer = 0;
            if (layer >= _states.Length) return;
            float t = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
            foreach (var (name, tag) in _controller.states)
                if (StringToHash(name) == stateNameHash) { _states[layer] = State(name, tag, layer, t); return; }
            // Unity instead logs that the state could not be found and keeps the current state.
            _states[layer] = new AnimatorStateInfo { shortNameHash = stateNameHash, normalizedTime = t };
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex >= 0 && layerIndex < _states.Length ? _states[layerIndex] : default;
        /// <summary>
        /// Always false, since no transitions exist in this stub.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        // The avatar's bone of that human name, found by its Transform name under this GameObject.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            if (_bones.TryGetValue(humanBoneId, out var t)) return t;
            string human = HumanTrait.BoneName[(int)humanBoneId];
            foreach (var hb in _avatar.human)
                if (hb.humanName == human) { t = FindDeep(transform, hb.boneName); break; }
            return _bones[humanBoneId] = t;
        }

        internal static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            foreach (Transform c in root) { var r = FindDeep(c, name); if (r != null) return r; }
            return null;
        }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => _ikPos[(int)goal] = goalPosition;
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => _ikRot[(int)goal] = goalRotation;
        public Vector3 GetIKPosition(AvatarIKGoal goal) => _ikPos[(int)goal];
        public Quaternion GetIKRotation(AvatarIKGoal goal) => _ikRot[(int)goal];
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) { }
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) { }
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) { }
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) { }
    }

    public class Avatar : Object
    {
        internal HumanBone[] human = Array.Empty<HumanBone>();
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public struct HumanLimit { public bool useDefaultValues; }
    public struct HumanBone { public string boneName, humanName; public HumanLimit limit; }
    public struct SkeletonBone { public string name; public Vector3 position; public Quaternion rotation; public Vector3 scale; }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public static class AvatarBuilder
    {
        // Valid when every human bone's Transform is found under the root.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            // The skeleton poses and the twist, stretch and spacing settings are ignored, and no
            // required bone is checked, unlike Unity.
            var human = humanDescription.human ?? Array.Empty<HumanBone>();
            bool ok = human.Length > 0;
            foreach (var hb in human) ok &= Animator.FindDeep(go.transform, hb.boneName) != null;
            return new Avatar { human = human, isValid = ok, isHuman = true };
        }
    }

    public static class HumanTrait
    {
        // Indexed by HumanBodyBones.
        public static string[] BoneName { get; } = Enum.GetNames(typeof(HumanBodyBones));

        // Only the muscles the project names.
        public static string[] MuscleName { get; } = Muscles();
        /// <summary>
        /// Unity has 95 muscles in a fixed order, so indices differ: "Left Shoulder Down-Up" is
        /// index 7 here.
        /// </summary>
        static string[] Muscles()
        {
            var m = new List<string> { "Spine Front-Back", "Spine Left-Right", "Spine Twist Left-Right", "Chest Front-Back",
                                       "Chest Twist Left-Right", "Neck Nod Down-Up", "Head Turn Left-Right" };
            foreach (var side in new[] { "Left ", "Right " })
                foreach (var n in new[] { "Shoulder Down-Up", "Shoulder Front-Back", "Arm Down-Up", "Arm Front-Back", "Arm Twist In-Out", "Forearm Stretch" })
                    m.Add(side + n);
            return m.ToArray();
        }
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    // Keeps the last pose set; bones are not moved.
    public class HumanPoseHandler : IDisposable
    {
        HumanPose _pose = new HumanPose { bodyRotation = Quaternion.identity, muscles = new float[HumanTrait.MuscleName.Length] };

        /// <summary>
        /// The avatar and root are ignored, so GetHumanPose returns the last pose set, starting at
        /// zero muscles with identity rotation, not the hierarchy's current pose.
        /// </summary>
        public HumanPoseHandler(Avatar avatar, Transform root) { }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.bodyPosition = _pose.bodyPosition;
            humanPose.bodyRotation = _pose.bodyRotation;
            humanPose.muscles = (float[])_pose.muscles.Clone();
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            _pose.bodyPosition = humanPose.bodyPosition;
            _pose.bodyRotation = humanPose.bodyRotation;
            if (humanPose.muscles != null) Array.Copy(humanPose.muscles, _pose.muscles, Math.Min(humanPose.muscles.Length, _pose.muscles.Length));
        }

        public void Dispose() { }
    }
}
