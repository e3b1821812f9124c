/*
 * Serializable stance settings: the layer and state names a stance change touches, how steps
 * advance (Mode, parsed from a string), the timings and the list of stance keys. IsValid requires
 * both names, and FillMissing resets out-of-range timings and fills each key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace App.Game.Props
{
    /// <summary>
    /// 構えの定義。構え変更が触る状態と、段の送り方・速さを持つ。
    /// </summary>
    [Serializable]
    public sealed class PropStanceDef
    {
        public string layer = "";
        public string state = "";
        public string mode = PropStanceMode.Keys.ToString();   // 段の送り方
        public float enterSeconds = 0.3f;
        public float stepSeconds = 0.25f;   // 一段移るまで
        public float degreesPerSecond = 90f;
        public bool nocked;
        public List<PropStanceKey> keys = new List<PropStanceKey>();

        public bool IsValid => !string.IsNullOrWhiteSpace(layer) && !string.IsNullOrWhiteSpace(state);
        /// <summary>
        /// Parsed case-insensitively on each read; an unknown or empty string means Keys.
        /// </summary>
        public PropStanceMode Mode => System.Enum.TryParse<PropStanceMode>(mode, true, out var m) ? m : PropStanceMode.Keys;

        /// <summary>段の番号が示す抜き方。空なら抜いた方、外れた番号は端に寄せる。</summary>
        public bool DrawnAt(int index)
        {
            if (keys == null || keys.Count == 0) { return true; }
            // With three keys, index 5 reads keys[2] and index -1 reads keys[0].
            return keys[Mathf.Clamp(index, 0, keys.Count - 1)].drawn;
        }

        public void FillMissing()
        {
            if (layer == null) { layer = ""; }
            if (state == null) { state = ""; }
            if (string.IsNullOrWhiteSpace(mode)) { mode = PropStanceMode.Keys.ToString(); }
            // Each timing has its own allowed range, and outside it the default is restored; for
            // example, a stepSeconds of 0.01 becomes 0.25.
            if (enterSeconds < 0.02f || enterSeconds > 3f) { enterSeconds = 0.3f; }
            if (stepSeconds < 0.02f || stepSeconds > 3f) { stepSeconds = 0.25f; }
            if (degreesPerSecond < 1f || degreesPerSecond > 720f) { degreesPerSecond = 90f; }
            if (keys == null) { keys = new List<PropStanceKey>(); }
            foreach (var key in keys) { key?.FillMissing(); }
        }
    }
}
