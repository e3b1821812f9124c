/*
 * Serializable form of a prop.json file, holding the model, attach points, draw settings, stance,
 * actions and default bindings. FillMissing replaces nulls and out-of-range numbers with defaults
 * and cascades into each nested definition. Validate then checks the cross-references between
 * actions, bindings and stance keys. Folder is not serialized and is set by the loader.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace App.Game.Props
{
    /// <summary>
    /// 小道具の定義（prop.json）。
    /// </summary>
    [Serializable]
    public sealed class PropDefinition
    {
        public string id = "";
        public string displayName = "";
        /// <summary>模型ファイル名（Folder からの相対）。</summary>
        public string model = "";
        /// <summary>掴む前の定位置ボーン。</summary>
        public string holster = "";
        public PropAttach hold = new PropAttach();
        public PropAttach wear = new PropAttach();
        /// <summary>引き抜く時間。初期値 0.45s。</summary>
        public float drawSeconds = 0.45f;
        /// <summary>引き抜く経路の型。空は Straight。</summary>
        public string drawArc = "Straight";
        public PropStringDef bowstring = new PropStringDef();
        public PropStanceDef stance = new PropStanceDef();
        public List<PropActionDef> actions = new List<PropActionDef>();
        public List<PropBinding> defaultBindings = new List<PropBinding>();

        [NonSerialized] public string Folder = "";              // 読込元ディレクトリ（JSON には入れない）

        public bool HasHolster => !string.IsNullOrWhiteSpace(holster);

        /// <summary>
        /// Two actions exclude each other when one needs the prop drawn and the other needs a
        /// stance key marked not drawn, in either order. Two actions that both require drawn are
        /// not exclusive.
        /// </summary>
        public bool AreExclusive(PropActionDef a, PropActionDef b)
        {
            if (a == null || b == null) { return false; }
            return (a.requiresDrawn && RequiresSheathedStance(b))
                || (b.requiresDrawn && RequiresSheathedStance(a));
        }

        /// <summary>a の求める構えキーが、抜いていない状態を指すか。</summary>
        private bool RequiresSheathedStance(PropActionDef a)
        {
            // A blank requirement, a missing stance or an unknown key id all count as not
            // sheathed; the first case-insensitive id match decides.
            if (a == null || string.IsNullOrWhiteSpace(a.requiresStance)) { return false; }
            if (stance == null || stance.keys == null) { return false; }
            foreach (var key in stance.keys)
            {
                if (key != null && string.Equals(key.id, a.requiresStance, StringComparison.OrdinalIgnoreCase))
                {
                    return !key.drawn;
                }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive, first match wins, and null entries are skipped.
        /// </summary>
        public PropActionDef FindAction(string actionId)
        {
            if (actions == null) { return null; }
            foreach (var a in actions)
            {
                if (a != null && string.Equals(a.id, actionId, StringComparison.OrdinalIgnoreCase)) { return a; }
            }
            return null;
        }

        public void FillMissing()
        {
            if (id == null) { id = ""; }
            // The display name falls back to id, so id must be settled before this runs.
            if (displayName == null || displayName.Length == 0) { displayName = id; }
            if (model == null) { model = ""; }
            if (holster == null) { holster = ""; }
            if (hold == null) { hold = new PropAttach(); }
            if (wear == null) { wear = new PropAttach(); }
            hold.FillMissing();
            wear.FillMissing();
            if (bowstring == null) { bowstring = new PropStringDef(); }
            bowstring.FillMissing();
            if (stance == null) { stance = new PropStanceDef(); }
            stance.FillMissing();
            // The allowed range is 0.05 to 3 seconds; a value of 0 or 5 becomes 0.45.
            if (drawSeconds < 0.05f || drawSeconds > 3.0f) { drawSeconds = 0.45f; }
            if (string.IsNullOrWhiteSpace(drawArc)) { drawArc = "Straight"; }
            if (actions == null) { actions = new List<PropActionDef>(); }
            if (defaultBindings == null) { defaultBindings = new List<PropBinding>(); }
            foreach (var a in actions) { a?.FillMissing(); }
            foreach (var b in defaultBindings) { b?.FillMissing(); }
        }

        /// <summary>定義として壊れていないか。壊れていれば理由を返す（無ければ null）。</summary>
        public string Validate()
        {
            // Expects FillMissing to have run, since it reads stance, stance.keys and both lists
            // without null checks.
            if (string.IsNullOrWhiteSpace(id)) { return "id が空"; }
            if (string.IsNullOrWhiteSpace(model)) { return "model が空"; }
            // Every default binding must name a defined action.
            foreach (var b in defaultBindings)
            {
                if (FindAction(b.action) == null) { return $"既定の割り当てが未定義の動作 '{b.action}' を指している"; }
            }
            foreach (var a in actions)
            {
                if (a.Kind == PropActionKind.ToggleDraw && !HasHolster)
                {
                    return $"動作 '{a.id}' は ToggleDraw だが holster が無い";
                }
                if (a.Kind == PropActionKind.ToggleStance || a.Kind == PropActionKind.StanceStep)
                {
                    if (!stance.IsValid) { return $"動作 '{a.id}' は構えの動作だが stance の layer / state が空"; }
                }
                if (a.Kind == PropActionKind.StanceStep && a.step == 0)
                {
                    return $"動作 '{a.id}' は StanceStep だが step が 0";
                }
                // Stepping in Keys mode needs at least two keys to step between.
                if (a.Kind == PropActionKind.StanceStep && stance.Mode == PropStanceMode.Keys)
                {
                    if (stance.keys.Count < 2)
                    {
                        return $"動作 '{a.id}' は段送りだが stance.keys が {stance.keys.Count} 個しかない";
                    }
                }
                // A required stance must name a stance key, compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(a.requiresStance)
                    && stance.keys.Find(k => k != null
                        && string.Equals(k.id, a.requiresStance, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    return $"動作 '{a.id}' の requiresStance '{a.requiresStance}' が stance.keys に無い";
                }
            }
            // Keys mode with an empty list fails only when layer and state are set; a stance
            // without them passes.
            if (stance.IsValid && stance.Mode == PropStanceMode.Keys && stance.keys.Count == 0)
            {
                return "stance が Keys なのに keys が空";
            }
            return null;
        }
    }
}
