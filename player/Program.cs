// The start: stands for the Unity player. It builds the scene that the Unity project would hold
// (layers, main camera, player stub, tuning, animator controller, Bootstrap with its serialized
// fields) and runs the frame loop until Application.Quit. Arguments reach Bootstrap unchanged.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using App.Game;
using App.Game.Props;
using UnityEngine;

static class Program
{
    static void Main()
    {
        string[] layers = { "Player", "Platform", "Floor", "Wall", "Avatar" };
        // User layers 8 to 12 get the names the code looks up, from Player at 8 to Avatar at 12.
        for (int i = 0; i < layers.Length; i++) LayerMask.SetLayerName(8 + i, layers[i]);
        // プロジェクト設定の Fixed Timestep（PlayerTuning の「120Hz で 1 ステップ 21px」）
        Time.fixedDeltaTime = 1f / 120f;

        // The MainCamera tag lets main-camera lookups find this camera.
        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.transform.position = new Vector3(0f, 0f, -10f);
        var cam = camGo.AddComponent<Camera>();
        cam.orthographic = true;

        // シーン読み込みと同じく、直列化フィールドを入れてから Awake を走らせる
        var player = new GameObject("Player");
        // The player stays inactive until both private fields are set, so PlayerController's Awake
        // finds _tuning and _avatarRoot already filled when SetActive(true) runs.
        player.SetActive(false);
        player.AddComponent<Rigidbody2D>();
        player.AddComponent<CapsuleCollider2D>().size = new Vector2(0.5f, 1.6f);
        var controller = player.AddComponent<PlayerController>();
        var avatarRoot = new GameObject("AvatarRoot").transform;
        avatarRoot.SetParent(player.transform, false);
        // AvatarRoot sits 0.8 below the player centre, half of the 1.6 capsule height, which is
        // the feet. The visual is lifted back by 0.8 so its 1.6-tall cube fills the capsule.
        avatarRoot.localPosition = new Vector3(0f, -0.8f, 0f);
        var visual = new GameObject("StubVisual");
        visual.transform.SetParent(avatarRoot, false);
        visual.transform.localPosition = new Vector3(0f, 0.8f, 0f);
        visual.transform.localScale = new Vector3(0.5f, 1.6f, 0.5f);
        visual.AddComponent<MeshFilter>().sharedMesh = App.Game.Blocks.BlockArt.CreateUnitCube();
        visual.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Color"));
        var tuning = ScriptableObject.CreateInstance<PlayerTuning>();
        Set(controller, "_tuning", tuning);
        Set(controller, "_avatarRoot", avatarRoot);
        player.SetActive(true);

        var boot = new GameObject("Bootstrap");
        // Bootstrap follows the same pattern and gets the same PlayerTuning instance the
        // controller holds, so both read one object.
        boot.SetActive(false);
        var bootstrap = boot.AddComponent<Bootstrap>();
        Set(bootstrap, "_playerStub", player.transform);
        Set(bootstrap, "_camera", cam);
        Set(bootstrap, "_tuning", tuning);
        Set(bootstrap, "_animatorController", Controller());
        boot.SetActive(true);

        // Runs the frame loop and returns only after Application.Quit.
        EngineLoop.Run();
    }

    /// <summary>
    /// Looks up a non-public instance field by name. A name that matches no field makes GetField
    /// return null, and SetValue then throws.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    // PlayerAnimator.controller の代わり: コードが問うパラメータ・レイヤー・ステートの名前だけを持つ
    static RuntimeAnimatorController Controller()
    {
        AnimatorControllerParameter P(string name, AnimatorControllerParameterType type) => new() { name = name, type = type };
        var f = AnimatorControllerParameterType.Float;
        var b = AnimatorControllerParameterType.Bool;
        var n = AnimatorControllerParameterType.Int;
        var parameters = new[]
        {
            P("Speed", f), P("IsGrounded", b), P("VerticalVelocity", f), P("Fidgeting", b), P("FidgetIndex", n),
            P("FidgetMirror", b), P("SpeedMultiplier", f), P("WalkSpeedMultiplier", f), P("GaitRatio", f),
            P("PostureIndex", n), P("Sitting", b),
        };
        // Each entry pairs a state name with a tag: Idle and the sit state carry "Idle", the
        // posture and fidget tables add their own tags, and an empty string means no tag.
        var states = new List<(string, string)> { ("Idle", "Idle"), ("Run", ""), ("Walk", ""), ("Jump", ""), ("Fall", ""), ("Land", ""), (AvatarAnimator.SitState, "Idle") };
        states.AddRange(IdlePostureDirector.Table.Select(e => (e.Name, AvatarAnimator.IdleTag)));
        states.AddRange(IdleFidgetDirector.Table.Select(e => (e.Name, AvatarAnimator.FidgetTag)));
        // Props/*/prop.json の動作・構えのステート
        states.AddRange(new[] { "KesaGiri", "Iai", "KatanaStance", "BowAim", "BowShot" }.Select(n => (n, "")));
        // Five layers in this order: base, the two grip layers named by PropRig, then prop motion
        // and prop stance.
        return new RuntimeAnimatorController(parameters, new[] { "Base Layer", PropRig.GripLayerName, PropRig.LeftGripLayerName, "PropMotion", "PropStance" }, states.ToArray());
    }
}
