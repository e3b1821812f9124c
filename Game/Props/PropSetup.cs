/*
 * Builds one prop slot for a loaded avatar. It checks the settings, scans the prop catalog next to
 * the executable, and picks a prop id from the model file name. It then resolves that prop's input
 * bindings, sets up a PropRig, and bundles the three into a Slot. Each failure along the way is
 * logged and yields null instead of throwing, so callers only need a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Game.Settings;
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 小道具を出す仕掛けを作る窓口。
    /// 出す小道具はモデルファイル名から決まる。
    /// </summary>
    public static class PropSetup
    {
        /// <summary>
        /// Returns null when props are disabled, the avatar is missing, the catalog is empty, no id
        /// is assigned or the id is unknown. Only a non-null Slot owns a rig, and the caller must
        /// dispose it.
        /// </summary>
        public static async Task<Slot> SetupAsync(GameObject vrmGameObject,
                                                  string     vrmPath,
                                                  AppSettings settings,
                                                  string     logTag = "Props")
        {
            if (settings == null || !settings.propsEnabled) return null; // 機能ごと切れる
            if (vrmGameObject == null)                      return null;

            string exeDir = VrmPathResolver.ExeDirectory();
            List<PropDefinition> catalog = PropCatalog.Scan(exeDir);
            if (catalog.Count == 0)
            {
                Debug.Log("[" + logTag + "] 小道具の定義が無い。出したい場合は "
                    + Path.Combine(exeDir ?? "", "Props") + " に <id>/prop.json を置くこと");
                return null;
            }

            // A null path becomes an empty file name, which is still passed on together with the
            // default prop id.
            string modelFile = Path.GetFileName(vrmPath ?? "");
            string id = PropProfiles.ResolvePropId(settings.propProfiles, modelFile, settings.defaultPropId);
            if (string.IsNullOrWhiteSpace(id))
            {
                Debug.Log("[" + logTag + "] '" + modelFile + "' には小道具を割り当てていない");
                return null;
            }

            PropDefinition def = PropCatalog.Find(catalog, id);
            if (def == null)
            {
                Debug.LogWarning("[" + logTag + "] 小道具 '" + id + "' が見つからない。"
                    + "使えるのは: " + string.Join(", ", catalog.ConvertAll(d => d.id)));
                return null;
            }

            PropProfile profile  = PropProfiles.Find(settings.propProfiles, modelFile);
            List<PropBinding> bindings = PropProfiles.Resolve(def, profile);

            // A duplicate binding is only warned about; setup carries on with the bindings as
            // resolved.
            string conflict = PropProfiles.FindConflict(bindings, def);
            if (conflict != null)
            {
                Debug.LogWarning("[" + logTag + "] ボタンの割り当てが重複している: " + conflict);
            }

            PropRig rig = new PropRig();
            // The rig is created before its async setup so it can be disposed if setup reports
            // failure. CancellationToken.None can never be cancelled, so this setup runs to its
            // own end.
            if (!await rig.SetupAsync(vrmGameObject, settings, def, CancellationToken.None))
            {
                rig.Dispose(); // 失敗でも器の残骸を残さない
                return null;
            }

            foreach (PropBinding b in bindings)
            {
                PropActionDef action = def.FindAction(b.action);
                Debug.Log("[" + logTag + "] 割り当て: " + (action != null ? action.displayName : b.action)
                    + " = パッド " + (string.IsNullOrEmpty(b.padButton) ? "なし" : b.padButton)
                    + " / キー "   + (string.IsNullOrEmpty(b.key)      ? "なし" : b.key));
            }

            return new Slot { Rig = rig, Def = def, Bindings = bindings };
        }

        /// <summary>
        /// 小道具 1 体。ID の定義・リグ・入力の割り当て。
        /// </summary>
        public sealed class Slot : IDisposable
        {
            public PropRig                Rig;
            public PropDefinition         Def;
            public List<PropBinding>      Bindings;

            public bool IsReady { get { return Rig != null && Rig.IsReady; } }

            /// <summary>
            /// Disposes the rig and clears every field, so IsReady turns false, and a second call
            /// finds Rig null and does nothing more.
            /// </summary>
            public void Dispose()
            {
                Rig?.Dispose();
                Rig      = null;
                Def      = null;
                Bindings = null;
            }
        }
    }
}
