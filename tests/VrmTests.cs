using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Game;
using App.Game.Props;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    public class VrmTests
    {
        /// <summary>
        /// Each call makes a fresh temp subdirectory, so tests never share files.
        /// </summary>
        static string Temp(string name) => Path.Combine(Directory.CreateTempSubdirectory("vrmtests").FullName, name);

        // 読込は待機フレームを挟むので、終わるまでフレームを回す。継続はフレームの中で走らせる（xunit の文脈に渡さない）。
        static T Run<T>(Func<Task<T>> start)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            var task = start();
            // At most 300 frames; a load that never completes fails the assertion instead of
            // blocking on Result.
            for (int i = 0; i < 300 && !task.IsCompleted; i++) EngineLoop.RunFrames(1);
            Assert.True(task.IsCompleted);
            return task.Result;
        }

        [Fact]
        public void VrmLoaderFindsHumanoidScalesToTargetHeightAndPutsFeetAtZero()
        {
            string path = Temp("avatar.vrm");
            // The model is 1.4 tall with its lowest point at 0.1. A 200 px target gives 2.0 u, and
            // 100 px gives 1.0 u, so the loader scales it and moves the feet down to 0.
            TestGlb.WriteVrm(path, "Tester", height: 1.4f, bottom: 0.1f);
            var root = new GameObject("AvatarRoot").transform;
            using var loader = new VrmAvatarLoader(root, 200f);
            GameObject loaded = null;

            Assert.True(Run(() => loader.LoadAsync(path, go => loaded = go)));

            var animator = loaded.GetComponent<Animator>();
            Assert.True(animator.isHuman);
            var head = animator.GetBoneTransform(HumanBodyBones.Head);
            Assert.True(head.position.y > animator.GetBoneTransform(HumanBodyBones.Hips).position.y);
            // 正面は +Z なので、左手は -X 側
            Assert.True(animator.GetBoneTransform(HumanBodyBones.LeftHand).position.x < 0f);
            var r = loaded.GetComponentInChildren<Renderer>(true);
            Assert.True(r.enabled);
            Assert.Equal(2f, r.bounds.size.y, 3);
            Assert.Equal(0f, r.bounds.min.y, 3);
            Assert.Equal(2f, VrmAvatarLoader.MeasureRenderedHeight(root.gameObject), 3);
            Assert.Contains("name='Tester'", loader.MetaSummary);
            Assert.Contains("authors='Tester'", loader.MetaSummary);

            // 表示高を変えると掛け直し、足元は 0 のまま
            loader.SetTargetHeightPx(100f);
            Assert.Equal(1f, r.bounds.size.y, 3);
            Assert.Equal(0f, r.bounds.min.y, 3);
        }

        [Fact]
        public void PropLoaderLoadsGlbAndConvertsItsMaterialToMToon()
        {
            string path = Temp("blade.glb");
            TestGlb.WriteProp(path, "Blade", 0.5f, 0.25f, 0.125f);
            using var loader = new PropLoader();

            var go = Run(() => loader.LoadAsync(path));

            var r = go.GetComponentInChildren<Renderer>(true);
            Assert.True(r.enabled);
            var m = r.sharedMaterials[0];
            Assert.Equal(PropLoader.MToonShaderName, m.shader.name);
            Assert.Equal("Blade (MToon)", m.name);
            var c = new Color(0.5f, 0.25f, 0.125f, 1f);
            Assert.Equal(c.gamma, m.GetColor("_BaseColorFactor"));
            // Shade is the linear base times 0.62 before gamma, so red 0.5 becomes 0.31. Alpha is
            // multiplied too and ends at 0.62.
            Assert.Equal((c * 0.62f).gamma, m.GetColor("_ShadeColorFactor"));
        }

        [Fact]
        public void MissingOrBrokenFilesEndInTheLoadersFailurePathAndKeepTheCurrentAvatar()
        {
            string broken = Temp("broken.vrm");
            File.WriteAllText(broken, "not a glTF");
            string good = Temp("ok.vrm");
            TestGlb.WriteVrm(good);
            using var loader = new VrmAvatarLoader(new GameObject("AvatarRoot").transform, 160f);
            using var props = new PropLoader();

            // A missing file and a non-glTF file both return false, and Current stays null when
            // nothing was loaded before.
            Assert.False(Run(() => loader.LoadAsync(broken + ".missing")));
            Assert.False(Run(() => loader.LoadAsync(broken)));
            Assert.Null(loader.Current);
            Assert.Null(Run(() => props.LoadAsync(broken)));

            Assert.True(Run(() => loader.LoadAsync(good)));
            var current = loader.Current;
            // A failed load after a good one leaves the same instance in place, not a new or
            // cleared one.
            Assert.False(Run(() => loader.LoadAsync(broken)));
            Assert.Same(current, loader.Current);
        }
    }
}
