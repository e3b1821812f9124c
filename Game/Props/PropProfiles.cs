/*
 * Picks the profile for a loaded VRM file and merges its binding overrides into a prop
 * definition's defaults. Find returns the first profile whose vrm matches case-insensitively.
 * ResolvePropId uses the default id only when no profile matches. Resolve copies the defaults and
 * overlays the valid profile bindings. FindConflict reports the first pair of bindings sharing a
 * pad button or key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace App.Game.Props
{
    public static class PropProfiles
    {
        public static PropProfile Find(IReadOnlyList<PropProfile> profiles, string vrmFileName)
        {
            if (profiles == null) return null;
            if (string.IsNullOrWhiteSpace(vrmFileName)) return null;
            for (int i = 0; i < profiles.Count; i++)
            {
                var p = profiles[i];
                // Profiles with a blank vrm are skipped, so they never match.
                if (p == null || string.IsNullOrWhiteSpace(p.vrm)) continue;
                if (string.Equals(p.vrm, vrmFileName, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }


        public static string ResolvePropId(IReadOnlyList<PropProfile> profiles, string vrmFileName, string defaultPropId)
        {
            var p = Find(profiles, vrmFileName);
            if (p == null) return defaultPropId ?? "";
            // A matched profile with an empty propId yields "" and the default is not used.
            return p.propId ?? "";
        }

        public static List<PropBinding> Resolve(PropDefinition def, PropProfile profile)
        {
            var list = new List<PropBinding>();
            if (def == null) return list;
            // Defaults are copied into new instances, so overrides never change
            // def.defaultBindings.
            foreach (var b in def.defaultBindings)
                if (b != null)
                    list.Add(new PropBinding { action = b.action, padButton = b.padButton, key = b.key });


            // 未定義の action は取り込まない。
            if (profile?.bindings == null) return list;
            foreach (var b in profile.bindings)
            {
                if (b == null || string.IsNullOrWhiteSpace(b.action)) continue;
                if (def.FindAction(b.action) == null)
                {
                    // 捨てる事実をログに出す
                    Debug.LogWarning($"[Prop] 設定の割り当てが未定義の動作 '{b.action}' を指している" +
                                     $"（小道具 '{def.id}'）。無視する");
                    continue;
                }
                // Actions match case-insensitively. An override for "A" replaces the default "a"
                // entirely, so an empty padButton in the override clears the default button.
                int i = list.FindIndex(x => string.Equals(x.action, b.action, StringComparison.OrdinalIgnoreCase));
                var resolved = new PropBinding { action = b.action, padButton = b.padButton, key = b.key };
                // Actions with no default are appended, so defaults keep their order and new
                // actions come last.
                if (i >= 0) list[i] = resolved; else list.Add(resolved);
            }
            return list;
        }


        /// <summary>
        /// Every pair is compared once and the first clash is returned as a message; null means no
        /// conflict.
        /// </summary>
        public static string FindConflict(IReadOnlyList<PropBinding> bindings, PropDefinition def = null)
        {
            if (bindings == null) return null;
            for (int i = 0; i < bindings.Count; i++)
                for (int j = i + 1; j < bindings.Count; j++)
                {
                    var a = bindings[i]; var b = bindings[j];
                    // 相互排他（抜刀⇄納刀）の組は同じ入力でも重複としない。
                    // def が null のときはこの規則が効かない
                    if (def != null && def.AreExclusive(def.FindAction(a.action), def.FindAction(b.action)))
                        continue;

                    // Blank buttons and keys are never treated as clashing, and the exclusive-pair
                    // skip above applies to both checks.
                    if (!string.IsNullOrWhiteSpace(a.padButton) &&
                        string.Equals(a.padButton, b.padButton, StringComparison.OrdinalIgnoreCase))
                        return "パッドの " + a.padButton + " に '" + a.action + "' と '" + b.action + "' が重複";
                    if (!string.IsNullOrWhiteSpace(a.key) &&
                        string.Equals(a.key, b.key, StringComparison.OrdinalIgnoreCase))
                        return "キー " + a.key + " に '" + a.action + "' と '" + b.action + "' が重複";
                }
            return null;
        }
    }
}
