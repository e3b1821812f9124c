/*
 * Loads a binary glTF prop with UniGLTF and swaps every renderer's materials for MToon10 materials
 * built from the glTF base colors and textures. LoadAsync reads baseColorFactor per material name
 * into a dictionary while the parsed data is still open. That dictionary then flows through
 * ToMToon, Convert and ResolveColor. CreateColored builds a standalone MToon material with the
 * same shading constants for props not loaded from glTF. Every loaded root and generated material
 * is recorded so that Dispose can destroy them, using Destroy in play mode and DestroyImmediate
 * otherwise.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UniGLTF;
using VRM10.MToon10;
using Debug = UnityEngine.Debug;

namespace App.Game.Props
{
    /// 小道具の glb を読み込んで MToon にする。
    public sealed class PropLoader : System.IDisposable
    {
        /// <summary>
        /// Shader.Find returns null when this shader is not available. In that case ToMToon leaves
        /// the glTF materials untouched and CreateColored returns null.
        /// </summary>
        public const string MToonShaderName = "VRM10/MToon10";

        // シェードは base×0.62。
        private const float ShadeMultiplier = 0.62f;
        /// <summary>
        /// These shading constants are shared by Convert and CreateColored, so both paths produce
        /// identical toony, shift and GI settings.
        /// </summary>
        private const float ShadingToony = 0.9f;
        private const float ShadingShift = -0.05f;
        private const float GiEqualization = 0.9f;

        /// バイナリ glTF をパースして MToon に変換済みのオブジェクトを返す。
        public async Task<GameObject> LoadAsync(string path, string layerName = "Avatar",
            CancellationToken ct = default)
        {
            // Bad paths are reported by returning null rather than throwing, so callers must check
            // the result.
            if (string.IsNullOrWhiteSpace(path)) { Debug.LogWarning("[Prop] パスが空"); return null; }
            if (!File.Exists(path)) { Debug.LogError("[Prop] ファイルが無い: " + path); return null; }

            // The stopwatch only feeds the elapsed time in the completion log.
            var sw = Stopwatch.StartNew();
            RuntimeGltfInstance inst = null;
            // glTF の色（linear）。マテリアル名をキーにする。
            var colors = new Dictionary<string, Color>();
            try
            {
                // The parsed data and importer context are disposed when the using block ends,
                // while the returned instance stays alive. That is why the colors must be read
                // inside the block.
                using (var data = new AutoGltfFileParser(path).Parse())
                using (var loader = new ImporterContext(data))
                {
                    ReadGltfColors(data, colors);
                    // The token is not passed to the importer, so cancellation is only noticed
                    // after the import finishes.
                    inst = await loader.LoadAsync(new RuntimeOnlyAwaitCaller(0.001f));
                }
            }
            catch (System.OperationCanceledException) { throw; }
            catch (System.Exception e)
            {
                // Any other exception is logged and swallowed, and the caller receives null.
                Debug.LogError("[Prop] 読込失敗: " + path + "\n" + e.GetType().Name + ": " + e.Message);
                return null;
            }
            if (inst == null) { Debug.LogError("[Prop] LoadAsync が null を返した: " + path); return null; }
            // Checked again after loading; if cancelled here, the instance is destroyed before the
            // cancellation is passed on, since it is not yet in _loaded for Dispose.
            if (ct.IsCancellationRequested)
            {
                if (Application.isPlaying) Object.Destroy(inst.gameObject); else Object.DestroyImmediate(inst.gameObject);
                ct.ThrowIfCancellationRequested();
            }

            var go = inst.gameObject;
            // The root is named after the file, so ".../katana.glb" becomes "katana".
            go.name = Path.GetFileNameWithoutExtension(path);

            int converted = ToMToon(go, colors);

            // NameToLayer returns -1 for an unknown layer name, and SetLayerRecursively then
            // leaves all layers unchanged.
            SetLayerRecursively(go, LayerMask.NameToLayer(layerName));
            inst.EnableUpdateWhenOffscreen();
            inst.ShowMeshes();
            // The root is registered only after every step has succeeded, so Dispose never sees a
            // partly prepared object.
            _loaded.Add(go);
            Debug.Log("[Prop] 読込完了 " + go.name + " "
                + $"(mat {converted} 個を MToon 化, 色 {colors.Count} 個を glTF から取得, "
                + $"{sw.ElapsedMilliseconds} ms)");
            return go;
        }

        /// <summary>
        /// Materials with fewer than three color components are skipped, and alpha defaults to 1
        /// when only RGB is given. A later material with the same name overwrites an earlier one.
        /// </summary>
        private static void ReadGltfColors(GltfData data, Dictionary<string, Color> into)
        {
            var mats = data?.GLTF?.materials;
            if (mats == null) return;
            for (int i = 0; i < mats.Count; i++)
            {
                var m = mats[i];
                var f = m?.pbrMetallicRoughness?.baseColorFactor;
                if (f == null || f.Length < 3) continue;
                var c = new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
                // An unnamed material at index 2 gets the key "material_2".
                var key = string.IsNullOrEmpty(m.name) ? $"material_{i}" : m.name;
                into[key] = c;
            }
        }

        /// <summary>
        /// Returns the number of distinct source materials converted, not the number of slots. Two
        /// renderers sharing one material therefore give n = 1.
        /// </summary>
        private int ToMToon(GameObject root, Dictionary<string, Color> colors)
        {
            var shader = Shader.Find(MToonShaderName);
            if (shader == null) { Debug.LogError("[Prop] シェーダが見つからない: " + MToonShaderName + "。glTF 標準のマテリアルのままにする（キャラから浮いて見える）"); return 0; }

            int n = 0;
            // 1 個の小道具に複数の renderer が共有マテリアルで載ることがあるので、
            // 変換済みを引いてプロパティの再設定を省く。
            var done = new Dictionary<Material, Material>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back an array copy, so a new array is built and assigned
                // back for the change to take effect.
                var mats = r.sharedMaterials;
                var next = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    // Null slots stay null so that slot indices still line up with submeshes.
                    if (mats[i] == null) { next[i] = null; continue; }
                    if (!done.TryGetValue(mats[i], out var m))
                    {
                        m = Convert(mats[i], shader, colors);
                        done[mats[i]] = m;
                        n++;
                    }
                    next[i] = m;
                }
                r.sharedMaterials = next; // この renderer だけ（参照を書き換えるだけ）
            }
            return n;
        }

        /// <summary>
        /// Only the new material is added to _generated. The source material is neither destroyed
        /// nor tracked here.
        /// </summary>
        private Material Convert(Material src, Shader shader, Dictionary<string, Color> colors)
        {
            var dst = new Material(shader);
            dst.name = src.name + " (MToon)";

            // glTF の baseColor（linear）を gamma にして入れる。
            Color c = ResolveColor(src, colors);
            dst.SetColor(MToon10Prop.BaseColorFactor, c.gamma);
            // The shade is the linear base color scaled before the gamma conversion. Linear (1,
            // 0.5, 0, 1) becomes (0.62, 0.31, 0, 0.62), so alpha is scaled as well.
            dst.SetColor(MToon10Prop.ShadeColorFactor, (c * ShadeMultiplier).gamma);

            var tex = ReadTexture(src);
            if (tex != null)
            {
                dst.SetTexture(MToon10Prop.BaseColorTexture, tex);
                // The same texture is used for the shade, so shaded areas keep the base pattern.
                dst.SetTexture(MToon10Prop.ShadeColorTexture, tex);
            }

            dst.SetFloat(MToon10Prop.ShadingToonyFactor, ShadingToony);
            dst.SetFloat(MToon10Prop.ShadingShiftFactor, ShadingShift);
            dst.SetFloat(MToon10Prop.GiEqualizationFactor, GiEqualization);
            dst.SetFloat(MToon10Prop.OutlineWidthFactor, 0f);
            dst.SetInt(MToon10Prop.AlphaMode, 0);    // Opaque
            dst.SetInt(MToon10Prop.DoubleSided, 0);  // 片面

            new MToonValidator(dst).Validate();
            _generated.Add(dst);
            return dst;
        }

        /// <summary>
        /// An exact name match wins first. Otherwise the first dictionary key, in enumeration
        /// order, that prefixes the material name is used, so "Blade_1" matches the key "Blade".
        /// </summary>
        private static Color ResolveColor(Material src, Dictionary<string, Color> colors)
        {
            // 第一: 呼び出し側の辞書（glTF baseColorFactor）。
            if (colors != null)
            {
                if (colors.TryGetValue(src.name, out var c)) return c;
                // 末尾に連番などが付いた名前: 辞書キーとマテリアル名の前方一致
                foreach (var kv in colors)
                    if (src.name.StartsWith(kv.Key, System.StringComparison.Ordinal)) return kv.Value;
            }
            // 第二(フォールバック): マテリアルの現在値を linear にして使う
            foreach (var name in BaseColorNames)
                if (src.HasProperty(name)) return src.GetColor(name).linear;
            // White is the last resort when no dictionary entry and no known color property exist.
            Debug.LogWarning("[Prop] マテリアル '" + src.name + "' の色が取れないので白にする。"
                + "shader='" + (src.shader != null ? src.shader.name : "null") + "'");
            return Color.white;
        }

        /// <summary>
        /// Returns the first non-null texture among BaseTexNames, checked in order, or null.
        /// </summary>
        private static Texture ReadTexture(Material src)
        {
            foreach (var name in BaseTexNames)
                if (src.HasProperty(name))
                {
                    var t = src.GetTexture(name);
                    if (t != null) return t;
                }
            return null;
        }

        /// <summary>
        /// A negative layer returns at the top level, so nothing is changed. The recursion walks
        /// the transform hierarchy, inactive children included.
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            if (layer < 0) return;
            go.layer = layer;
            foreach (Transform t in go.transform) SetLayerRecursively(t.gameObject, layer);
        }

        /// <summary>
        /// Null checks skip objects already destroyed elsewhere. Clearing both lists makes a second
        /// Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var go in _loaded)
                if (go != null) { if (Application.isPlaying) Object.Destroy(go); else Object.DestroyImmediate(go); }
            _loaded.Clear();
            foreach (var m in _generated)
                if (m != null) { if (Application.isPlaying) Object.Destroy(m); else Object.DestroyImmediate(m); }
            _generated.Clear();
        }

        /// glTF でない小道具を単色の MToon で作る。
        public Material CreateColored(string name, Color baseColor, Texture texture = null, bool cutout = false)
        {
            var shader = Shader.Find(MToonShaderName);
            if (shader == null) { Debug.LogError("[Prop] シェーダが見つからない: " + MToonShaderName); return null; }
            var m = new Material(shader);
            m.name = name;
            m.SetColor(MToon10Prop.BaseColorFactor, baseColor.gamma);
            m.SetColor(MToon10Prop.ShadeColorFactor, (baseColor * ShadeMultiplier).gamma);
            if (texture != null)
            {
                m.SetTexture(MToon10Prop.BaseColorTexture, texture);
                m.SetTexture(MToon10Prop.ShadeColorTexture, texture);
            }
            m.SetFloat(MToon10Prop.ShadingToonyFactor, ShadingToony);
            m.SetFloat(MToon10Prop.ShadingShiftFactor, ShadingShift);
            m.SetFloat(MToon10Prop.GiEqualizationFactor, GiEqualization);
            m.SetFloat(MToon10Prop.OutlineWidthFactor, 0f);
            m.SetInt(MToon10Prop.AlphaMode, cutout ? 1 : 0);        // Cutout
            if (cutout) m.SetFloat(MToon10Prop.AlphaCutoff, 0.5f);
            m.SetInt(MToon10Prop.DoubleSided, 0);                    // 片面
            new MToonValidator(m).Validate();
            _generated.Add(m);
            return m;
        }

        private readonly List<GameObject> _loaded = new List<GameObject>();
        private readonly List<Material> _generated = new List<Material>();

        /// <summary>
        /// Property names are probed in array order, and the first one the material has is used.
        /// </summary>
        private static readonly string[] BaseColorNames = { "_Color", "_BaseColor", "_BaseColorFactor" };
        private static readonly string[] BaseTexNames = { "_MainTex", "_BaseMap", "_BaseColorTexture" };
    }
}
